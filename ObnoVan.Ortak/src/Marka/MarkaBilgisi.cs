namespace ObnoVan.Ortak.Marka;

/// <summary>
/// Programın dosyasının sonundaki imzalı marka bloğunun içeriği (JSON).
/// </summary>
public sealed class MarkaBilgisi
{
    /// <summary>Aracıya bildirilen marka kimliği.</summary>
    public required string Id { get; init; }

    /// <summary>Başlıkta gösterilen şirket adı.</summary>
    public required string SirketAdi { get; init; }

    /// <summary>Base64 PNG logo; yoksa null.</summary>
    public string? LogoPng { get; init; }

    /// <summary>"#RRGGBB" biçiminde marka rengi; yoksa null.</summary>
    public string? Renk { get; init; }
}
