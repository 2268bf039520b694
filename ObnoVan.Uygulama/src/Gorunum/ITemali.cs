/*
 * Contract for types that take a Tema through one TemayiUygula method.
 */
namespace ObnoVan.Uygulama.Gorunum;

internal interface ITemali
{
    void TemayiUygula(Tema tema);
}
