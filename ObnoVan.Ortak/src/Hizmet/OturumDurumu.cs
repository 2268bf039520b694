namespace ObnoVan.Ortak.Hizmet;

/// <summary>
/// Bir Windows oturumunun bağlantı durumu.
/// </summary>
public enum OturumDurumu
{
    Etkin = 0,
    Bagli = 1,
    Kopuk = 4,
    /// <summary>
    /// Any state not listed maps here. The numbers skip 2 and 3.
    /// </summary>
    Diger = 99,
}
