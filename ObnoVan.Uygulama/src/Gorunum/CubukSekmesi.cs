/*
 * Draws a small clickable tab shaped like the lower half of a card, with a glyph centred on it.
 */
using System.Drawing.Drawing2D;

namespace ObnoVan.Uygulama.Gorunum;

/// <summary>Araç çubuğunu yeniden göstermeye yarayan, üst kenarı görünür alanın dışına taşan yarım kart tokmak.</summary>
internal sealed class CubukSekmesi : Control
{
	public CubukSekmesi()
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
		Size = new(this.Olcek(84), this.Olcek(20));
		Cursor = Cursors.Hand;
		AccessibleName = "Araç çubuğunu göster";
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var tema = Tema.Simdiki;
		var g = e.Graphics;
		// The control clears to black rather than to the parent's background, so everything
		// outside the card shape is black.
		g.Clear(Color.Black);
		g.SmoothingMode = SmoothingMode.AntiAlias;
		// The shape starts at -Olcek(10), which pushes its top corners out of view, and ends at
		// Height - 1, which keeps the lower border visible.
		using (var yol = Tema.YuvarlakDikdortgen(new RectangleF(0f, -this.Olcek(10f), Width - 1, Height + this.Olcek(9f)), this.Olcek(9f)))
		using (var firca = new SolidBrush(tema.Kart))
		using (var kalem = new Pen(tema.KartKenar))
		{
			g.FillPath(firca, yol);
			g.DrawPath(kalem, yol);
		}
		using var fIkon = new Font(Ikon.Aile, 8f);
		TextRenderer.DrawText(g, '\uE70D'.ToString(), fIkon, ClientRectangle, tema.Yazi, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
	}
}
