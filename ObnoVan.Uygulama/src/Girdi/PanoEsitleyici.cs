/*
 * Keeps the local clipboard and a remote session in step in both directions. A hidden message
 * window receives clipboard-update messages, and DegistiAsync then sends either text or, through
 * DosyalariGonderAsync, a group announcement followed by each file. Incoming text arrives through
 * Geldi. Incoming file messages go through DosyaIletisi into this instance's temporary folder, and
 * once every announced file has finished or failed, GrupTamam puts the top-level paths on the
 * clipboard. _sonGelen and _sonGiden keep text from bouncing back and forth, and Dispose removes
 * the listener, the temporary folder and any clipboard entries pointing into it.
 */
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ObnoVan.Ortak.Dosya;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Uygulama.Ag;

namespace ObnoVan.Uygulama.Girdi;

internal sealed class PanoEsitleyici : NativeWindow, IDisposable
{
    private const int WmClipboardUpdate = /*WM_CLIPBOARDUPDATE*/ 0x031D;
    /// <summary>
    /// The limit applies to the UTF-8 byte count, both when sending and when receiving.
    /// </summary>
    public const int EnBuyukMetin = 1024 * 1024;

    /// <summary>Pano üzerinden gönderilecek dosyaların toplam üst sınırı (4 GB).</summary>
    public const long EnBuyukPanoToplam = 4L << 30;
    /// <summary>Pano üzerinden gönderilecek en fazla dosya sayısı.</summary>
    public const int EnFazlaPanoDosyasi = 20_000;

    // Karşı tarafta panoya yazıldığında uygulamalar aynı içeriği geri okuyup yinelememesi için:
    private AktifOturum _oturum;
    /// <summary>
    /// These are set in pairs, and each clears the other: receiving "abc" sets _sonGelen, so the
    /// update message caused by writing "abc" locally is dropped by the text comparison.
    /// </summary>
    private string? _sonGelen, _sonGiden;

    /// <summary>
    /// When false, sending and receiving do nothing, and file streams that arrive late are
    /// cancelled.
    /// </summary>
    public bool Etkin { get; set; } = true;

    /// <summary>Pano mesajları; gösterim UI iş parçacığına taşınarak Form'a verilir.</summary>
    public event Action<string, bool>? Bildirim;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr h);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr h);

    internal static readonly bool MonoMu = Type.GetType("Mono.Runtime") is not null;

    public PanoEsitleyici(AktifOturum oturum, bool baslangictaGonder)
    {
        _oturum = oturum;
        // Folders left by earlier runs are swept before this instance creates its own.
        EskileriTemizle();

        // Mesaj penceresi handle'sız olmaz; -3 = HWND_MESSAGE (ekranda görünmez). Mono bu üst pencereyi
        // tanımaz: orada gizli, başlıksız bir pencere açılır.
        CreateHandle(new CreateParams { Caption = "", Parent = MonoMu ? IntPtr.Zero : new IntPtr(-3) });
        // Registration needs the handle created on the previous line.
        AddClipboardFormatListener(Handle);

        if (baslangictaGonder) _ = DegistiAsync(); // Başlangıçta (servisin en son başlattığı oturum) panodaki mevcut metin de gönderilir.
    }

    protected override void WndProc(ref Message m)
    {
        // The read is started without awaiting, so the message loop is not held up while the
        // clipboard is retried.
        if (m.Msg == WmClipboardUpdate) _ = DegistiAsync();
        base.WndProc(ref m);
    }

    /// <summary>Pano değiştiğinde: dosya listesi varsa dosyaları, yoksa metni karşıya gönderir.</summary>
    private async Task DegistiAsync()
    {
        string? metin = null;
        string[]? dosyalar = null;
        // Pano başka bir programda açıkken okuma ExternalException verir; kısa aralarla yeniden denenir.
        for (int deneme = 0; deneme < 6; deneme++)
        {
            try
            {
                // Mono answers ContainsFileDropList for any text and then gives no list (null).
                if (Clipboard.ContainsFileDropList() && Clipboard.GetFileDropList() is { Count: > 0 } liste)
                {
                    dosyalar = liste.Cast<string>().ToArray();
                    break;
                }
                // A clipboard with neither files nor text ends here silently, without the error
                // message below.
                if (!Clipboard.ContainsText()) return;
                metin = Clipboard.GetText();
                break;
            }
            catch (ExternalException) { await Task.Delay(50); }
        }
        if (dosyalar is not null)
        {
            // Karşıdan gelip panoya konan dosyalar geri gönderilmez.
            if (!Etkin || dosyalar.Length == 0 || dosyalar.All(d => d.StartsWith(OrtakGeciciKok, StringComparison.OrdinalIgnoreCase))) return;
            await DosyalariGonderAsync(dosyalar);
            return;
        }
        // Reached only when all six attempts threw, after about 300 ms of waiting.
        if (metin is null)
        {
            Bildirim?.Invoke("Pano okunamadı: başka bir program panoyu kullanıyor. Yeniden kopyalayın.", true);
            return;
        }
        if (!Etkin || metin.Length == 0 || metin == _sonGelen || metin == _sonGiden) return;
        byte[] veri = Encoding.UTF8.GetBytes(metin);
        // The limit counts bytes, not characters: 400,000 three-byte characters make 1.2 MB and
        // are rejected.
        if (veri.Length > EnBuyukMetin)
        {
            Bildirim?.Invoke("Kopyalanan metin çok büyük (1 MB üstü); karşıya gönderilmedi.", true);
            return;
        }
        // Recorded before sending, so a repeated update message for the same text is ignored.
        _sonGiden = metin; _sonGelen = null;
        _oturum.Gonder(OturumTurleri.Pano, veri);
    }

    /// <summary>Karşıdan gelen pano metnini yerel panoya yazar.</summary>
    public async void Geldi(byte[] icerik)
    {
        if (!Etkin || icerik.Length > EnBuyukMetin || icerik.Length == 0) return;
        string metin = Encoding.UTF8.GetString(icerik);
        // Set before writing, so the update message caused by this write matches _sonGelen and is
        // not sent back.
        _sonGelen = metin; _sonGiden = null;
        // Up to six attempts with 80 ms pauses, and each SetDataObject call retries twice at 50 ms
        // by itself; if every attempt fails, the user is told.
        for (int deneme = 0; deneme < 6; deneme++)
        {
            try
            {
                // Mono'da kalıcı kopya metni GTK'nın panosuna da verir; GTK'nın olay döngüsü çalışmadığından
                // pano ona geçerse hiçbir okuma yanıt almaz.
                Clipboard.SetDataObject(metin, !MonoMu, 2, 50);
                return;
            }
            catch (ExternalException) { await Task.Delay(80); }
        }
        Bildirim?.Invoke("Karşıdan gelen pano metni yazılamadı: pano başka bir program tarafından kullanılıyor.", true);
    }

    /// <summary>
    /// Each instance uses its own GUID-named subfolder of the shared root, so Dispose deletes only
    /// its own folder.
    /// </summary>
    private readonly string _geciciKok = Path.Combine(OrtakGeciciKok, Guid.NewGuid().ToString("N"));
    private List<string> _gelenKokler = [];
    /// <summary>
    /// Both counters are incremented before use, so the first group number is the random start plus
    /// one.
    /// </summary>
    private int _grupNo = Random.Shared.Next(1, 1 << 20), _dosyaNo = Random.Shared.Next(1, 1 << 20);
    private readonly object _panoKilidi = new();
    private DosyaAlici? _panoAlici;
    /// <summary>
    /// _beklenen is the announced file count and _gelen the number that finished or failed; the
    /// group completes when they match.
    /// </summary>
    private int _beklenen, _gelen;
    /// <summary>
    /// Only one outgoing group is sent at a time, and a second copy waits for the previous one to
    /// finish.
    /// </summary>
    private readonly SemaphoreSlim _dosyaSirasi = new(1, 1);
    private string? _sonGidenDosyalar; private DateTime _sonGidenZamani;
    /// <summary>
    /// Captured on the creating thread; without one, a plain SynchronizationContext posts work to
    /// the thread pool.
    /// </summary>
    private readonly SynchronizationContext _baglam = SynchronizationContext.Current ?? new();
    // Servis kapatılırken (pano izlemeyi çıkış başarısızsa) temizlenemeyen klasörler, sonraki açılışta süpürülür.
    private static readonly string OrtakGeciciKok = Path.Combine(Path.GetTempPath(), "ObnoVan Pano");

    /// <summary>
    /// All errors are swallowed, and folders younger than 12 hours are left alone.
    /// </summary>
    private static void EskileriTemizle()
    {
        try
        {
            if (!Directory.Exists(OrtakGeciciKok)) return;
            foreach (DirectoryInfo alt in new DirectoryInfo(OrtakGeciciKok).EnumerateDirectories())
                if (DateTime.UtcNow - alt.CreationTimeUtc > TimeSpan.FromHours(12))
                    try { alt.Delete(recursive: true); } catch { }
        }
        catch { }
    }

    /// <summary>Panodaki dosya/klasörleri karşıya gönderir. Aynı listenin 3 saniye içinde yeniden gönderilmesi
    /// engellenir (WM_CLIPBOARDUPDATE art arda gelebilir). Önce `PanoGrubuIletisi` gider, sonra her dosya
    /// DosyaGonderici'nin normal akışıyla gönderilir.</summary>
    private async Task DosyalariGonderAsync(string[] yollar)
    {
        // The signature is the paths joined by '|', so the same files in another order count as a
        // new list.
        string imza = string.Join("|", yollar);
        if (imza == _sonGidenDosyalar && DateTime.UtcNow - _sonGidenZamani < TimeSpan.FromSeconds(3)) return;
        _sonGidenDosyalar = imza; _sonGidenZamani = DateTime.UtcNow;

        var dosyalar = new List<(string Goreli, string Tam)>();
        var kokler = new List<string>();
        long toplam = 0;
        foreach (string yol in yollar)
        {
            if (File.Exists(yol))
            {
                string ad = Path.GetFileName(yol);
                dosyalar.Add((ad, yol)); kokler.Add(ad);
                toplam += new FileInfo(yol).Length;
            }
            else if (Directory.Exists(yol))
            {
                string ad = new DirectoryInfo(yol).Name;
                // A trailing '/' marks a folder root, which lets the receiver create folders that
                // have no files.
                kokler.Add(ad + "/");
                var secenek = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
                foreach (FileInfo f in new DirectoryInfo(yol).EnumerateFiles("*", secenek))
                {
                    // The relative name starts with the folder's own name: copying C:\A\B that
                    // contains x\y.txt gives "B/x/y.txt".
                    dosyalar.Add((ad + "/" + Path.GetRelativePath(yol, f.FullName).Replace('\\', '/'), f.FullName));
                    toplam += f.Length;
                    // Enumeration stops one past the limit, which is enough for the check below to
                    // reject the list.
                    if (dosyalar.Count > EnFazlaPanoDosyasi) break;
                }
            }
        }
        // A lone empty folder still passes here and is sent as a group with zero files.
        if (dosyalar.Count == 0 && kokler.Count == 0) return;
        if (dosyalar.Count > EnFazlaPanoDosyasi || toplam > EnBuyukPanoToplam)
        {
            Bildirim?.Invoke("Kopyalanan dosyalar pano için çok büyük (en fazla 4 GB / 20 000 dosya). Bunun için Dosyalar'ı kullanın.", true);
            return;
        }

        await _dosyaSirasi.WaitAsync();
        try
        {
            uint grup = (uint)Interlocked.Increment(ref _grupNo);
            // Awaited so that the announcement reaches the session before any file data.
            await _oturum.GonderBekleAsync(OturumTurleri.PanoGrubu,
                PanoGrubuIletisi.Yaz(grup, dosyalar.Count, kokler));
            var sonBildirim = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < dosyalar.Count; i++)
            {
                var (goreli, tam) = dosyalar[i];
                uint no = (uint)Interlocked.Increment(ref _dosyaNo);
                // Tells a file that could not be opened apart from one that failed mid-transfer,
                // which already sent its own header.
                bool acildi = false;
                try
                {
                    using var akis = new FileStream(tam, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, useAsync: true);
                    acildi = true;
                    await DosyaGonderici.GonderAsync(no, goreli, akis, akis.Length,
                        (t, ic) => _oturum.GonderBekleAsync(t, ic), null, CancellationToken.None, DosyaTurleri.Pano);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Açılamayan dosya da duyurulan sayıya girer: başlığı ve iptali gider, karşı taraf onu alınamadı sayar.
                    if (!acildi)
                    {
                        // A zero-length header followed by a cancel lets the receiver count this
                        // file toward the announced total.
                        await _oturum.GonderBekleAsync(OturumTurleri.PanoDosyaBaslik, ObnoVan.Ortak.Dosya.DosyaIletisi.Baslik(no, 0, goreli));
                        await _oturum.GonderBekleAsync(OturumTurleri.PanoDosyaIptal, ObnoVan.Ortak.Dosya.DosyaIletisi.Iptal(no, ex.Message));
                    }
                    Bildirim?.Invoke($"Panodaki {goreli} okunamadı: {ex.Message}", true);
                }
                // Progress is reported at most every 500 ms, plus once for the last file.
                if (sonBildirim.ElapsedMilliseconds > 500 || i == dosyalar.Count - 1)
                {
                    sonBildirim.Restart();
                    Bildirim?.Invoke($"Pano: dosyalar karşıya gönderiliyor ({i + 1}/{dosyalar.Count}, {DosyaAlindiBildirimi.Boyut(toplam)})", false);
                }
            }
            Bildirim?.Invoke($"Pano: {dosyalar.Count} dosya karşıya gönderildi; orada Ctrl+V ile yapıştırılabilir.", false);
        }
        finally { _dosyaSirasi.Release(); }
    }

    /// <summary>Karşıdan gelen pano grup bildirimi ve dosyaları karşılanır, panoya bırakılır.</summary>
    public bool DosyaIletisi(byte tur, byte[] icerik)
    {
        if (tur == OturumTurleri.PanoGrubu)
        {
            // Returns true even when disabled or unparsable, so the message counts as handled.
            if (!Etkin || !PanoGrubuIletisi.Oku(icerik, out uint grup, out int adet, out var kokler)) return true;
            lock (_panoKilidi)
            {
                // A new group replaces the previous receiver, whose transfers are dropped.
                _panoAlici?.Dispose();
                string klasor = Path.Combine(_geciciKok, grup.ToString());
                Directory.CreateDirectory(klasor);
                // Boş klasörler de gelir: henüz icerik akmadan önce klasörü diskte oluştur.
                foreach (string d in kokler.Where(k => k.EndsWith('/')))
                    Directory.CreateDirectory(Path.Combine(klasor, d.TrimEnd('/')));
                _gelenKokler = kokler.Select(k => Path.Combine(klasor, k.TrimEnd('/'))).ToList();
                _beklenen = adet; _gelen = 0;
                _panoAlici = new DosyaAlici(new KlasorDeposu(klasor), DosyaTurleri.Pano, true);
                // Olaylar başka bir iş parçacığından gelebilir; bildirim ve pano işleri UI'a taşınır.
                // Alınamayan dosya da sayılır: grup, gelenlerle yine tamamlanır.
                _panoAlici.Tamamlandi += (_, _) =>
                {
                    // For example, with adet 3, two completions and one failure make _gelen reach
                    // 3, and the group completes.
                    if (++_gelen == _beklenen) GrupTamam();
                };
                _panoAlici.Basarisiz += (ad, sebep) =>
                {
                    _baglam.Post(_ => Bildirim?.Invoke($"Pano dosyası {ad} alınamadı: {sebep}", true), null);
                    if (++_gelen == _beklenen) GrupTamam();
                };
                // A group with zero files completes at once, since no file will arrive.
                if (adet == 0) GrupTamam(); // Boş grup: dosya gelmeyeceği için hemen tamamlanır.
            }
            return true;
        }
        // False hands message types that are not clipboard file types back to the caller.
        if (!DosyaTurleri.Pano.Icerir(tur)) return false;
        lock (_panoKilidi)
        {
            // Covers streams that arrive before any group was announced, after Dispose, or while
            // disabled.
            if (_panoAlici is null || !Etkin)
            {
                // Geç gelen akış iptal edilir: karşı taraf göndermeye devam etmesin.
                if (tur == OturumTurleri.PanoDosyaBaslik && ObnoVan.Ortak.Dosya.DosyaIletisi.No(icerik, out uint no))
                    _oturum.Gonder(OturumTurleri.PanoDosyaIptal, ObnoVan.Ortak.Dosya.DosyaIletisi.Iptal(no, "Karşı tarafta pano kapalı."));
                return true;
            }
            if (_panoAlici.Isle(tur, icerik) is { } yanit) _oturum.Gonder(yanit.Tur, yanit.Icerik);
        }
        return true;
    }

    private void GrupTamam()
    {
        // Only roots that exist on disk are offered; if none exist, nothing goes on the clipboard
        // and no message is shown.
        string[] kokler = _gelenKokler.Where(k => File.Exists(k) || Directory.Exists(k)).ToArray();
        int adet = _beklenen;
        if (kokler.Length == 0) return;
        // The clipboard is written on the captured context, with six attempts at 80 ms intervals.
        _baglam.Post(async _ =>
        {
            // Klasörler dosya olarak gönderilir: yolları panoya konur; orada Yapıştır ile inerler.
            var liste = new StringCollection();
            liste.AddRange(kokler);
            for (int deneme = 0; deneme < 6; deneme++)
            {
                try
                {
                    Clipboard.SetFileDropList(liste);
                    Bildirim?.Invoke($"Karşıdan kopyalanan {adet} dosya panoda: Gezgin'de Ctrl+V ile yapıştırabilirsiniz.", false);
                    return;
                }
                catch (ExternalException) { await Task.Delay(80); }
            }
            Bildirim?.Invoke("Karşıdan gelen dosyalar panoya konamadı: pano başka bir program tarafından kullanılıyor.", true);
        }, null);
    }

    public void Dispose()
    {
        // The receiver is disposed under the lock first, so no further incoming file message can
        // write into the folder deleted below.
        lock (_panoKilidi) { _panoAlici?.Dispose(); _panoAlici = null; }
        try
        {
            // The clipboard is cleared only when it holds paths inside this instance's temporary
            // folder.
            if (Clipboard.ContainsFileDropList()
                && Clipboard.GetFileDropList().Cast<string>().Any(d => d.StartsWith(_geciciKok, StringComparison.OrdinalIgnoreCase)))
                Clipboard.Clear(); // Program kapanınca gidecek dosya yolları panoda kalmasın
        }
        catch { }
        try { if (Directory.Exists(_geciciKok)) Directory.Delete(_geciciKok, recursive: true); }
        catch { }
        if (Handle != IntPtr.Zero)
        {
            RemoveClipboardFormatListener(Handle);
            // Mono'da düz bir NativeWindow'un DestroyHandle'ı InvalidCastException atar; pencere süreçle kapanır.
            if (MonoMu) ReleaseHandle(); else DestroyHandle();
        }
    }

    /// <summary>Karşıdan gelen pano dosyaları geçici klasöre yazılır; grup tamamlanınca yolları panoya konur.</summary>
    private sealed class KlasorDeposu(string kok) : IDosyaDeposu
    {
        /// <summary>
        /// Resolves the relative name under the root and refuses anything outside it, e.g. "../x"
        /// throws IOException.
        /// </summary>
        private string Tam(string goreli)
        {
            string tam = Path.GetFullPath(Path.Combine(kok, goreli.Replace('/', Path.DirectorySeparatorChar)));
            if (!tam.StartsWith(Path.GetFullPath(kok) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Geçersiz yol.");
            return tam;
        }
        public (Stream Akis, string Gecici) Ac(string guvenliAd)
        {
            string hedef = Tam(guvenliAd);
            Directory.CreateDirectory(Path.GetDirectoryName(hedef)!);
            // Data is written to a .hdparca file next to the target, and Tamamla later moves it
            // into place, overwriting any existing file.
            string gecici = hedef + ".hdparca";
            return (new FileStream(gecici, FileMode.Create, FileAccess.Write, FileShare.None, 65536), gecici);
        }
        public string Tamamla(string gecici, string guvenliAd)
        {
            string hedef = Tam(guvenliAd);
            File.Move(gecici, hedef, overwrite: true);
            return hedef;
        }
        public void Sil(string gecici) { try { File.Delete(gecici); } catch { } }
    }
}
