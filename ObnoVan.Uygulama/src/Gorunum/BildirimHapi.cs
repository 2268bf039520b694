/*
 * Shows one transient message as a rounded capsule centred in the control, using the theme's
 * warning colors when flagged. Goster stores the text and flag and repaints only when either
 * changes. OnPaint measures the text, sizes the capsule to it and draws fill, border and centred
 * text. TemayiUygula only repaints, because OnPaint reads its colors from Tema.Simdiki each time.
 */
using System.Drawing.Drawing2D;

namespace ObnoVan.Uygulama.Gorunum;

/// <summary>
/// Çerçevedeki tek geçici bildirim yazısı: kapsül içinde ortalanır, uyarıysa uyarı renkleriyle çizilir.
/// </summary>
internal sealed class BildirimHapi : Control, ITemali
{
	private bool _uyari;

	public BildirimHapi()
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		Font = Tema.YaziTipi(9f);
		Height = this.Olcek(48);
		Margin = new Padding(8, 0, 8, 0);
	}

	public void Goster(string metin, bool uyari)
	{
		// Identical text and flag leave the control untouched, so repeated identical calls cause
		// no repaint.
		if (Text == metin && _uyari == uyari)
		{
			return;
		}

		Text = metin;
		_uyari = uyari;
		Invalidate();
	}

	public void TemayiUygula(Tema tema) => Invalidate();

	protected override void OnPaint(PaintEventArgs e)
	{
		var tema = Tema.Simdiki;
		var g = e.Graphics;
		g.Clear(TemaYardimci.ZeminRengi(this));
		// Null or empty Text leaves only the cleared background, so the capsule disappears.
		if (string.IsNullOrEmpty(Text))
		{
			return;
		}

		g.SmoothingMode = SmoothingMode.AntiAlias;
		var yazi = TextRenderer.MeasureText(Text, Font);
		// Capsule width is the text width plus Olcek(28), capped at Width - 2; e.g. with Olcek(28)
		// = 28, a 100px text in a 90px control gives min(88, 128) = 88.
		var genislik = Math.Min(Width - 2, yazi.Width + this.Olcek(28));
		var yukseklik = this.Olcek(30);
		var dikdortgen = new RectangleF((Width - genislik) / 2f, (Height - yukseklik) / 2f, genislik, yukseklik);
		var (zemin, kenar, yaziRengi) = _uyari
			? (tema.UyariZemin, tema.UyariKenar, tema.UyariYazi)
			: (tema.Kutu, tema.KartKenar, tema.Yazi);
		// A radius of half the height makes both ends fully round.
		using (var yol = Tema.YuvarlakDikdortgen(dikdortgen, yukseklik / 2f))
		{
			using var firca = new SolidBrush(zemin);
			using var kalem = new Pen(kenar);
			g.FillPath(firca, yol);
			g.DrawPath(kalem, yol);
		}

		// Text is inset by Olcek(12) on each side and ellipsized when the capped capsule is
		// narrower than the text.
		TextRenderer.DrawText(g, Text, Font, Rectangle.Round(RectangleF.Inflate(dikdortgen, -this.Olcek(12f), 0f)), yaziRengi, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
	}
}
