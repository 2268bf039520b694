namespace ObnoVan.Uygulama.Ag;

/// <summary>
/// Connection state of the broker client.
/// </summary>
internal enum AraciDurumu
{
    Baglaniyor,
    Hazir,
    Cevrimdisi,
}
