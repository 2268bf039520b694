namespace ObnoVan.Ortak.Protokol;

/// <summary>
/// Bir oturumda karşı tarafa verilen izinler.
/// </summary>
[Flags]
public enum OturumIzinleri : byte
{
    Yok = 0,
    Girdi = 1 << 0,
    Pano = 1 << 1,
    DosyaAl = 1 << 2,
    DosyaErisim = 1 << 3,
    Tunel = 1 << 4,

    /// <summary>Varsayılan izinler.</summary>
    Varsayilan = Girdi | Pano | DosyaAl,

    /// <summary>
    /// All five bits set, value 31. Varsayilan is 1|2|4, value 7.
    /// </summary>
    Hepsi = Girdi | Pano | DosyaAl | DosyaErisim | Tunel,
}
