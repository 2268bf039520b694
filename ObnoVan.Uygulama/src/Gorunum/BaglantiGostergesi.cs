using System.Drawing.Drawing2D;

namespace ObnoVan.Uygulama.Gorunum;

/// <summary>
/// Bağlantı hâli: gecikmeye göre dört kademeli çubuk, ölçülen gecikme ve saniyedeki kare sayısı.
/// </summary>
internal sealed class BaglantiGostergesi : Control, ITemali
{
	private int _kare;
	/// <summary>
	/// -1 means no measurement yet: Seviye gives 0 bars and the text shows a dash.
	/// </summary>
	private int _gecikme = -1;

	public BaglantiGostergesi()
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		Size = new Size(this.Olcek(104), this.Olcek(48));
		Margin = new Padding(4, 0, 6, 0);
	}

	/// <summary>Değerler değişmedikçe yeniden boyamaz.</summary>
	public void Ayarla(int gecikmeMs, int kareSn)
	{
		// The initial -1 lets the first real reading always repaint, even when the frame rate is
		// 0.
		if (_gecikme == gecikmeMs && _kare == kareSn)
		{
			return;
		}

		_gecikme = gecikmeMs;
		_kare = kareSn;
		Invalidate();
	}

	public void TemayiUygula(Tema tema) => Invalidate();

	/// <summary>Gecikmenin eşiği: <c>&lt; 60</c> 4 çubuk, <c>&lt; 120</c> 3, <c>&lt; 250</c> 2, üstü 1; ölçüm yoksa 0.</summary>
	public static int Seviye(int ms) => ms switch
	{
		< 0 => 0,
		< 60 => 4,
		< 120 => 3,
		< 250 => 2,
		_ => 1,
	};

	protected override void OnPaint(PaintEventArgs e)
	{
		var tema = Tema.Simdiki;
		var g = e.Graphics;
		g.Clear(TemaYardimci.ZeminRengi(this));
		g.SmoothingMode = SmoothingMode.AntiAlias;

		var seviye = Seviye(_gecikme);
		var renk = seviye switch
		{
			3 or 4 => tema.Basari,
			2 => Color.FromArgb(234, 179, 8),
			1 => tema.Hata,
			_ => tema.IkincilYazi,
		};

		// Dört kademeli çubuklar; seviyenin üstündekiler sönük renkte.
		var tabanY = this.Olcek(33f);
		// Bar k is 4+4k px tall (5, 9, 13, 17 before scaling), 6 px apart, and all share the
		// baseline at 33. The first seviye bars are coloured.
		for (var k = 0; k < 4; k++)
		{
			var yukseklik = this.Olcek(5f + k * 4f);
			var dikdortgen = new RectangleF(this.Olcek(4f + k * 6f), tabanY - yukseklik, this.Olcek(4f), yukseklik);
			// Unlit bars use the secondary text colour at alpha 60. This way they follow the
			// theme.
			using var firca = new SolidBrush(k < seviye ? renk : Color.FromArgb(60, tema.IkincilYazi));
			using var yol = Tema.YuvarlakDikdortgen(dikdortgen, this.Olcek(1.5f));
			g.FillPath(firca, yol);
		}

		// Ölçülen gecikme ve saniyedeki kare sayısı.
		var yaziX = this.Olcek(32);
		using var fUst = Tema.Kalin(9f);
		using var fAlt = Tema.YaziTipi(8f);
		// A negative delay shows "— ms" instead of a number.
		TextRenderer.DrawText(g, _gecikme < 0 ? "— ms" : $"{_gecikme} ms", fUst, new Point(yaziX, this.Olcek(9)), tema.Yazi, TextFormatFlags.NoPadding);
		TextRenderer.DrawText(g, $"{_kare} kare/sn", fAlt, new Point(yaziX, this.Olcek(26)), tema.IkincilYazi, TextFormatFlags.NoPadding);
	}
}
