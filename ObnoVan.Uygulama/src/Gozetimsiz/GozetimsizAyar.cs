using System.Diagnostics;
using System.Text.Json;
using ObnoVan.Uygulama.Ag;

namespace ObnoVan.Uygulama.Gozetimsiz;

/// <summary>
/// Gözetimsiz erişim kaydının yeri, okunması, yazılması ve erişim günlüğü. Kayıt bilgisayar
/// genelindedir (ProgramData\ObnoVan; yazmak yönetici yetkisi ister, hizmet de oradan okur).
/// Geliştirmede (OBNOVAN_KIMLIK_EK) kullanıcının klasöründe, her ek için ayrı dosyadadır; böylece
/// aynı makinedeki iki kopya çakışmaz ve yönetici yetkisi gerekmez.
/// </summary>
internal static class GozetimsizAyar
{
    /// <summary>Ayarı yönetici yetkisiyle yazan yardımcı komutun argümanı.</summary>
    public const string KaydetArgumani = "--gozetimsiz-kaydet";

    /// <summary>Yardımcı komutun başarı yanıtı.</summary>
    public const string Tamam = "tamam";

    /// <summary>Gözetimsiz erişim yardımcısını çalıştıran Windows hizmetinin adı.</summary>
    private const string HizmetAdi = "ObnoVan";

    private static string? _klasor;

    /// <summary>Geliştirme eki (OBNOVAN_KIMLIK_EK) verilmişse true.</summary>
    public static bool Gelistirme => !string.IsNullOrEmpty(MakineKimligi.GelistirmeEki);

    /// <summary>Kaydın ve günlüğün klasörü; testler geçici bir klasöre yönlendirir.</summary>
    internal static string Klasor
    {
        get => _klasor ?? Path.Combine(Environment.GetFolderPath(Gelistirme
            ? Environment.SpecialFolder.LocalApplicationData
            : Environment.SpecialFolder.CommonApplicationData), "ObnoVan");
        set => _klasor = value;
    }

    private static string Ad => Gelistirme ? "gozetimsiz-" + MakineKimligi.GelistirmeEki : "gozetimsiz";

    private static string Dosya => Path.Combine(Klasor, Ad + ".json");

    private static string Gunluk => Path.Combine(Klasor, Ad + ".log");

    public static bool AcikMi => Oku() is not null;

    /// <summary>Kayıtlı ayar; gözetimsiz erişim kapalıysa ya da kayıt okunamıyorsa null.</summary>
    public static GozetimsizKayit? Oku()
    {
        try
        {
            return File.Exists(Dosya) ? JsonSerializer.Deserialize<GozetimsizKayit>(File.ReadAllText(Dosya)) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>El sıkışmada kullanılacak parola; kayıtta yoksa null.</summary>
    public static string? Turetilmis(GozetimsizKayit kayit) =>
        string.IsNullOrEmpty(kayit.TuretilmisParola) ? null : kayit.TuretilmisParola;

    /// <summary>Erişim günlüğüne zaman damgalı bir satır ekler. Günlük yazılamazsa oturum etkilenmez.</summary>
    public static void GunlugeYaz(string metin)
    {
        try
        {
            Directory.CreateDirectory(Klasor);
            File.AppendAllText(Gunluk, $"{Saat.Simdi:yyyy-MM-dd HH:mm:ss}  {metin}{Environment.NewLine}");
        }
        catch (Exception) { }
    }

    /// <summary>Hizmet yöneticisine hizmetin çalışıp çalışmadığını sorar; hizmet yöneticisi olmayan
    /// sistemde false.</summary>
    public static bool HizmetCalisiyor
    {
        get
        {
            // Elsewhere "sc" may be an unrelated program, so it is only asked on Windows.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            try
            {
                using var sc = Process.Start(new ProcessStartInfo("sc", "query " + HizmetAdi)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                });
                var cikti = sc!.StandardOutput.ReadToEnd();
                sc.WaitForExit(5000);
                return cikti.Contains("RUNNING");
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Kaydı yazar (null: gözetimsiz erişimi kapatır). Bilgisayar genelindeki kayıt için
    /// yönetici değilse yönetici yetkisiyle açılan yardımcı komut yazar. Başarıda null, değilse
    /// kullanıcıya gösterilecek iletiyi döndürür.</summary>
    public static async Task<string?> KaydetAsync(GozetimsizKayit? kayit)
    {
        var veri = kayit is null ? "" : JsonSerializer.Serialize(kayit);
        if (Gelistirme || Yukseltme.YoneticiMi()) return Yaz(veri);
        try
        {
            var (sonuc, yanit) = await Yukseltme.YardimciAsync(KaydetArgumani, veri);
            if (sonuc == YukseltmeSonucu.Reddedildi) return "Yönetici yetkisi verilmedi; ayar kaydedilmedi.";
            if (sonuc == YukseltmeSonucu.Hata) return "Program yönetici olarak başlatılamadı; ayar kaydedilmedi.";
            var cevap = await yanit;
            return cevap == Tamam ? null : cevap is { Length: > 0 } ? cevap : "Yönetici olarak açılan program yanıt vermedi.";
        }
        catch (Exception ex)
        {
            return "Ayar yönetici yetkisiyle kaydedilemedi: " + ex.Message;
        }
    }

    /// <summary>Kaydı bu süreçte yazar ya da siler (boş veri). Başarıda null, değilse hata iletisi.</summary>
    public static string? Yaz(string veri)
    {
        try
        {
            if (veri.Length == 0)
            {
                if (File.Exists(Dosya)) File.Delete(Dosya);
                return null;
            }
            // The data is parsed before writing, so only a well-formed record reaches the file.
            var kayit = JsonSerializer.Deserialize<GozetimsizKayit>(veri)
                ?? throw new InvalidDataException("Kayıt boş.");
            Directory.CreateDirectory(Klasor);
            File.WriteAllText(Dosya, JsonSerializer.Serialize(kayit));
            return null;
        }
        catch (Exception ex)
        {
            return "Ayar kaydedilemedi: " + ex.Message;
        }
    }
}
