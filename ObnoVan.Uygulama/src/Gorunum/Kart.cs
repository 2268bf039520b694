using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace ObnoVan.Uygulama.Gorunum;

/// <summary>Yuvarlatılmış köşeli kart: düz zemin, 1px kenarlık; renkler tema değiştirilince yenilenir.</summary>
internal class Kart : Panel, ITemali
{
	public int Yaricap { get; set; } = 14;

	public Kart()
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		Padding = new Padding(24);
	}

	/// <summary>Dolgu ve kenarlık rengini temadan seçer; boşsa kartın varsayılan renkleri kullanılır. Tasarımcıda serileştirilmez.</summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public Func<Tema, (Color Dolgu, Color Kenar)>? Renk { get; set; }

	public void TemayiUygula(Tema tema)
	{
		// BackColor is set so that children using ZeminRengi match the card fill.
		BackColor = Renk?.Invoke(tema).Dolgu ?? tema.Kart;
		Invalidate();
	}

	protected override void OnPaintBackground(PaintEventArgs e)
	{
		var tema = Tema.Simdiki;
		// Renk is called again on each paint, so it must return the same colours for the same
		// theme.
		var (dolgu, kenar) = Renk?.Invoke(tema) ?? (tema.Kart, tema.KartKenar);

		// Köşelerin dışı atanın zemin rengiyle doldurulur.
		e.Graphics.Clear(TemaYardimci.ZeminRengi(this));
		e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
		// The half-pixel inset and the width reduced by 1.5 keep the 1-px border on pixel centres
		// inside the client area.
		using var yol = Tema.YuvarlakDikdortgen(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), this.Olcek((float)Yaricap));
		using var firca = new SolidBrush(dolgu);
		using var kalem = new Pen(kenar);
		e.Graphics.FillPath(firca, yol);
		e.Graphics.DrawPath(kalem, yol);
	}
}
