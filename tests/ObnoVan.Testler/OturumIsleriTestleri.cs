using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ObnoVan.Ortak.Dosya;
using ObnoVan.Ortak.Guvenlik;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Uygulama;
using ObnoVan.Uygulama.Ag;
using ObnoVan.Uygulama.Girdi;
using Xunit;

namespace ObnoVan.Testler;

/// <summary>Oturumda sohbet, dosya gönderme, uzak dosyalar ve pano; iki taraf programın kendi sınıflarıyla.</summary>
[Collection("Araci")]
public sealed class OturumIsleriTestleri(AraciFixture araci)
{
    [Fact]
    public async Task SohbetSatiriIkiYondeGider()
    {
        using var s = await PencereliOturum.KurAsync(araci.Sunucu, OturumIzinleri.Hepsi);
        var izlenenGelen = new TaskCompletionSource<string>();
        var izleyenGelen = new TaskCompletionSource<string>();
        // TrySetResult lets repeated messages arrive without throwing.
        s.IzlenenOrtak.SohbetGeldi += m => izlenenGelen.TrySetResult(m);
        s.IzleyenOrtak.SohbetGeldi += m => izleyenGelen.TrySetResult(m);

        s.IzleyenOrtak.SohbetGonder("Merhaba, görüyor musunuz?");
        Assert.Equal("Merhaba, görüyor musunuz?", await TestUcu.Bekle(izlenenGelen.Task));
        s.IzlenenOrtak.SohbetGonder("Evet, görüyorum.");
        Assert.Equal("Evet, görüyorum.", await TestUcu.Bekle(izleyenGelen.Task));
    }

    [Fact]
    public async Task IzleyeninGonderdigiDosyaAyniBaytlarlaIndirilenlereDuser()
    {
        using var s = await PencereliOturum.KurAsync(araci.Sunucu, OturumIzinleri.Hepsi);
        var (klasor, kaynak, veri) = OrnekDosya();
        var gelen = new TaskCompletionSource<string>();
        s.IzlenenOrtak.DosyaGeldi += (_, yol) => gelen.TrySetResult(yol);

        await s.IzleyenOrtak.DosyalariGonderAsync([kaynak]);
        var yol = await TestUcu.Bekle(gelen.Task);
        try
        {
            // The file lands in DiskDeposu.Klasor under the source's file name.
            Assert.Equal(Path.Combine(DiskDeposu.Klasor, Path.GetFileName(kaynak)), yol);
            Assert.Equal(veri, File.ReadAllBytes(yol));
        }
        finally { File.Delete(yol); Directory.Delete(klasor, true); }
    }

    [Fact]
    public async Task UzakKlasorListelenirVeIstenenDosyaGelir()
    {
        using var s = await PencereliOturum.KurAsync(araci.Sunucu, OturumIzinleri.Hepsi);
        var (klasor, kaynak, veri) = OrnekDosya();
        var liste = new TaskCompletionSource<DizinIcerigi>();
        var gelen = new TaskCompletionSource<string>();
        s.IzleyenOrtak.DizinGeldi += d => liste.TrySetResult(d);
        s.IzleyenOrtak.DosyaGeldi += (_, yol) => gelen.TrySetResult(yol);

        s.IzleyenOrtak.DizinIste(klasor);
        var dizin = await TestUcu.Bekle(liste.Task);
        Assert.Null(dizin.Hata);
        var oge = Assert.Single(dizin.Ogeler);
        // The listing shows the single file: its name, not a folder, and 200000 bytes.
        Assert.Equal((Path.GetFileName(kaynak), false, veri.LongLength), (oge.Ad, oge.Klasor, oge.Boyut));

        s.IzleyenOrtak.DosyaIste(kaynak);
        var yol = await TestUcu.Bekle(gelen.Task);
        try { Assert.Equal(veri, File.ReadAllBytes(yol)); }
        finally { File.Delete(yol); Directory.Delete(klasor, true); }
    }

    [Fact]
    public async Task DosyaErisimIzniYoksaIstekReddedilir()
    {
        // Every permission except DosyaErisim.
        using var s = await PencereliOturum.KurAsync(araci.Sunucu, OturumIzinleri.Hepsi & ~OturumIzinleri.DosyaErisim);
        var (klasor, kaynak, _) = OrnekDosya();
        var uyari = new TaskCompletionSource<string>();
        s.IzleyenOrtak.Bildirim += (m, hata) => { if (hata) uyari.TrySetResult(m); };

        try
        {
            s.IzleyenOrtak.DosyaIste(kaynak);
            Assert.Equal(Path.GetFileName(kaynak) + " alınamadı: Karşı taraf dosyalarına erişime izin vermedi.", await TestUcu.Bekle(uyari.Task));
        }
        finally { Directory.Delete(klasor, true); }
    }

    /// <summary>Aynı X ekranını paylaşan iki taraf tek panoyu görür: iletiler bu yüzden elle aktarılır. İzleyende
    /// kopyalanan metnin 48 iletisi yakalanır, pano boşaltılır, ileti izlenene verilir; metni panoya o koymalıdır.</summary>
    [Fact]
    public async Task PanoMetniKarsiTarafinPanosunaGecer()
    {
        var sure = TestUcu.Zaman();
        // Two separate pairs with the test in between: izleyen↔araIzlenen and araIzleyen↔izlenen.
        // The test relays by hand.
        var (izleyenKanal, araIzlenen) = await BellekKanali.GuvenliCiftAsync(sure);
        var (araIzleyen, izlenenKanal) = await BellekKanali.GuvenliCiftAsync(sure);
        var izleyenOturum = TestUcu.BellekOturumu(izleyenKanal, izleyenMi: true);
        var izlenenOturum = TestUcu.BellekOturumu(izlenenKanal, izleyenMi: false);
        UzakEkranPenceresi? pencere = null;
        IzlenenOturumu? izlenen = null;
        // The window and IzlenenOturumu must be built on the UI thread.
        PencereliOturum.Arayuzde(() =>
        {
            pencere = new UzakEkranPenceresi(izleyenOturum);
            pencere.Show();
            izlenen = new IzlenenOturumu(izlenenOturum);
        });
        // Reading starts only once both UI objects exist.
        izleyenOturum.OkumayaBasla();
        izlenenOturum.OkumayaBasla();
        try
        {
            var metin = "Pano denemesi " + Guid.NewGuid();
            // Metin, kullanıcının yaptığı gibi başka bir programda (xsel) kopyalanır.
            using (var xsel = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xsel", "--clipboard --input")
                       { RedirectStandardInput = true, UseShellExecute = false })!)
            {
                xsel.StandardInput.Write(metin);
                // Closing stdin ends xsel's input, so WaitForExit can return.
                xsel.StandardInput.Close();
                xsel.WaitForExit();
            }
            // İzleyenden çıkan iletilerde (ping, izinler…) bu metnin pano iletisi beklenir.
            byte[] pano;
            // Earlier clipboard messages with other text are skipped. The shared limit stops the
            // loop if the text never comes.
            do pano = await IletiAsync(araIzlenen, OturumTurleri.Pano, sure);
            while (Encoding.UTF8.GetString(pano) != metin);

            // The clipboard is cleared so that the text can reappear only through the izlenen
            // side.
            PencereliOturum.Arayuzde(Clipboard.Clear);
            Assert.Equal("", PanoMetni());
            await araIzleyen.GonderAsync(OturumTurleri.Pano, pano, sure);
            // Polls for up to 200 × 100 ms = 20 s.
            for (var i = 0; i < 200 && PanoMetni() != metin; i++) await Task.Delay(100);
            Assert.Equal(metin, PanoMetni());
        }
        finally
        {
            PencereliOturum.Arayuzde(() => pencere!.Close());
            // karsiyaBildir is false because the relay here is manual and nothing forwards
            // further.
            izlenenOturum.Bitir("Test bitti.", karsiyaBildir: false);
            izlenen!.Dispose();
        }
    }

    [Fact]
    public async Task PanodakiDosyalardanBiriKilitliyseGelenlerYinePanoyaKonur()
    {
        using var s = await PencereliOturum.KurAsync(araci.Sunucu, OturumIzinleri.Hepsi);
        var (klasor, kaynak, _) = OrnekDosya();
        var kilitli = Path.Combine(klasor, "kilitli.txt");
        File.WriteAllText(kilitli, "başka bir programda açık");
        var sonuc = new TaskCompletionSource<string>();
        PencereliOturum.Alan<PanoEsitleyici>(s.Izlenen, "_pano").Bildirim += (m, _) => { if (m.StartsWith("Karşıdan")) sonuc.TrySetResult(m); };
        PanoEsitleyici? izleyenPano = null;
        // The viewer's _pano may still be null right after setup, so poll for up to 100 × 50 ms =
        // 5 s.
        for (var i = 0; i < 100 && (izleyenPano = PencereliOturum.Alan<PanoEsitleyici?>(s.Pencere, "_pano")) is null; i++) await Task.Delay(50);
        try
        {
            // Panoya kopyalanan iki dosya gider (pano değişikliğinde olduğu gibi); biri başka bir programda kilitli.
            using (new FileStream(kilitli, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                await (Task)typeof(PanoEsitleyici).GetMethod("DosyalariGonderAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
                    .Invoke(izleyenPano, [new[] { kaynak, kilitli }])!;
            // The izlenen side must still report the files that did arrive.
            Assert.StartsWith("Karşıdan kopyalanan", await TestUcu.Bekle(sonuc.Task));
        }
        finally { Directory.Delete(klasor, true); }
    }

    private static async Task<byte[]> IletiAsync(GuvenliKanal kanal, byte tur, CancellationToken sure)
    {
        while (true)
        {
            var ileti = await kanal.AlAsync(sure) ?? throw new InvalidOperationException("Kanal kapandı.");
            if (ileti.Tur == tur) return ileti.Icerik;
        }
    }

    /// <summary>
    /// The clipboard is read on the UI thread, like every other UI access here.
    /// </summary>
    private static string PanoMetni() => PencereliOturum.Arayuzde(() => Clipboard.GetText() ?? "");

    /// <summary>Geçici bir klasörde adı eşsiz, içeriği rastgele bir dosya.</summary>
    private static (string Klasor, string Yol, byte[] Veri) OrnekDosya()
    {
        var klasor = Path.Combine(Path.GetTempPath(), "obnovan-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(klasor);
        var veri = new byte[200_000];
        new Random().NextBytes(veri);
        var yol = Path.Combine(klasor, "ornek-" + Guid.NewGuid().ToString("N") + ".bin");
        File.WriteAllBytes(yol, veri);
        return (klasor, yol, veri);
    }
}

/// <summary>
/// Aracı üzerinden kurulan bir oturum, iki tarafı AnaPencere'nin OturumBasladi'sindeki gibi: izlenende
/// IzlenenOturumu, izleyende UzakEkranPenceresi. Mono'nun WindowsFormsSynchronizationContext'i her şeyi test
/// düzeneğinin pompalayan arayüz iş parçacığına gönderdiği için pencereler de orada kurulur: programdaki gibi
/// bütün arayüz tek iş parçacığındadır.
/// </summary>
internal sealed class PencereliOturum : IDisposable
{
    /// <summary>
    /// One context for all instances, so all windows share a single UI thread.
    /// </summary>
    private static readonly WindowsFormsSynchronizationContext Arayuz = new();
    private TestUcu _w = null!, _v = null!;

    public IzlenenOturumu Izlenen { get; private set; } = null!;
    public UzakEkranPenceresi Pencere { get; private set; } = null!;
    public OturumOrtakIsleri IzlenenOrtak => Alan<OturumOrtakIsleri>(Izlenen, "_ortak");
    public OturumOrtakIsleri IzleyenOrtak => Alan<OturumOrtakIsleri>(Pencere, "_ortak");

    public static async Task<PencereliOturum> KurAsync(Uri sunucu, OturumIzinleri izinler)
    {
        // The izlenen side answers the approval prompt with the given permissions.
        var s = new PencereliOturum { _w = await TestUcu.KurAsync(sunucu, () => izinler) };
        s._v = await TestUcu.KurAsync(sunucu);
        var izlenenHazir = new TaskCompletionSource<bool>();
        // Handlers are attached before BaglanAsync so OturumBasladi cannot be missed.
        s._w.Oturumlar.OturumBasladi += o => Arayuzde(() =>
        {
            s.Izlenen = new IzlenenOturumu(o);
            // IzlenenOturumu is disposed whenever the session ends, from either side.
            o.Bitti += _ => s.Izlenen.Dispose();
            izlenenHazir.TrySetResult(true);
        });
        s._v.Oturumlar.OturumBasladi += o => Arayuzde(() =>
        {
            s.Pencere = new UzakEkranPenceresi(o);
            s.Pencere.Show();
        });
        Assert.Null(await s._v.Oturumlar.BaglanAsync(s._w.Kimlik.Id, s._w.Parola, new Progress<string>(), TestUcu.Zaman()));
        // Only the izlenen side is awaited. Pencere may still be null when this returns.
        await TestUcu.Bekle(izlenenHazir.Task);
        return s;
    }

    /// <summary>İşi arayüz iş parçacığında çalıştırır ve bitmesini bekler.</summary>
    public static void Arayuzde(Action islem) => Arayuz.Send(_ => islem(), null);

    /// <summary>Nesneyi arayüz iş parçacığında kurar: programdaki gibi pencereleri ve bağlamı orada olur.</summary>
    public static T Arayuzde<T>(Func<T> kur)
    {
        T sonuc = default!;
        // Send is synchronous, so sonuc is set before this returns.
        Arayuzde(() => { sonuc = kur(); });
        return sonuc;
    }

    public static T Alan<T>(object nesne, string ad) =>
        (T)nesne.GetType().GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(nesne)!;

    public void Dispose()
    {
        // Pencere is null if setup stopped before the viewer window was created.
        if (Pencere is not null) Arayuzde(Pencere.Close);
        _w.Dispose();
        _v.Dispose();
    }
}
