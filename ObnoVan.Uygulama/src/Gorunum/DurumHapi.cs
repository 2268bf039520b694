/*
 * Shows a status as a pill with a tinted fill, a colored dot and text. Goster stores the text and
 * a selector that picks a color from a theme, resizes the control to the measured text and
 * repaints. OnPaint calls the selector with Tema.Simdiki on every paint, so a theme change needs
 * only a repaint.
 */
using System.Drawing.Drawing2D;

namespace ObnoVan.Uygulama.Gorunum;

/// <summary>Durum kapsülü: renkli nokta, hafifçe renklenmiş zemin ve yazı.</summary>
internal sealed class DurumHapi : Control, ITemali
{
	/// <summary>
	/// Until Goster supplies another selector, the secondary text color is used.
	/// </summary>
	private Func<Tema, Color> _renk = t => t.IkincilYazi;

	public DurumHapi()
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		Font = Tema.Kalin(9.5f);
		Margin = new Padding(0);
	}

	public void Goster(string metin, Func<Tema, Color> renk)
	{
		Text = metin;
		_renk = renk;
		// Size follows the text on every call, so the pill grows or shrinks with each new message.
		Size = GetPreferredSize(Size.Empty);
		Invalidate();
	}

	public void TemayiUygula(Tema tema) => Invalidate();

	public override Size GetPreferredSize(Size proposedSize)
	{
		var o = TextRenderer.MeasureText(Text, Font);
		return new Size(o.Width + this.Olcek(34), o.Height + this.Olcek(12));
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var tema = Tema.Simdiki;
		var g = e.Graphics;
		g.Clear(TemaYardimci.ZeminRengi(this));
		g.SmoothingMode = SmoothingMode.AntiAlias;

		var renk = _renk(tema);
		// The fill blends the background 12% toward the status color for a faint tint, and a
		// radius of half the height rounds the ends fully.
		using (var yol = Tema.YuvarlakDikdortgen(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Height / 2f))
		using (var firca = new SolidBrush(Dugme.Karistir(TemaYardimci.ZeminRengi(this), renk, 0.12f)))
		{
			g.FillPath(firca, yol);
		}

		var nokta = this.Olcek(8f);
		using (var firca = new SolidBrush(renk))
		{
			// The dot is vertically centred and Olcek(12) from the left; the text starts at
			// Olcek(26), after the dot.
			g.FillEllipse(firca, this.Olcek(12f), (Height - nokta) / 2f, nokta, nokta);
		}

		TextRenderer.DrawText(g, Text, Font, new Rectangle(this.Olcek(26), 0, Width - this.Olcek(28), Height), tema.Yazi, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
	}
}
