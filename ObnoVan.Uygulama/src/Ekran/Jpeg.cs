using System.Drawing.Imaging;

namespace ObnoVan.Uygulama.Ekran;

/// <summary>Ekran karolarının JPEG kodlaması ve çözülmesi (System.Drawing'in JPEG kodlayıcısıyla).</summary>
internal static class Jpeg
{
    private static readonly ImageCodecInfo Kodlayici =
        ImageCodecInfo.GetImageEncoders().First(k => k.FormatID == ImageFormat.Jpeg.Guid);

    /// <summary>Bir karonun JPEG verisini çözer. Bozuk veride ArgumentException atar.</summary>
    public static Bitmap Ac(byte[] veri) =>
        // GDI+ görüntü yaşadıkça akışı okuyabilir; bu yüzden akış kapatılmaz, çöp toplayıcıya kalır.
        (Bitmap)Image.FromStream(new MemoryStream(veri));

    /// <summary><see cref="ObnoVan.Ortak.Ekran.KaroKodlayici"/>: 32 bit BGRA tampondaki dikdörtgeni
    /// 1–100 kaliteyle JPEG olarak kodlar.</summary>
    public static unsafe byte[] Kodla(byte[] pikseller, int satirBayt, int x, int y, int genislik, int yukseklik, int kalite)
    {
        fixed (byte* bas = pikseller)
        {
            // Bitmap tampondaki karoyu kopyalamadan gösterir; tampon bu blok boyunca sabitlenmiştir.
            using var karo = new Bitmap(genislik, yukseklik, satirBayt, PixelFormat.Format32bppRgb,
                (IntPtr)(bas + (long)y * satirBayt + x * 4));
            using var ayar = new EncoderParameters(1);
            ayar.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Max(1, Math.Min(100, kalite)));
            using var akis = new MemoryStream();
            karo.Save(akis, Kodlayici, ayar);
            return akis.ToArray();
        }
    }
}
