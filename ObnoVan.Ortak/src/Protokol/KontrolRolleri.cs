namespace ObnoVan.Ortak.Protokol;

/// <summary>
/// Denetim iletilerindeki rol adları.
/// </summary>
public static class KontrolRolleri
{
    /// <summary>
    /// Wire string. It must match the peer exactly.
    /// </summary>
    public const string Gozetimsiz = "gozetimsiz";
}
