namespace ObnoVan.Uygulama.Gorunum;

/// <summary>Araç çubuğunun yüzeyi: kart renginde, alt kenarında ince çizgisi olan, temaya tepki veren tablo.</summary>
internal sealed class AracSeridi : TableLayoutPanel, ITemali
{
	public AracSeridi()
	{
		// There is no UserPaint here, so the base paints the BackColor and the table layout still
		// works. OnPaint only adds the bottom line.
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
		BackColor = Tema.Simdiki.Kart;
	}

	public void TemayiUygula(Tema tema)
	{
		BackColor = tema.Kart;
		Invalidate();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		using var kalem = new Pen(Tema.Simdiki.KartKenar);
		// The line sits at Height-1 because a line drawn at Height would fall outside the client
		// area.
		e.Graphics.DrawLine(kalem, 0, Height - 1, Width, Height - 1);
	}
}
