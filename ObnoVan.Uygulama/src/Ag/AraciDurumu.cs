namespace ObnoVan.Uygulama.Ag;

/// <summary>
/// Connection state of the agent.
/// </summary>
internal enum AraciDurumu
{
    Baglaniyor,
    Hazir,
    Cevrimdisi,
}
