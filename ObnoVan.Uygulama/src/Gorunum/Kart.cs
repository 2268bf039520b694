using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace ObnoVan.Uygulama.Gorunum;

internal static partial class TemaYardimci
{
	/// <summary>Temayı bileşene ve bütün alt bileşenlerine uygular.</summary>
	public static void Uygula(Control kok, Tema tema)
	{
		// The node applies the theme before its children are visited. A child that reads the
		// parent's colour then sees the new value.
		if (kok is ITemali temali)
		{
			temali.TemayiUygula(tema);
		}
		foreach (Control alt in kok.Controls)
		{
			Uygula(alt, tema);
		}
		// Invalidate is called on every node, even ones that are not ITemali, so any colour they
		// read from Tema.Simdiki gets refreshed.
		kok.Invalidate();
	}

	/// <summary>Bileşenin üstündeki ilk tam opak atanın zemini; yoksa temanın zemini.</summary>
	public static Color ZeminRengi(Control c)
	{
		// Semi-transparent and transparent ancestors are skipped, because clearing to a colour
		// with alpha would not blend. The control itself is not checked.
		for (var ust = c.Parent; ust != null; ust = ust.Parent)
		{
			if (ust.BackColor.A == 255)
			{
				return ust.BackColor;
			}
		}
		return Tema.Simdiki.Zemin;
	}

	/// <summary>96 DPI'ye göre verilen pikseli bileşenin DPI'sine ölçekler.</summary>
	public static int Olcek(this Control c, int piksel) => (int)Math.Round(piksel * Olcek(c));

	public static float Olcek(this Control c, float piksel) => piksel * Olcek(c);
}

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
