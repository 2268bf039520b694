namespace ObnoVan.Uygulama;

/// <summary>Programın saati: oturum başlangıcı, süreler ve günlük için yerel zaman.</summary>
internal static class Saat
{
    public static DateTimeOffset Simdi => DateTimeOffset.Now;
}
