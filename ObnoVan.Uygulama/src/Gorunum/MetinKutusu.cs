/*
 * Wraps a borderless TextBox in a painted rounded frame whose border thickens and takes the accent
 * color while the inner box has focus. A label placed inside the TextBox serves as the hint and is
 * hidden once text is present. Clicks on the frame or the hint move focus to the box. OnLayout
 * sets the height from the box's preferred height and centres the box. Text reads and writes the
 * inner box.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;

namespace ObnoVan.Uygulama.Gorunum;

/// <summary>Sınırı olmayan (BorderStyle.None) TextBox'u çerçeveleyen kutu — odaktayken vurgu renginde 2px kenarlık.</summary>
internal sealed class MetinKutusu : UserControl, ITemali
{
	public TextBox Kutu { get; }

	private readonly Label _ipucu;

	public MetinKutusu(string ipucu, float punto = 13)
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		Kutu = new TextBox { BorderStyle = BorderStyle.None, Font = Tema.YaziTipi(punto) };
		// .NET Framework's TextBox has no PlaceholderText: the hint is a label inside the empty box.
		_ipucu = new Label { Text = ipucu, AutoSize = true, Cursor = Cursors.IBeam };
		Controls.Add(Kutu);
		// The hint lies on top of the box, so its clicks are forwarded to focus the box.
		_ipucu.Click += delegate { Kutu.Focus(); };
		// Visibility changes only on TextChanged; the hint starts visible because the box begins
		// empty.
		Kutu.TextChanged += delegate { _ipucu.Visible = Kutu.TextLength == 0; };
		Kutu.Controls.Add(_ipucu);
		// A focus change alters the frame's thickness and color, so the outer control must
		// repaint.
		Kutu.GotFocus += delegate { Invalidate(); };
		Kutu.LostFocus += delegate { Invalidate(); };
		Click += delegate { Kutu.Focus(); };
		Cursor = Cursors.IBeam;
		TemayiUygula(Tema.Simdiki);
	}

	[AllowNull]
	public override string Text
	{
		get => Kutu.Text;
		// Null is stored as an empty string, which is what AllowNull on the getter's contract
		// permits.
		set => Kutu.Text = value ?? "";
	}

	public void TemayiUygula(Tema tema)
	{
		BackColor = tema.Kutu;
		Kutu.BackColor = tema.Kutu;
		Kutu.ForeColor = tema.Yazi;
		_ipucu.BackColor = tema.Kutu;
		_ipucu.ForeColor = tema.IkincilYazi;
		Invalidate();
	}

	protected override void OnLayout(LayoutEventArgs e)
	{
		base.OnLayout(e);
		var yan = this.Olcek(12);
		var metinYuksekligi = Kutu.PreferredHeight;
		// Height is forced from the text height on every layout, so a height set from outside does
		// not last.
		Height = metinYuksekligi + this.Olcek(22);
		Kutu.SetBounds(yan, (Height - metinYuksekligi) / 2, Width - 2 * yan, metinYuksekligi);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var tema = Tema.Simdiki;
		var g = e.Graphics;
		g.Clear(TemaYardimci.ZeminRengi(this));
		g.SmoothingMode = SmoothingMode.AntiAlias;
		var odakta = Kutu.Focused;
		var kalinlik = odakta ? this.Olcek(2f) : 1f;
		// Half the pen width plus 0.5 keeps the stroke inside the control for both the 1px and the
		// Olcek(2f) widths.
		var boslukX = kalinlik / 2f + 0.5f;
		using var yol = Tema.YuvarlakDikdortgen(new RectangleF(boslukX, boslukX, Width - 2 * boslukX - 1, Height - 2 * boslukX - 1), this.Olcek(9f));
		using var firca = new SolidBrush(tema.Kutu);
		using var kalem = new Pen(odakta ? tema.Vurgu : tema.KutuKenar, kalinlik);
		g.FillPath(firca, yol);
		g.DrawPath(kalem, yol);
	}
}
