/*
 * Serves a remote file window by listing a folder, or, for an empty path, a made-up root of user
 * folders, a downloads entry and ready drives, and by preparing a path for upload. A file is
 * returned as is, while a folder is first zipped into a temporary archive. Errors are returned
 * instead of thrown: Listele gives a listing built by Hata that carries a reason, and Hazirla
 * gives a tuple with a null path and a reason.
 */
using System.IO.Compression;
using ObnoVan.Ortak.Dosya;
using ObnoVan.Uygulama.Girdi;
using ObnoVan.Uygulama.Hizmet;

namespace ObnoVan.Uygulama.Ag;

/// <summary>Uzak dosya penceresi için dizin listeleme ve dosya/klasör hazırlığı.</summary>
internal static class UzakDosyaErisimi
{
    public static DizinIcerigi Listele(uint no, string yol)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(yol))
            {
                // Kök: Masaüstü + Belgeler + Resimler (+İndirilenler) kısayolları ve diskler gösterilir.
                var ogeler = new List<DizinOgesi>();
                // In helper mode only the Users folder at the system drive's root is offered;
                // otherwise the three per-user folders are offered, each skipped if it does not
                // exist.
                if (Calisma.Yardimci)
                {
                    // Yardımcı kipinde kullanıcı klasörleri yerine Kullanıcılar kökü gösterilir.
                    string kullaniciKok = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory)!, "Users");
                    if (Directory.Exists(kullaniciKok))
                        ogeler.Add(new DizinOgesi("Kullanıcılar", true, 0, null, kullaniciKok));
                }
                else
                {
                    foreach ((string baslik, Environment.SpecialFolder klasorKimligi) in new[] {
                        ("Masaüstü", Environment.SpecialFolder.DesktopDirectory),
                        ("Belgeler", Environment.SpecialFolder.MyDocuments),
                        ("Resimler", Environment.SpecialFolder.MyPictures) })
                    {
                        string klasorYolu = Environment.GetFolderPath(klasorKimligi);
                        if (Directory.Exists(klasorYolu))
                            ogeler.Add(new DizinOgesi(baslik, true, 0, null, klasorYolu));
                    }
                }
                // The downloads entry is the parent of DiskDeposu.Klasor and goes in at index
                // min(2, count): after Desktop and Documents when three user folders exist, or
                // after the single Users entry.
                string? indirilenler = DiskDeposu.Klasor is { } gelenDosyalar ? Path.GetDirectoryName(gelenDosyalar) : null;
                if (indirilenler is not null && Directory.Exists(indirilenler))
                    ogeler.Insert(Math.Min(2, ogeler.Count), new DizinOgesi("İndirilenler", true, 0, null, indirilenler));
                foreach (DriveInfo surucu in DriveInfo.GetDrives().Where(d => d.IsReady))
                {
                    // The size field holds used bytes, e.g. 500 GB total with 120 GB free gives
                    // 380 GB.
                    string ad = string.IsNullOrWhiteSpace(surucu.VolumeLabel) ? "Yerel Disk" : surucu.VolumeLabel;
                    ogeler.Add(new DizinOgesi(ad + " (" + surucu.Name.TrimEnd('\\') + ")", true, surucu.TotalSize - surucu.TotalFreeSpace, default,
                        surucu.RootDirectory.FullName));
                }
                return new DizinIcerigi(no, "", null, ogeler);
            }
            var dizin = new DirectoryInfo(yol);
            if (!dizin.Exists) return Hata(no, yol, "Klasör bulunamadı.");
            var ogelerListesi = new List<DizinOgesi>();
            // Entries marked System and entries that cannot be accessed are skipped, so they do
            // not make the whole listing fail.
            var secenek = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System };
            // Folders come first, then files, each sorted by name in the current culture ignoring
            // case; only files carry a length.
            foreach (DirectoryInfo alt in dizin.EnumerateDirectories("*", secenek).OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
                ogelerListesi.Add(new DizinOgesi(alt.Name, true, 0, alt.LastWriteTimeUtc));
            foreach (FileInfo dosya in dizin.EnumerateFiles("*", secenek).OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
                ogelerListesi.Add(new DizinOgesi(dosya.Name, false, dosya.Length, dosya.LastWriteTimeUtc));
            // A drive root has no parent, so this gives an empty string, unlike the null parent of
            // the made-up root and of error results.
            return new DizinIcerigi(no, dizin.FullName, dizin.Parent?.FullName ?? "", ogelerListesi);
        }
        catch (UnauthorizedAccessException) { return Hata(no, yol, "Bu klasöre erişim izni yok."); }
        catch (Exception ex) { return Hata(no, yol, "Klasör okunamadı: " + ex.Message); }
    }

    private static DizinIcerigi Hata(uint no, string yol, string sebep) => new(no, yol, null, [], sebep);

    /// <summary>Karşıya gönderilecek yolu hazırlar: dosya olduğu gibi, klasör geçici bir ZIP dosyası olarak
    /// döner (ZipMi = true).</summary>
    public static (string? Yol, string Ad, bool ZipMi, string? Sebep) Hazirla(string yol)
    {
        try
        {
            if (File.Exists(yol)) return (yol, Path.GetFileName(yol), false, null);
            if (!Directory.Exists(yol)) return (null, Path.GetFileName(yol), false, "Dosya bulunamadı.");
            string ad = new DirectoryInfo(yol).Name + ".zip";
            // The temporary name is made unique by a GUID, and the receiver sees the folder name
            // plus .zip, e.g. Photos becomes Photos.zip.
            string gecici = Path.Combine(Path.GetTempPath(), $"hd-{Guid.NewGuid():N}.zip");
            // includeBaseDirectory: zip'in içinde klasörün KENDİ adı olan tek bir ana klasör olur (Windows'un
            // Klasör'e Gönder'iyle aynı şekilde); aksi halde içindekiler düz bir listede çıkardı.
            ZipFile.CreateFromDirectory(yol, gecici, CompressionLevel.Fastest, includeBaseDirectory: true);
            return (gecici, ad, true, null);
        }
        catch (UnauthorizedAccessException) { return (null, Path.GetFileName(yol), false, "Bu dosyaya erişim izni yok."); }
        catch (IOException ex) { return (null, Path.GetFileName(yol), false, "Dosya okunamadı (başka bir program kullanıyor olabilir): " + ex.Message); }
    }
}
