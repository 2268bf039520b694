namespace ObnoVan.Uygulama.Hizmet;

/// <summary>Programın bu süreçte hangi kipte çalıştığı.</summary>
internal static class Calisma
{
    /// <summary>Gözetimsiz erişim yardımcısı olarak (ana pencere olmadan) çalışıyorsa true.</summary>
    public static bool Yardimci { get; set; }
}
