/*
 * Error codes are fixed lowercase hyphenated strings sent in control messages, so peers must match
 * the exact spelling; renaming a value changes what is sent.
 */
namespace ObnoVan.Ortak.Protokol;

/// <summary>
/// Sunucunun denetim iletilerinde bildirdiği hata kodları.
/// </summary>
public static class HataKodlari
{
    public const string GecersizKimlik = "gecersiz-kimlik";
    public const string KimlikKullanimda = "kimlik-kullanimda";
    public const string KayitGerekli = "kayit-gerekli";
    public const string HedefCevrimdisi = "hedef-cevrimdisi";
    public const string KendineBaglanma = "kendine-baglanma";
    public const string CokFazlaDeneme = "cok-fazla-deneme";
    public const string BozukIleti = "bozuk-ileti";
}
