/*
 * Draws a rounded button in one of three styles chosen by Tur. Two flags track hover and press;
 * the mouse handlers set or clear them and then repaint. OnPaint picks fill, text and border
 * colors from Tema.Simdiki for the style and state, fades them when disabled, then draws the
 * shape, an optional focus ring and single-line text. Ikon builds a square glyph-only variant, and
 * Karistir is the color blend that other controls also use.
 */
using System.Drawing.Drawing2D;
using System.Linq;

namespace ObnoVan.Uygulama.Gorunum;

/// <summary>Yuvarlatılmış düğme: birincil (vurgu zemin), hayalet (zeminle aynı) ve ikincil (kutu + kenarlık).</summary>
internal sealed class Dugme : Button, ITemali
{
	private static readonly string IkonAilesi = Gorunum.Ikon.Aile;

	private bool _uzerinde;
	private bool _basili;

	public Dugme(string metin, DugmeTuru tur = DugmeTuru.Ikincil)
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		Text = metin;
		Tur = tur;
		Font = Tema.Kalin(10);
		Cursor = Cursors.Hand;
		FlatStyle = FlatStyle.Flat;
		FlatAppearance.BorderSize = 0;
		// Height 40 also acts as the floor reported by GetPreferredSize.
		Height = 40;
		Padding = new Padding(14, 0, 14, 0);
		AutoSize = false;
		// With mnemonics off, an '&' in Text is drawn literally instead of becoming an access-key
		// underline.
		UseMnemonic = false;
	}

	public DugmeTuru Tur { get; set; }

	/// <summary>Tek karakterli simgeyle kare düğme; açıklama hem ipucu hem erişilebilir ad olur.</summary>
	public static Dugme Ikon(char isaret, string aciklama, ToolTip ipucu)
	{
		// The Hayalet style puts the glyph in the accent color on the parent's own background.
		var d = new Dugme(isaret.ToString(), DugmeTuru.Hayalet)
		{
			Font = new Font(IkonAilesi, 13),
			Size = new Size(40, 40),
			Padding = new Padding(0),
			Margin = new Padding(4, 0, 0, 0),
			AccessibleName = aciklama,
		};
		ipucu.SetToolTip(d, aciklama);
		return d;
	}

	public void TemayiUygula(Tema tema) => Invalidate();

	public override Size GetPreferredSize(Size proposedSize)
	{
		var yazi = TextRenderer.MeasureText(Text, Font);
		// Height never drops below the current Height, so a taller control is not shrunk to the
		// text.
		return new Size(yazi.Width + Padding.Horizontal + this.Olcek(8), Math.Max(Height, yazi.Height + this.Olcek(16)));
	}

	protected override void OnMouseEnter(EventArgs e)
	{
		_uzerinde = true;
		Invalidate();
		base.OnMouseEnter(e);
	}

	protected override void OnMouseLeave(EventArgs e)
	{
		// Leaving also clears the pressed flag, so dragging out with the button held drops the
		// pressed look.
		_uzerinde = _basili = false;
		Invalidate();
		base.OnMouseLeave(e);
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		_basili = true;
		Invalidate();
		base.OnMouseDown(e);
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		_basili = false;
		Invalidate();
		base.OnMouseUp(e);
	}

	protected override void OnEnabledChanged(EventArgs e)
	{
		Invalidate();
		base.OnEnabledChanged(e);
	}

	protected override void OnGotFocus(EventArgs e)
	{
		Invalidate();
		base.OnGotFocus(e);
	}

	protected override void OnLostFocus(EventArgs e)
	{
		Invalidate();
		base.OnLostFocus(e);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var tema = Tema.Simdiki;
		var g = e.Graphics;
		g.Clear(TemaYardimci.ZeminRengi(this));
		g.SmoothingMode = SmoothingMode.AntiAlias;

		Color zemin, yazi, kenar;
		switch (Tur)
		{
			case DugmeTuru.Birincil:
				zemin = _basili || _uzerinde ? tema.VurguYogun : tema.Vurgu;
				yazi = tema.VurguUzeri;
				kenar = zemin;
				break;
			case DugmeTuru.Hayalet:
				// Hover blends the background 10% toward the accent, and 18% while pressed; e.g.
				// white toward (0,0,255) at 0.10 gives (229,229,255).
				zemin = _uzerinde ? Karistir(TemaYardimci.ZeminRengi(this), tema.Vurgu, _basili ? 0.18f : 0.10f) : TemaYardimci.ZeminRengi(this);
				yazi = tema.Vurgu;
				kenar = zemin;
				break;
			default:
				zemin = _uzerinde ? Karistir(tema.Kutu, tema.Yazi, _basili ? 0.12f : 0.06f) : tema.Kutu;
				yazi = tema.Yazi;
				kenar = tema.KutuKenar;
				break;
		}

		// Disabled state first fades the fill 45% toward the background, then fades the text 45%
		// toward that faded fill, so both lose contrast.
		if (!Enabled)
		{
			zemin = Karistir(zemin, TemaYardimci.ZeminRengi(this), 0.45f);
			yazi = Karistir(yazi, zemin, 0.45f);
		}

		// The 1px offset and 2.5px shrink keep the antialiased border inside the client area.
		var dikdortgen = new RectangleF(1, 1, Width - 2.5f, Height - 2.5f);
		using (var yol = Tema.YuvarlakDikdortgen(dikdortgen, this.Olcek(9f)))
		using (var firca = new SolidBrush(zemin))
		using (var kalem = new Pen(kenar))
		{
			g.FillPath(firca, yol);
			g.DrawPath(kalem, yol);
		}

		// Odak halkası yalnızca klavye odağı gösterilirken çizilir.
		if (Focused && ShowFocusCues)
		{
			using var halka = Tema.YuvarlakDikdortgen(new RectangleF(dikdortgen.X - 0.5f, dikdortgen.Y - 0.5f, dikdortgen.Width + 1f, dikdortgen.Height + 1f), this.Olcek(10f));
			// Primary buttons are already filled with the accent, so their ring uses the text
			// color to remain visible.
			using var halkaKalemi = new Pen(Tur == DugmeTuru.Birincil ? tema.Yazi : tema.Vurgu, this.Olcek(2f));
			g.DrawPath(halkaKalemi, halka);
		}

		TextRenderer.DrawText(g, Text, Font, ClientRectangle, yazi, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
	}

	/// <summary>
	/// Blends each channel linearly and truncates the result; oran 0 gives a and oran 1 gives b.
	/// Alpha is dropped, so the result is always opaque.
	/// </summary>
	internal static Color Karistir(Color a, Color b, float oran)
		=> Color.FromArgb((int)(a.R + (b.R - a.R) * oran), (int)(a.G + (b.G - a.G) * oran), (int)(a.B + (b.B - a.B) * oran));
}
