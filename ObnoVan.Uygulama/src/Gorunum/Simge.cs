using System.Drawing.Drawing2D;
using System.IO;

namespace ObnoVan.Uygulama.Gorunum;

/// <summary>Uygulamanın simgesi, kodla çizilir: vurgu renginde yuvarlak kare içinde ekran ve imleç.</summary>
internal static class Simge
{
	private static Icon? _uygulama;

	/// <summary>Pencere ve tepsi simgesi (16, 32 ve 48 piksel).</summary>
	public static Icon Uygulama => _uygulama ??= SimgeYap(16, 32, 48);

	public static void Ciz(Graphics g, RectangleF r)
	{
		var tema = Tema.Simdiki;
		var eski = g.SmoothingMode;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		var b = Math.Min(r.Width, r.Height);
		var kare = new RectangleF(r.X + (r.Width - b) / 2, r.Y + (r.Height - b) / 2, b, b);
		using (var yol = Tema.YuvarlakDikdortgen(kare, b * 0.24f))
		using (var firca = new LinearGradientBrush(kare, tema.Vurgu, tema.VurguYogun, LinearGradientMode.Vertical))
		{
			g.FillPath(firca, yol);
		}

		// Ekran: kalın çizgili yuvarlak çerçeve, altında ayak.
		float P(float oran) => b * oran;
		using var kalem = new Pen(tema.VurguUzeri, Math.Max(1f, P(0.075f))) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
		using (var ekran = Tema.YuvarlakDikdortgen(new RectangleF(kare.X + P(0.2f), kare.Y + P(0.22f), P(0.6f), P(0.42f)), P(0.06f)))
		{
			g.DrawPath(kalem, ekran);
		}
		g.DrawLine(kalem, kare.X + P(0.38f), kare.Y + P(0.78f), kare.X + P(0.62f), kare.Y + P(0.78f));

		// İmleç: ekranın içinde dolu ok.
		using var imlec = new SolidBrush(tema.VurguUzeri);
		g.FillPolygon(imlec, new[]
		{
			new PointF(kare.X + P(0.42f), kare.Y + P(0.3f)),
			new PointF(kare.X + P(0.42f), kare.Y + P(0.56f)),
			new PointF(kare.X + P(0.485f), kare.Y + P(0.495f)),
			new PointF(kare.X + P(0.54f), kare.Y + P(0.58f)),
			new PointF(kare.X + P(0.575f), kare.Y + P(0.56f)),
			new PointF(kare.X + P(0.525f), kare.Y + P(0.475f)),
			new PointF(kare.X + P(0.61f), kare.Y + P(0.47f)),
		});
		g.SmoothingMode = eski;
	}

	/// <summary>
	/// Builds a classic .ico (32-bit BMP entries) in memory. Bitmap.GetHicon is avoided because
	/// Mono does not make icon handles on X11.
	/// </summary>
	private static Icon SimgeYap(params int[] boyutlar)
	{
		using var akis = new MemoryStream();
		using var y = new BinaryWriter(akis);
		y.Write((short)0);
		y.Write((short)1);
		y.Write((short)boyutlar.Length);
		var veriler = new List<byte[]>();
		var konum = 6 + 16 * boyutlar.Length;
		foreach (var n in boyutlar)
		{
			var veri = BmpGirdisi(n);
			y.Write((byte)n);
			y.Write((byte)n);
			y.Write((byte)0);
			y.Write((byte)0);
			y.Write((short)1);
			y.Write((short)32);
			y.Write(veri.Length);
			y.Write(konum);
			konum += veri.Length;
			veriler.Add(veri);
		}
		foreach (var veri in veriler)
		{
			y.Write(veri);
		}
		y.Flush();
		akis.Position = 0;
		return new Icon(akis);
	}

	private static byte[] BmpGirdisi(int n)
	{
		using var resim = new Bitmap(n, n);
		using (var g = Graphics.FromImage(resim))
		{
			g.Clear(Color.Transparent);
			Ciz(g, new RectangleF(0, 0, n, n));
		}
		// The AND mask rows are padded to 4 bytes; it stays zero, since the alpha channel does the
		// masking.
		var maskeSatiri = (n + 31) / 32 * 4;
		using var akis = new MemoryStream();
		using var y = new BinaryWriter(akis);
		y.Write(40);
		y.Write(n);
		y.Write(n * 2);
		y.Write((short)1);
		y.Write((short)32);
		y.Write(0);
		y.Write(n * n * 4 + maskeSatiri * n);
		y.Write(0L);
		y.Write(0L);
		// Satırlar alttan üste.
		for (var sat = n - 1; sat >= 0; sat--)
		{
			for (var sut = 0; sut < n; sut++)
			{
				var p = resim.GetPixel(sut, sat);
				y.Write(p.B);
				y.Write(p.G);
				y.Write(p.R);
				y.Write(p.A);
			}
		}
		y.Write(new byte[maskeSatiri * n]);
		y.Flush();
		return akis.ToArray();
	}
}
