namespace ObnoVan.Uygulama.Gorunum;

/// <summary>Uygulama simgesini ya da (marka varsa) özel logoyu orantılı olarak gösterir.</summary>
internal sealed class SimgeKutusu : Control, ITemali
{
	private Image? _ozel;

	public SimgeKutusu()
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
	}

	/// <summary>Gösterilecek logo; null ise uygulama simgesi çizilir.</summary>
	public Image? Ozel
	{
		get => _ozel;
		set
		{
			_ozel = value;
			Invalidate();
		}
	}

	public void TemayiUygula(Tema tema) => Invalidate();

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		g.Clear(TemaYardimci.ZeminRengi(this));
		if (_ozel is null)
		{
			Simge.Ciz(g, ClientRectangle);
			return;
		}
		// The logo keeps its aspect ratio and is centred.
		var oran = Math.Min((float)Width / _ozel.Width, (float)Height / _ozel.Height);
		var w = _ozel.Width * oran;
		var h = _ozel.Height * oran;
		g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
		g.DrawImage(_ozel, (Width - w) / 2, (Height - h) / 2, w, h);
	}
}
