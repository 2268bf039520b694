using System.Drawing.Drawing2D;
using System.Linq;

namespace ObnoVan.Uygulama.Gorunum;

/// <summary>
/// Bileşenlerin okuduğu renk paleti ve yazı tipleri. Açık ya da koyu palet OBNOVAN_TEMA ortam
/// değişkeniyle ("koyu"/"acik") seçilir; varsayılanı açıktır.
/// </summary>
internal sealed record Tema
{
	public Color Zemin { get; init; }
	public Color Kart { get; init; }
	public Color KartKenar { get; init; }
	public Color Kutu { get; init; }
	public Color KutuKenar { get; init; }
	public Color Yazi { get; init; }
	public Color IkincilYazi { get; init; }
	public Color Vurgu { get; init; }
	public Color VurguUzeri { get; init; }
	public Color VurguYogun { get; init; }
	public Color Basari { get; init; }
	public Color Hata { get; init; }
	public Color UyariZemin { get; init; }
	public Color UyariKenar { get; init; }
	public Color UyariYazi { get; init; }

	private static readonly Tema Acik = new()
	{
		Zemin = Renk(0xF3F5F9),
		Kart = Renk(0xFFFFFF),
		KartKenar = Renk(0xE1E5EC),
		Kutu = Renk(0xF8FAFC),
		KutuKenar = Renk(0xCFD6E1),
		Yazi = Renk(0x111827),
		IkincilYazi = Renk(0x5B6473),
		Vurgu = Renk(0x2563EB),
		VurguUzeri = Renk(0xFFFFFF),
		VurguYogun = Renk(0x1D4ED8),
		Basari = Renk(0x16A34A),
		Hata = Renk(0xDC2626),
		UyariZemin = Renk(0xFEF3C7),
		UyariKenar = Renk(0xF59E0B),
		UyariYazi = Renk(0x92400E),
	};

	private static readonly Tema Koyu = new()
	{
		Zemin = Renk(0x111318),
		Kart = Renk(0x1B1E25),
		KartKenar = Renk(0x2C313B),
		Kutu = Renk(0x232731),
		KutuKenar = Renk(0x3A404C),
		Yazi = Renk(0xE8EAEE),
		IkincilYazi = Renk(0x9AA3B2),
		Vurgu = Renk(0x4F8CFF),
		VurguUzeri = Renk(0xFFFFFF),
		VurguYogun = Renk(0x3B74E0),
		Basari = Renk(0x22C55E),
		Hata = Renk(0xF87171),
		UyariZemin = Renk(0x3A2E12),
		UyariKenar = Renk(0xB7791F),
		UyariYazi = Renk(0xFCD34D),
	};

	/// <summary>Marka rengi uygulanmamış palet; süreç boyunca değişmez.</summary>
	private static readonly Tema Taban =
		string.Equals(Environment.GetEnvironmentVariable("OBNOVAN_TEMA"), "koyu", StringComparison.OrdinalIgnoreCase) ? Koyu : Acik;

	public static Tema Simdiki { get; private set; } = Taban;

	/// <summary>Segoe UI varsa o, yoksa (Linux/Mono) kurulu bir sans-serif aile.</summary>
	private static readonly string Aile = YaziAilesiSec();

	private static string YaziAilesiSec()
	{
		var kurulu = FontFamily.Families.Select(f => f.Name).ToList();
		return new[] { "Segoe UI", "Noto Sans", "DejaVu Sans" }.FirstOrDefault(kurulu.Contains) ?? FontFamily.GenericSansSerif.Name;
	}

	/// <summary>Her çağrıda yeni yazı tipi; çağıran sahiplenir.</summary>
	public static Font YaziTipi(float punto) => new(Aile, punto);

	public static Font Kalin(float punto) => new(Aile, punto, FontStyle.Bold);

	public static GraphicsPath YuvarlakDikdortgen(RectangleF r, float yaricap)
	{
		var yol = new GraphicsPath();
		// The diameter is capped by the shorter side, so a radius of half the height gives a pill.
		var cap = Math.Min(2 * yaricap, Math.Min(r.Width, r.Height));
		if (cap <= 0)
		{
			yol.AddRectangle(r);
			return yol;
		}
		yol.AddArc(r.X, r.Y, cap, cap, 180, 90);
		yol.AddArc(r.Right - cap, r.Y, cap, cap, 270, 90);
		yol.AddArc(r.Right - cap, r.Bottom - cap, cap, cap, 0, 90);
		yol.AddArc(r.X, r.Bottom - cap, cap, cap, 90, 90);
		yol.CloseFigure();
		return yol;
	}

	/// <summary>Marka rengini vurgu rengi yapar (null: temanın kendi vurgusu) ve açık pencerelere uygular.</summary>
	public static void MarkaRengi(Color? renk)
	{
		Simdiki = renk is { } r
			? Taban with
			{
				Vurgu = r,
				VurguYogun = Dugme.Karistir(r, Color.Black, 0.18f),
				// Dark text on a light brand colour, white otherwise.
				VurguUzeri = (0.299 * r.R + 0.587 * r.G + 0.114 * r.B) / 255 > 0.6 ? Renk(0x111827) : Color.White,
			}
			: Taban;
		foreach (Form pencere in Application.OpenForms)
		{
			TemaYardimci.Uygula(pencere, Simdiki);
		}
	}

	private static Color Renk(int rgb) => Color.FromArgb(255, Color.FromArgb(rgb));
}
