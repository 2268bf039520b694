using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using ObnoVan.Ortak.Dosya;
using ObnoVan.Ortak.Ekran;
using ObnoVan.Ortak.Girdi;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Ortak.Tunel;
using ObnoVan.Uygulama.Ag;
using ObnoVan.Uygulama.Ekran;
using ObnoVan.Uygulama.Girdi;

namespace ObnoVan.Uygulama;

/// <summary>
/// İzlenen tarafın oturumu. Ekranı yakalayıp değişen karoları JPEG olarak gönderir (16), imleci (18),
/// monitör düzenini (21) ve yakalanamayan ekranın durumunu (19) bildirir; izleyenin girdisini yalnızca
/// <see cref="OturumIzinleri.Girdi"/> verilmişken uygular. Sohbet, dosya, uzak dosya erişimi, pano ve
/// tünel işlerini de oturuma bağlar. Olaylar oluşturulduğu (arayüz) iş parçacığında yayımlanır.
/// </summary>
/// <remarks>
/// 21 EkranDuzeni: içerik n × 8 bayt, Screen.AllScreens sırasıyla her monitör için X, Y, genişlik, yükseklik
/// (big-endian UInt16), gönderilen görüntünün pikselinde (0,0 = sanal masaüstünün sol üstü).
/// 19 EkranDurumu: UTF-8 metin. 18 Imlec: X, Y (big-endian UInt16, görüntü pikselinde) ve görünürse 1.
/// </remarks>
internal sealed class IzlenenOturumu : IDisposable
{
    /// <summary>
    /// Tiles are 128×128 pixels, and edge tiles are cut to the pixels that remain. For example,
    /// 1920×1080 gives 15 columns and 9 rows, and the last row is 56 pixels tall (1080 − 8×128).
    /// </summary>
    private const int KaroKenari = 128;
    /// <summary>Yanıtı (17) gelmemiş en çok bu kadar ekran paketi yolda olabilir.</summary>
    private const int EnFazlaYanitsiz = 3;
    /// <summary>
    /// Minimum time between frames, so at most about 15 frames per second.
    /// </summary>
    private const int KareAraligiMs = 66;
    /// <summary>
    /// Fixed JPEG qualities for the two explicit preferences. Automatic quality moves between 30
    /// and 85, starting at 70.
    /// </summary>
    private const int IyiKalite = 90, HizliKalite = 30, OtomatikEnAz = 30, OtomatikEnCok = 85;

    private readonly AktifOturum _oturum;
    private readonly KaroKodlayici _kodlayici = Jpeg.Kodla;
    private readonly SynchronizationContext _baglam;
    private readonly GirdiUygulayici _girdi = new();
    private readonly OturumOrtakIsleri _ortak;
    private readonly PanoEsitleyici _pano;
    private readonly TunelUcu _tunel;
    private readonly AutoResetEvent _uyandir = new(false);
    private SohbetPenceresi? _sohbet;
    private volatile bool _bitti;
    private int _kapandi;

    // Ekran döngüsünün durumu; yalnızca döngü iş parçacığı yazar (bayraklar dışında).
    private volatile bool _anahtarIstendi = true;
    private volatile KaliteTercihi _tercih = KaliteTercihi.Otomatik;
    private int _otomatikKalite = 70;
    private int _yanitsiz;
    /// <summary>
    /// One timestamp per sent packet, dequeued in order as acknowledgements arrive. The oldest one
    /// gives the round trip time.
    /// </summary>
    private readonly ConcurrentQueue<long> _gonderimZamanlari = new();
    private Rectangle _alan;
    private byte[] _kare = [], _onceki = [];
    private Bitmap? _gdiTampon;
    private DxgiYakalayici? _dxgi;
    private string? _sonDurum;
    private byte[] _sonDuzen = [];
    private long _sonDuzenDenetimi;
    private byte[] _sonImlec = [];
    private bool _girdiUygulandi;
    private string? _sonGirdiHatasi;

    public event Action<string, bool>? Bildirim;
    public event Action? YetkiIstendi;

    public IzlenenOturumu(AktifOturum oturum)
    {
        _oturum = oturum;
        // Used to post events back to the creating thread. Without a context, Post runs the action
        // on the thread pool.
        _baglam = SynchronizationContext.Current ?? new SynchronizationContext();

        // The permission is read through a delegate on each use, so later permission changes apply
        // at once.
        _ortak = new OturumOrtakIsleri(oturum, () => _oturum.Izinler.HasFlag(OturumIzinleri.DosyaAl), pingAt: false);
        _ortak.SohbetGeldi += metin => Sohbet().Geldi(metin);
        _ortak.Bildirim += (m, u) => Bildirim?.Invoke(m, u);

        _pano = new PanoEsitleyici(oturum, baslangictaGonder: false) { Etkin = oturum.Izinler.HasFlag(OturumIzinleri.Pano) };
        _pano.Bildirim += (m, u) => Arayuz(() => Bildirim?.Invoke(m, u));

        _tunel = new TunelUcu((t, i) => _oturum.GonderBekleAsync(t, i), () => _oturum.Izinler.HasFlag(OturumIzinleri.Tunel));
        _tunel.Bildirim += (m, u) => Arayuz(() => Bildirim?.Invoke(m, u));
        _tunel.HedefeBaglanildi += hedef => Arayuz(() => Bildirim?.Invoke($"Tünel: {hedef} adresine bağlanıldı.", false));

        // Subscribed before the permissions are sent and capture starts, so replies that come back
        // at once are handled.
        oturum.IletiGeldi += IletiGeldi;
        // İzleyen, neye izin verildiğini baştan bilsin.
        oturum.Gonder(OturumTurleri.Izinler, [(byte)oturum.Izinler]);
        // A background thread does not keep the process alive. The loop ends once _bitti is set.
        new Thread(EkranDongusu) { IsBackground = true, Name = "Ekran yakalama" }.Start();
    }

    /// <summary>Oturumun izinlerini değiştirir ve izleyene bildirir (83).</summary>
    public void IzinleriDegistir(OturumIzinleri izinler)
    {
        // Set first, so checks on other threads already see the new permissions.
        _oturum.Izinler = izinler;
        _pano.Etkin = izinler.HasFlag(OturumIzinleri.Pano);
        // Girdi geri alınınca izleyenin basılı bıraktığı tuşlar burada takılı kalmasın.
        if (!izinler.HasFlag(OturumIzinleri.Girdi)) GirdiyiBirak();
        _oturum.Gonder(OturumTurleri.Izinler, [(byte)izinler]);
    }

    /// <summary>Sohbet penceresini açar (arayüz iş parçacığından).</summary>
    public void SohbetAc() => Sohbet().Goster();

    private SohbetPenceresi Sohbet() => _sohbet ??= new SohbetPenceresi(_oturum.KarsiId, _ortak.SohbetGonder);

    /// <summary>Okuma iş parçacığında çalışır: her tür bir kez, tek yerden yönlendirilir.</summary>
    private void IletiGeldi(byte tur, byte[] icerik)
    {
        switch (tur)
        {
            case OturumTurleri.KareAlindi:
                if (_gonderimZamanlari.TryDequeue(out var gonderim))
                    KaliteyiAyarla((int)Stopwatch.GetElapsedTime(gonderim).TotalMilliseconds);
                // Clamped at zero. An acknowledgement that arrives after the loop reset the
                // counter would otherwise push it below zero, and more than EnFazlaYanitsiz
                // packets could then go unacknowledged.
                if (Interlocked.Decrement(ref _yanitsiz) < 0) Interlocked.Exchange(ref _yanitsiz, 0);
                _uyandir.Set();
                break;
            case OturumTurleri.AnahtarKareIste:
                _anahtarIstendi = true;
                _uyandir.Set();
                break;
            case OturumTurleri.Kalite:
                // Only a single byte inside the enum's range is accepted. Anything else is
                // ignored.
                if (icerik.Length == 1 && icerik[0] <= (byte)KaliteTercihi.EnHizli)
                {
                    _tercih = (KaliteTercihi)icerik[0];
                    // Yeni kalite durağan ekranda da görünsün diye bütün ekran yeniden gönderilir.
                    _anahtarIstendi = true;
                    _uyandir.Set();
                }
                break;
            case OturumTurleri.Fare or OturumTurleri.Tus or OturumTurleri.Karakter or OturumTurleri.CtrlAltDel:
                GirdiUygula(tur, icerik);
                break;
            case OturumTurleri.YetkiIste:
                Arayuz(() => YetkiIstendi?.Invoke());
                break;
            case OturumTurleri.DizinIste:
                DizinIstendi(icerik);
                break;
            case OturumTurleri.DosyaIste:
                DosyaIstendi(icerik);
                break;
            case OturumTurleri.Pano:
                // Pano yalnızca arayüz iş parçacığından yazılabilir.
                Arayuz(() => _pano.Geldi(icerik));
                break;
            // These ranges rely on the numeric order of the type constants.
            case >= OturumTurleri.PanoDosyaBaslik and <= OturumTurleri.PanoGrubu:
                _pano.DosyaIletisi(tur, icerik);
                break;
            case >= OturumTurleri.TunelAc and <= OturumTurleri.TunelOnay:
                _tunel.Isle(tur, icerik);
                break;
            default:
                // Sohbet, ping ve dosya iletileri (80–82, 96–99).
                _ortak.Isle(tur, icerik);
                break;
        }
    }

    // ---------- girdi ----------

    private void GirdiUygula(byte tur, byte[] icerik)
    {
        // Checked on every event, so revoking input takes effect from the very next event.
        if (!_oturum.Izinler.HasFlag(OturumIzinleri.Girdi) || _bitti) return;
        string? hata;
        // This lock is shared with GirdiyiBirak, so releasing all keys cannot interleave with an
        // event being applied.
        lock (_girdi)
        {
            switch (tur)
            {
                case OturumTurleri.Fare when FareIletisi.Oku(icerik) is { } f:
                    // Read once, so X, Y, width and height are all passed from the same copy.
                    var alan = _alan;
                    _girdi.Fare(f, alan.X, alan.Y, alan.Width, alan.Height);
                    break;
                case OturumTurleri.Tus when TusIletisi.Oku(icerik) is { } t:
                    _girdi.Tus(t);
                    break;
                case OturumTurleri.Karakter when icerik.Length == 2:
                    // Two bytes holding a big-endian UTF-16 code unit.
                    _girdi.Karakter((char)BinaryPrimitives.ReadUInt16BigEndian(icerik));
                    break;
                case OturumTurleri.CtrlAltDel:
                    // Windows güvenli dikkat dizisini SendInput'tan kabul etmez; tuşlar yine de sırayla gönderilir.
                    foreach (var (vk, basili) in new (byte, bool)[] { (KlavyeCevirici.VkCtrl, true), (KlavyeCevirici.VkAlt, true), (0x2E, true), (0x2E, false), (KlavyeCevirici.VkAlt, false), (KlavyeCevirici.VkCtrl, false) })
                        _girdi.Tus(new TusIletisi(vk, basili));
                    break;
                default:
                    return;
            }
            // Records that keys may be held down, so GirdiyiBirak only does work after some input
            // has actually been applied.
            _girdiUygulandi = true;
            hata = _girdi.SonHata;
        }
        // Aynı hata her olayda yeniden gösterilmez; başarılı bir olay SonHata'yı temizler.
        if (hata != _sonGirdiHatasi)
        {
            _sonGirdiHatasi = hata;
            if (hata is not null) Arayuz(() => Bildirim?.Invoke(hata, true));
        }
    }

    private void GirdiyiBirak()
    {
        lock (_girdi)
        {
            // Nothing has been applied since the last release, so no key-up events are sent.
            if (!_girdiUygulandi) return;
            _girdi.HepsiniBirak();
            _girdiUygulandi = false;
        }
    }

    // ---------- uzak dosya erişimi ----------

    private void DizinIstendi(byte[] icerik)
    {
        if (!DizinIcerigi.IstekOku(icerik, out var no, out var yol)) return;
        if (!_oturum.Izinler.HasFlag(OturumIzinleri.DosyaErisim))
        {
            // A refusal is answered rather than ignored, so the viewer's request finishes with a
            // reason.
            _oturum.Gonder(OturumTurleri.DizinIcerigi, new DizinIcerigi(no, yol, null, [], IzinYok).Yaz());
            return;
        }
        // Listeleme yavaş bir diskte sürebilir; okuma döngüsü bekletilmez.
        _ = Task.Run(() => _oturum.Gonder(OturumTurleri.DizinIcerigi, UzakDosyaErisimi.Listele(no, yol).Yaz()));
    }

    private void DosyaIstendi(byte[] icerik)
    {
        if (!DizinIcerigi.IstekOku(icerik, out var no, out var yol)) return;
        if (!_oturum.Izinler.HasFlag(OturumIzinleri.DosyaErisim))
        {
            _oturum.Gonder(OturumTurleri.DosyaIptal, DosyaIletisi.Iptal(no, IzinYok));
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                var (hazir, ad, zipMi, sebep) = UzakDosyaErisimi.Hazirla(yol);
                if (hazir is null)
                {
                    _oturum.Gonder(OturumTurleri.DosyaIptal, DosyaIletisi.Iptal(no, sebep ?? "Dosya hazırlanamadı."));
                    return;
                }
                Arayuz(() => Bildirim?.Invoke($"Karşı taraf bu bilgisayardan {ad} dosyasını alıyor.", false));
                // Klasörden yapılan geçici zip gönderimden sonra silinir.
                await _ortak.TekDosyaGonderAsync(no, hazir, ad, sonraSil: zipMi);
            }
            catch (Exception e)
            {
                // Any failure, including one while sending, is reported as a cancel for this
                // request number.
                _oturum.Gonder(OturumTurleri.DosyaIptal, DosyaIletisi.Iptal(no, "Dosya gönderilemedi: " + e.Message));
            }
        });
    }

    private const string IzinYok = "Karşı taraf dosyalarına erişime izin vermedi.";

    // ---------- ekran ----------

    private int Kalite => _tercih switch
    {
        KaliteTercihi.EnIyiGoruntu => IyiKalite,
        KaliteTercihi.EnHizli => HizliKalite,
        _ => Volatile.Read(ref _otomatikKalite),
    };

    /// <summary>Otomatik kalite, karelerin ne kadar çabuk onaylandığını izler: çabuksa artar, gecikirse düşer.</summary>
    private void KaliteyiAyarla(int gidisDonusMs)
    {
        // Example: at 70, an acknowledgement after 100 ms gives 75 and one after 500 ms gives 60.
        // Anything from 150 to 400 ms leaves the quality unchanged.
        var k = Volatile.Read(ref _otomatikKalite);
        if (gidisDonusMs < 150) k = Math.Min(OtomatikEnCok, k + 5);
        else if (gidisDonusMs > 400) k = Math.Max(OtomatikEnAz, k - 10);
        Volatile.Write(ref _otomatikKalite, k);
    }

    private void EkranDongusu()
    {
        // DXGI is tried once at start. Once _dxgi is null, GDI capture is used for the rest of the
        // session.
        var dxgi = new DxgiYakalayici();
        if (dxgi.Kur()) _dxgi = dxgi;
        else dxgi.Dispose();
        var saat = Stopwatch.StartNew();
        try
        {
            while (!_bitti)
            {
                // Flow control: with 3 packets unacknowledged, capture waits until an
                // acknowledgement or a key-frame request wakes the loop.
                if (Volatile.Read(ref _yanitsiz) >= EnFazlaYanitsiz)
                {
                    // İzleyen yanıt vermeyi bıraktıysa (ör. paketi atladıysa) beklemek sonsuza dek sürmesin.
                    if (!_uyandir.WaitOne(3000))
                    {
                        // After 3 s with no acknowledgement, the counter and timestamps are reset.
                        // Stale timestamps would otherwise distort the quality estimate.
                        Interlocked.Exchange(ref _yanitsiz, 0);
                        while (_gonderimZamanlari.TryDequeue(out _)) { }
                    }
                    continue;
                }
                var bas = saat.ElapsedMilliseconds;
                try { KareGonder(); }
                catch (Exception e) { DurumBildir("Ekran görüntüsü gönderilemedi: " + e.Message); }
                // Example: a frame that took 20 ms is followed by a 46 ms sleep. One that took
                // over 66 ms goes straight on.
                var bekle = KareAraligiMs - (int)(saat.ElapsedMilliseconds - bas);
                // Onaylar döngüyü erken uyandırmasın: kare hızı en çok 1000/KareAraligiMs kalır.
                if (bekle > 0) Thread.Sleep(bekle);
            }
        }
        finally
        {
            // The capture resources belong to this thread and are freed here once the loop ends.
            _dxgi?.Dispose();
            _gdiTampon?.Dispose();
        }
    }

    private void KareGonder()
    {
        if (!Yakala(out var yeni)) return;
        // The layout is re-checked at most every 2 s, or with every key frame. DuzenGonder only
        // sends it when it has changed.
        if (Stopwatch.GetTimestamp() - _sonDuzenDenetimi > Stopwatch.Frequency * 2 || _anahtarIstendi)
        {
            _sonDuzenDenetimi = Stopwatch.GetTimestamp();
            DuzenGonder();
        }
        // The cursor is sent on every capture, even when no pixels changed.
        ImlecGonder();

        var anahtar = _anahtarIstendi;
        if (!yeni && !anahtar) return;
        _anahtarIstendi = false;
        int genislik = _alan.Width, yukseklik = _alan.Height, satir = genislik * 4, kalite = Kalite;
        var karolar = new List<Karo>();
        for (var y = 0; y < yukseklik; y += KaroKenari)
            for (var x = 0; x < genislik; x += KaroKenari)
            {
                int kg = Math.Min(KaroKenari, genislik - x), ky = Math.Min(KaroKenari, yukseklik - y);
                // A key frame sends every tile. Otherwise only tiles that differ from the previous
                // capture are sent.
                if (!anahtar && Ayni(x, y, kg, ky, satir)) continue;
                karolar.Add(new Karo(x, y, kg, ky, _kodlayici(_kare, satir, x, y, kg, ky, kalite)));
            }
        // Copied even when nothing is sent, so the next comparison is made against this capture.
        Buffer.BlockCopy(_kare, 0, _onceki, 0, _kare.Length);
        // With no changed tile nothing is sent and no acknowledgement is awaited.
        if (karolar.Count == 0) return;
        // The timestamp and counter are recorded before sending, so even a fast acknowledgement
        // finds them.
        _gonderimZamanlari.Enqueue(Stopwatch.GetTimestamp());
        Interlocked.Increment(ref _yanitsiz);
        _oturum.Gonder(OturumTurleri.Ekran, EkranPaketi.Yaz(genislik, yukseklik, anahtar, karolar));
    }

    private bool Ayni(int x, int y, int genislik, int yukseklik, int satir)
    {
        for (var i = 0; i < yukseklik; i++)
        {
            // Offset into a 4-bytes-per-pixel buffer. For example, the tile at x = 128 starts each
            // row at (y + i) × satir + 512.
            var bas = (y + i) * satir + x * 4;
            if (!_kare.AsSpan(bas, genislik * 4).SequenceEqual(_onceki.AsSpan(bas, genislik * 4))) return false;
        }
        return true;
    }

    /// <summary>Ekranı <c>_kare</c>'ye yakalar; <paramref name="yeni"/> tampona yeni görüntü yazıldıysa true.
    /// Yakalanamazsa izleyene durum (19) gider ve false döner.</summary>
    private bool Yakala(out bool yeni)
    {
        yeni = false;
        if (_dxgi is { } d)
        {
            // AlaniAyarla resizes the buffers first, so DXGI always writes into a buffer of the
            // current size.
            if (d.Guncelle(AlaniAyarla(d.Alan)))
            {
                yeni = d.SonCagridaYeniKare;
                DurumBildir(null);
                return true;
            }
            // Çoğaltma koptu (masaüstü değişimi, çözünürlük) ya da kalıcı siyah: bir kez yeniden kurulur, olmazsa GDI.
            if (d.Birakildi || !d.Kur())
            {
                d.Dispose();
                _dxgi = null;
            }
            // No frame this round. The next round tries DXGI again or uses GDI.
            return false;
        }
        try
        {
            var alan = SystemInformation.VirtualScreen;
            AlaniAyarla(alan);
            // The bitmap is reused across frames and only recreated when the size changes.
            if (_gdiTampon is null || _gdiTampon.Size != alan.Size)
            {
                _gdiTampon?.Dispose();
                _gdiTampon = new Bitmap(alan.Width, alan.Height, PixelFormat.Format32bppArgb);
            }
            using (var g = Graphics.FromImage(_gdiTampon))
                g.CopyFromScreen(alan.X, alan.Y, 0, 0, alan.Size, CopyPixelOperation.SourceCopy);
            var kilit = _gdiTampon.LockBits(new Rectangle(Point.Empty, alan.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Copied row by row because Stride may include padding, while _kare is packed at
                // width × 4 bytes per row.
                for (var y = 0; y < alan.Height; y++)
                    Marshal.Copy(kilit.Scan0 + y * kilit.Stride, _kare, y * alan.Width * 4, alan.Width * 4);
            }
            finally { _gdiTampon.UnlockBits(kilit); }
            yeni = true;
            DurumBildir(null);
            return true;
        }
        catch (Exception e)
        {
            // Kilitli masaüstü ya da görüntüsü olmayan oturum: döngü sürer, ekran dönünce yeniden gönderilir.
            DurumBildir("Karşı tarafın ekranı şu an yakalanamıyor: " + e.Message);
            // Forces a full frame once capture works again.
            _anahtarIstendi = true;
            return false;
        }
    }

    /// <summary>Yakalanan alanın boyu değiştiyse tamponları yeniler ve anahtar kare ister.</summary>
    private byte[] AlaniAyarla(Rectangle alan)
    {
        // Only a size change reallocates the buffers. A moved origin with the same size keeps them
        // and only updates _alan.
        if (alan.Size != _alan.Size)
        {
            _kare = new byte[alan.Width * alan.Height * 4];
            _onceki = new byte[_kare.Length];
            _anahtarIstendi = true;
        }
        _alan = alan;
        return _kare;
    }

    /// <summary>Ekran durumunu (19) yalnızca değişince gönderir; null, yakalamanın yeniden çalıştığıdır.</summary>
    private void DurumBildir(string? durum)
    {
        if (durum == _sonDurum) return;
        var onceki = _sonDurum;
        _sonDurum = durum;
        if (durum is null && onceki is null) return;
        // A null after an error is reported with the "visible again" text.
        _oturum.Gonder(OturumTurleri.EkranDurumu, Encoding.UTF8.GetBytes(durum ?? "Karşı tarafın ekranı yeniden görüntüleniyor."));
    }

    private void DuzenGonder()
    {
        var ekranlar = Screen.AllScreens;
        var duzen = new byte[ekranlar.Length * 8];
        for (var i = 0; i < ekranlar.Length; i++)
        {
            var s = ekranlar[i].Bounds;
            var b = duzen.AsSpan(i * 8);
            // Positions are relative to the captured area. For example, a monitor at X −1920 on a
            // virtual screen starting at −1920 is sent as 0.
            BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)(s.X - _alan.X));
            BinaryPrimitives.WriteUInt16BigEndian(b.Slice(2), (ushort)(s.Y - _alan.Y));
            BinaryPrimitives.WriteUInt16BigEndian(b.Slice(4), (ushort)s.Width);
            BinaryPrimitives.WriteUInt16BigEndian(b.Slice(6), (ushort)s.Height);
        }
        if (duzen.AsSpan().SequenceEqual(_sonDuzen)) return;
        _sonDuzen = duzen;
        _oturum.Gonder(OturumTurleri.EkranDuzeni, duzen);
    }

    private void ImlecGonder()
    {
        var konum = Control.MousePosition;
        var imlec = new byte[5];
        // Clamped at 0 on the left and top. The last byte is 0 when the cursor is outside the
        // captured area.
        BinaryPrimitives.WriteUInt16BigEndian(imlec, (ushort)Math.Max(0, konum.X - _alan.X));
        BinaryPrimitives.WriteUInt16BigEndian(imlec.AsSpan(2), (ushort)Math.Max(0, konum.Y - _alan.Y));
        imlec[4] = _alan.Contains(konum) ? (byte)1 : (byte)0;
        if (imlec.AsSpan().SequenceEqual(_sonImlec)) return;
        _sonImlec = imlec;
        _oturum.Gonder(OturumTurleri.Imlec, imlec);
    }

    // ---------- ortak ----------

    private void Arayuz(Action islem) => _baglam.Post(_ => islem(), null);

    public void Dispose()
    {
        // Only the first call goes on; later calls return at once.
        if (Interlocked.Exchange(ref _kapandi, 1) == 1) return;
        // Unsubscribed first, so no new message handling starts while tearing down.
        _oturum.IletiGeldi -= IletiGeldi;
        _bitti = true;
        // Wakes a loop waiting for acknowledgements, so it sees _bitti at once instead of after up
        // to 3 s.
        _uyandir.Set();
        GirdiyiBirak();
        _tunel.HepsiniKes();
        _tunel.Dispose();
        _ortak.Dispose();
        // Pano penceresi ve sohbet penceresi oluşturuldukları iş parçacığında kapatılır.
        Arayuz(() =>
        {
            _pano.Dispose();
            _sohbet?.Close();
        });
    }
}
