using System;
using System.IO;
using System.Runtime.InteropServices;
using ObnoVan.Ortak.Dosya;

namespace ObnoVan.Uygulama.Girdi;

/// <summary>Görüntüleyiciden gelen dosyaların bu makinede yazıldığı yer: İndirilenler
/// altındaki uygulama klasörü.</summary>
internal sealed class DiskDeposu : IDosyaDeposu
{
    // Kullanıcının gerçek İndirilenler klasörü (FOLDERID_Downloads).
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint bayrak, nint token, out nint yol);

    /// <summary>
    /// The path is worked out again on every access; it is not cached.
    /// </summary>
    public static string Klasor
    {
        get
        {
            if (Hizmet.Calisma.Yardimci)
            {
                // Yardımcı olarak çalışırken ortak (Public) İndirilenler klasörü kullanılır.
                var belgeler = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                // For example, C:\Users\Public\Documents becomes
                // C:\Users\Public\Downloads\ObnoVan.
                return Path.Combine(
                    belgeler is { Length: > 0 }
                        ? Path.Combine(Path.GetDirectoryName(belgeler)!, "Downloads")
                        : @"C:\Users\Public\Downloads",
                    "ObnoVan");
            }
            string ana;
            // Any exception or failure code here falls back to UserProfile\Downloads.
            try
            {
                Marshal.ThrowExceptionForHR(SHGetKnownFolderPath(
                    new Guid("374DE290-123F-4565-9164-39C4925E467B"),
                    0,
                    IntPtr.Zero,
                    out var t));
                ana = Marshal.PtrToStringUni(t)!;
                // The shell allocates this string with CoTaskMem. It is copied first, then freed
                // here.
                Marshal.FreeCoTaskMem(t);
            }
            catch
            {
                ana = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
            return Path.Combine(ana, "ObnoVan");
        }
    }

    /// <summary>Dosya önce aynı klasörde gizli bir geçici dosyaya yazılır; tamamlanınca
    /// çakışmayan bir adla yerine taşınır.</summary>
    public (Stream Akis, string Gecici) Ac(string guvenliAd)
    {
        Directory.CreateDirectory(Klasor);
        // Yardımcı, bağlantı noktası (reparse point) olan bir klasöre yazmaz.
        if (Hizmet.Calisma.Yardimci)
        {
            var bilgi = new DirectoryInfo(Klasor);
            if (bilgi.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("İndirme klasörü bir bağlantı noktası; dosya yazılmadı.");
        }
        // The leading dot, the name and a 32-hex GUID give a name like
        // ".rapor.pdf.<guid>.hdparca", which is unique on each call.
        var gecici = Path.Combine(Klasor, $".{guvenliAd}.{Guid.NewGuid():N}.hdparca");
        // CreateNew throws if the name already exists. FileShare.None blocks other opens while the
        // file is being written.
        var akis = new FileStream(gecici, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024);
        File.SetAttributes(gecici, FileAttributes.Hidden);
        return (akis, gecici);
    }

    public string Tamamla(string gecici, string guvenliAd)
    {
        // On collisions the name is numbered: "rapor.pdf" becomes "rapor (1).pdf", then "rapor
        // (2).pdf", and so on.
        var yol = Path.Combine(Klasor, guvenliAd);
        var ad = Path.GetFileNameWithoutExtension(guvenliAd);
        var uzanti = Path.GetExtension(guvenliAd);
        var sayi = 1;
        while (File.Exists(yol))
            yol = Path.Combine(Klasor, $"{ad} ({sayi++}){uzanti}");
        // Geçici dosya gizliydi; taşımadan önce nitelikleri sıfırlanır.
        File.SetAttributes(gecici, FileAttributes.Normal);
        // Move does not overwrite, so it throws if a file appears at yol after the existence
        // check.
        File.Move(gecici, yol);
        return yol;
    }

    public void Sil(string gecici)
    {
        // Best effort: failures are ignored.
        try { if (File.Exists(gecici)) File.Delete(gecici); } catch { }
    }
}
