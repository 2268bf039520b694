namespace ObnoVan.Uygulama.Gorunum;

internal static partial class TemaYardimci
{
	private static float? _olcek;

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
