namespace ObnoVan.Uygulama.Ag;

/// <summary>Oturum kurulumunun bekleme süreleri.</summary>
internal static class OturumSureleri
{
    /// <summary>Oturum kanalının açılması ve şifreli el sıkışma için en çok.</summary>
    public static readonly TimeSpan ElSikisma = TimeSpan.FromSeconds(30);

    /// <summary>İzlenen tarafta kullanıcının onayı için en çok.</summary>
    public static readonly TimeSpan OnayBekleme = TimeSpan.FromSeconds(60);
}
