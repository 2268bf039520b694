namespace ObnoVan.Uygulama.Gorunum;

internal static class TemaYardimci
{
	private static float? _olcek;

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

	/// <summary>
	/// 96 DPI'ye göre ölçek katsayısı (ör. 144 DPI'de 1,5). Mono'da Control.DeviceDpi olmadığı için
	/// ekranın DPI'si bir kez okunur ve bütün bileşenler için kullanılır.
	/// </summary>
	public static float Olcek(Control c)
	{
		if (_olcek is { } olcek)
		{
			return olcek;
		}
		try
		{
			// The screen's graphics is used instead of the control's, so that a control still in its
			// constructor is not forced to create its handle.
			using var g = Graphics.FromHwnd(IntPtr.Zero);
			olcek = g.DpiX / 96f;
		}
		catch (Exception)
		{
			olcek = 1f;
		}
		_olcek = olcek;
		return olcek;
	}
}
