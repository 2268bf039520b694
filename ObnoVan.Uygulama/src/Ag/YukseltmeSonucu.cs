/*
 * Outcome of an elevated launch: started, declined by the user, or failed.
 */
namespace ObnoVan.Uygulama.Ag;

internal enum YukseltmeSonucu
{
    Basladi,
    Reddedildi,
    Hata,
}
