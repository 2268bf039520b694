/*
 * Draws one session tab with an icon, a bold top line and a smaller second line led by a glyph in
 * the success color. Ayarla stores both lines and sizes the control from their measured widths.
 * OnPaint draws with the same fonts and offsets, so a change to one must be matched in the other.
 */
using System.Drawing.Drawing2D;

namespace ObnoVan.Uygulama.Gorunum;

/// <summary>Başlık çubuğundaki tek oturum sekmesi: ad + bağlanma süresi.</summary>
internal sealed class OturumSekmesi : Control, ITemali
{
	private string _ust = "";
	private string _alt = "";

	public OturumSekmesi()
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
					| ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);

		Margin = new Padding(0, 0, 4, 0);
	}

	public void Ayarla(string ust, string alt)
	{
		_ust = ust;
		_alt = alt;
		using var fUst = Tema.Kalin(10.5f);
		using var fAlt = Tema.YaziTipi(8.5f);
		// Width is the wider of the top line and the second line plus Olcek(16), which reserves
		// room for the glyph before the second line.
		var gen = Math.Max(TextRenderer.MeasureText(_ust, fUst).Width, TextRenderer.MeasureText(_alt, fAlt).Width + this.Olcek(16));

		// Olcek(44) covers the icon and the start of the text column, and Olcek(12) is a right
		// margin; the height is fixed.
		Size = new Size(this.Olcek(44) + gen + this.Olcek(12), this.Olcek(48));
		Invalidate();
	}

	public void TemayiUygula(Tema tema) => Invalidate();

	protected override void OnPaint(PaintEventArgs e)
	{
		var tema = Tema.Simdiki;
		var g = e.Graphics;
		g.Clear(TemaYardimci.ZeminRengi(this));
		g.SmoothingMode = SmoothingMode.AntiAlias;

		Simge.Ciz(g, new RectangleF(this.Olcek(4f), this.Olcek(9f), this.Olcek(30f), this.Olcek(30f)));

		var yaziX = this.Olcek(44);
		using var fUst = Tema.Kalin(10.5f);
		using var fAlt = Tema.YaziTipi(8.5f);
		using var fIkon = new Font(Ikon.Aile, 7.5f);
		TextRenderer.DrawText(g, _ust, fUst, new Point(yaziX - this.Olcek(3), this.Olcek(6)), tema.Yazi, TextFormatFlags.NoPadding);
		TextRenderer.DrawText(g, '\uE72E'.ToString(), fIkon, new Rectangle(yaziX - this.Olcek(1), this.Olcek(27), this.Olcek(14), this.Olcek(15)), tema.Basari, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
		// The second line gets the remaining width and is ellipsized if it does not fit.
		TextRenderer.DrawText(g, _alt, fAlt, new Rectangle(yaziX + this.Olcek(13), this.Olcek(27), Width - yaziX - this.Olcek(13), this.Olcek(15)), tema.IkincilYazi, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
	}
}
