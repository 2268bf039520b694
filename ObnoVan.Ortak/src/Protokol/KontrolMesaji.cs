using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObnoVan.Ortak.Protokol;

/// <summary>
/// Aracı sunucuyla konuşulan JSON denetim iletisi. Tur, <see cref="KontrolTurleri"/>'nden biridir;
/// boş alanlar yazılmaz.
/// </summary>
public sealed class KontrolMesaji
{
    /// <summary>
    /// Shared by Yaz and Oku. Names go on the wire in camelCase, and null properties are left out
    /// when writing, so an unset field never appears in the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Secenekler = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string? Tur { get; set; }
    public string? Id { get; set; }
    public string? Kanit { get; set; }
    public string? Marka { get; set; }
    public bool? MarkaGecerli { get; set; }
    public string? Rol { get; set; }
    public string? Surum { get; set; }
    public string? Hedef { get; set; }
    public string? Kip { get; set; }
    public string? Oturum { get; set; }
    public string? Kimden { get; set; }
    public string? Kod { get; set; }
    public string? Mesaj { get; set; }

    public string Yaz() => JsonSerializer.Serialize(this, Secenekler);

    /// <summary>Okunamayan JSON'da ya da türü olmayan iletide null döner.</summary>
    public static KontrolMesaji? Oku(string json)
    {
        try
        {
            var m = JsonSerializer.Deserialize<KontrolMesaji>(json, Secenekler);
            // A message that parses but has a missing or empty type is treated like unreadable
            // JSON. Callers therefore only ever get messages that carry a type.
            return m?.Tur is { Length: > 0 } ? m : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
