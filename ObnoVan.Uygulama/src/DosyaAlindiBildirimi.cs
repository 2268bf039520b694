using System.Globalization;

namespace ObnoVan.Uygulama;

/// <summary>Dosya bildirimlerinde kullanılan biçimler.</summary>
internal static class DosyaAlindiBildirimi
{
	private static readonly CultureInfo Turkce = CultureInfo.GetCultureInfo("tr-TR");

	/// <summary>Bayt sayısını Türkçe biçimde yazar: "512 B", "1,2 KB", "3,4 MB", "1 GB".</summary>
	public static string Boyut(long bayt)
	{
		string[] birimler = ["B", "KB", "MB", "GB", "TB"];
		double deger = bayt;
		var i = 0;
		while (deger >= 1024 && i < birimler.Length - 1)
		{
			deger /= 1024;
			i++;
		}
		return string.Format(Turkce, "{0:0.#} {1}", deger, birimler[i]);
	}
}
