namespace ObnoVan.Ortak.Protokol;

/// <summary>
/// Sunucuyla konuşulan denetim iletilerinin tür adları.
/// </summary>
public static class KontrolTurleri
{
    /// <summary>
    /// These strings go over the wire, so both sides must use identical names.
    /// </summary>
    public const string Kaydol = "kaydol";
    public const string Kayitli = "kayitli";
    public const string Baglan = "baglan";
    public const string Istek = "istek";
    public const string Oturum = "oturum";
    public const string Hata = "hata";
}
