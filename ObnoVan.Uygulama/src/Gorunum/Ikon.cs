using System.Linq;

namespace ObnoVan.Uygulama.Gorunum;

/// <summary>Simge karakterlerinin (ör. \uE8C8) yazı tipi ailesi.</summary>
internal static class Ikon
{
	/// <summary>
	/// Resolved once per process: Segoe Fluent Icons when installed, otherwise Segoe MDL2 Assets,
	/// which has compatible glyph codes. Where neither exists (Linux) no installed font has these
	/// private-use glyphs, so the name is kept and the system's fallback font draws them.
	/// </summary>
	public static readonly string Aile = FontFamily.Families.Any(f => f.Name == "Segoe Fluent Icons") ? "Segoe Fluent Icons" : "Segoe MDL2 Assets";
}
