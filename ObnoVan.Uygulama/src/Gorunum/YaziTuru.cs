/*
 * Six text kinds, Normal through Uyari, declared without explicit values.
 */
namespace ObnoVan.Uygulama.Gorunum;

internal enum YaziTuru
{
    Normal,
    Ikincil,
    Vurgu,
    Hata,
    Basari,
    Uyari,
}
