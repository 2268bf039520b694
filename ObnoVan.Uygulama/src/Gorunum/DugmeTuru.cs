/*
 * Three button kinds, Birincil, Ikincil and Hayalet, with no explicit values.
 */
namespace ObnoVan.Uygulama.Gorunum;

internal enum DugmeTuru
{
    Birincil,
    Ikincil,
    Hayalet,
}
