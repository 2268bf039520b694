using System.Reflection;
using System.Windows.Forms;
using ObnoVan.Ortak.Kimlik;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Uygulama;
using ObnoVan.Uygulama.Ag;
using ObnoVan.Uygulama.Gorunum;
using ObnoVan.Uygulama.Gozetimsiz;
using Xunit;

namespace ObnoVan.Testler;

/// <summary>Yönetici yetkisiyle devam ve gözetimsiz erişim yardımcısı, aracı yerine geçen sunucu üzerinden.</summary>
[Collection("Araci")]
public sealed class DevamTestleri(AraciFixture araci)
{
    // Programdaki gibi ana pencere ve olayları tek arayüz iş parçacığında; orada Pompala ile işlenir.
    // İzleyen uç iş parçacığı havuzundadır.
    [Fact]
    public void DevamBaslangiciAyniIzleyeniSirlaOnaySormadanTasinanIzinlerleBaglar() => PencereliOturum.Arayuzde(() =>
    {
        using var v = Task.Run(() => TestUcu.KurAsync(araci.Sunucu)).GetAwaiter().GetResult();
        var sir = Yukseltme.YeniSir();
        var izinler = OturumIzinleri.Girdi | OturumIzinleri.Tunel;
        // What the elevated copy gets through `--devam <pipe>` (Yukseltme.Oku), handed over without the pipe.
        var bilgi = new DevamBilgisi(araci.Sunucu.ToString(), "devam-" + Guid.NewGuid().ToString("N"), "", "123456", v.Kimlik.Id, sir, (byte)izinler);
        using var pencere = new AnaPencere(bilgi);
        pencere.Show();
        var id = (Yazi)typeof(AnaPencere).GetField("_idYazi", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(pencere)!;
        Pompala(() => DestekKimligi.Temizle(id.Text).Length == 9);
        var gelenIzinler = new TaskCompletionSource<byte[]>();
        v.Oturumlar.OturumBasladi += o => o.IletiGeldi += (tur, icerik) =>
        {
            if (tur == OturumTurleri.Izinler) gelenIzinler.TrySetResult(icerik);
        };

        var baglan = Task.Run(() => v.Oturumlar.BaglanAsync(DestekKimligi.Temizle(id.Text), sir, new Progress<string>(), TestUcu.Zaman(), devam: true));
        Pompala(() => baglan.IsCompleted && gelenIzinler.Task.IsCompleted);
        Assert.Null(baglan.Result);
        Assert.Equal(new[] { (byte)izinler }, gelenIzinler.Task.Result);
        Assert.Empty(Application.OpenForms.OfType<OnayPenceresi>());
        v.Oturumlar.Aktif!.Bitir("Test bitti.");
        Pompala(() => Application.OpenForms.OfType<OturumCubugu>().Count() == 0);
        pencere.Close();
    });

    /// <summary>Yönetici kopyası beklenirken aracı duraklatılır; hazır olamazsa AnaPencere onu yeniden başlatır.</summary>
    [Fact]
    public async Task DuraklatilanAraciTekDonguyleSurerKopuncaCevrimdisiOlur()
    {
        using var v = await TestUcu.KurAsync(araci.Sunucu);
        var durumlar = new System.Collections.Concurrent.ConcurrentQueue<AraciDurumu>();
        v.Araci.DurumDegisti += () => durumlar.Enqueue(v.Araci.Durum);

        // Bağlantı açıkken sürdürmek ikinci bir bağlantı döngüsü başlatmaz.
        v.Araci.Duraklat();
        v.Araci.Baslat();
        await Task.Delay(1000);
        Assert.Empty(durumlar);

        // Duraklatılmışken kopan bağlantı Hazır görünmez; bağlanma isteği hata metniyle döner.
        v.Araci.Duraklat();
        PencereliOturum.Alan<System.Net.WebSockets.ClientWebSocket>(v.Araci, "_soket").Abort();
        for (var i = 0; i < 100 && v.Araci.Durum == AraciDurumu.Hazir; i++) await Task.Delay(50);
        Assert.Equal(AraciDurumu.Cevrimdisi, v.Araci.Durum);
        Assert.StartsWith("Sunucuya bağlı değilsiniz.", await v.Oturumlar.BaglanAsync("123456789", "123456", new Progress<string>(), TestUcu.Zaman()));

        v.Araci.Baslat();
        for (var i = 0; i < 200 && v.Araci.Durum != AraciDurumu.Hazir; i++) await Task.Delay(50);
        Assert.Equal(AraciDurumu.Hazir, v.Araci.Durum);
    }

    private static void Pompala(Func<bool> kosul)
    {
        for (var i = 0; i < 400 && !kosul(); i++)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }
        Assert.True(kosul());
    }

    [Fact]
    public async Task YardimciGozetimsizRoluyleKaydolurVeYalnizGozetimsizBaglantiyiKabulEder()
    {
        const string parola = "uzun-gizli-parola";
        var kimlik = MakineKimligi.Oku("test-" + Guid.NewGuid().ToString("N"));
        var (yardimciAraci, yardimci) = await Task.Run(() => Program.GozetimsizYardimcisi(kimlik, araci.Sunucu));
        try
        {
            for (var i = 0; i < 200 && yardimciAraci.Durum != AraciDurumu.Hazir; i++) await Task.Delay(50);
            yardimci.GozetimsizAyari = () =>
                new GozetimsizKayit((byte)OturumIzinleri.Varsayilan, kimlik.Id, GozetimsizParola.Turet(parola, kimlik.Id));
            var izlenen = new TaskCompletionSource<AktifOturum>(TaskCreationOptions.RunContinuationsAsynchronously);
            yardimci.OturumBasladi += o => izlenen.TrySetResult(o);
            using var v = await TestUcu.KurAsync(araci.Sunucu);

            // The broker gives an ordinary request only to a plain connection, and the helper registered
            // in the gozetimsiz role; an ordinary request that reaches the helper is dropped at once.
            Assert.Contains("çevrimdışı", await v.Oturumlar.BaglanAsync(kimlik.Id, "123456", new Progress<string>(), TestUcu.Zaman()));
            yardimci.IstekGeldi("anahtar", v.Kimlik.Id, null);
            Assert.False(yardimci.Mesgul);

            Assert.Null(await v.Oturumlar.BaglanAsync(kimlik.Id, parola, new Progress<string>(), TestUcu.Zaman()));
            Assert.True((await TestUcu.Bekle(izlenen.Task)).Gozetimsiz);
        }
        finally
        {
            yardimci.Aktif?.Bitir("Test bitti.", karsiyaBildir: false);
            yardimciAraci.Dispose();
        }
    }
}
