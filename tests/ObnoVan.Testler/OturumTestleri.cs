using ObnoVan.Ortak.Ekran;
using ObnoVan.Ortak.Guvenlik;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Uygulama;
using ObnoVan.Uygulama.Ag;
using Xunit;

namespace ObnoVan.Testler;

/// <summary>İki uç arasında aracı yerine geçen sunucu üzerinden bağlantı, onay ve ekran.</summary>
[Collection("Araci")]
public sealed class OturumTestleri(AraciFixture araci)
{
    [Fact]
    public async Task OnaylananOturumIkiTaraftaBaslarVeEkranGelir()
    {
        using var w = await TestUcu.KurAsync(araci.Sunucu);
        using var v = await TestUcu.KurAsync(araci.Sunucu);
        var izlenenOturum = w.SonrakiOturum();
        var izleyenOturum = v.SonrakiOturum();
        IzlenenOturumu? izlenen = null;
        // AnaPencere'deki gibi arayüz iş parçacığında kurulur; pano penceresi ve kapanışı da orada olur.
        w.Oturumlar.OturumBasladi += o => izlenen = PencereliOturum.Arayuzde(() => new IzlenenOturumu(o));
        var ekran = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        v.Oturumlar.OturumBasladi += o => o.IletiGeldi += (tur, icerik) => { if (tur == OturumTurleri.Ekran) ekran.TrySetResult(icerik); };

        Assert.Null(await v.Oturumlar.BaglanAsync(w.Kimlik.Id, "123 456", new Progress<string>(), TestUcu.Zaman()));
        var (wo, vo) = (await TestUcu.Bekle(izlenenOturum), await TestUcu.Bekle(izleyenOturum));
        Assert.True(vo.IzleyenMi);
        Assert.Equal(v.Kimlik.Id, wo.KarsiId);
        Assert.Equal(OturumIzinleri.Varsayilan, wo.Izinler);
        Assert.Equal(wo.GuvenlikKodu, vo.GuvenlikKodu);

        var paket = await TestUcu.Bekle(ekran.Task);
        Assert.True(EkranPaketi.Oku(paket, out var genislik, out _, out var anahtar, out var karolar));
        Assert.True(anahtar);
        Assert.Equal(System.Windows.Forms.SystemInformation.VirtualScreen.Width, genislik);
        Assert.NotEmpty(karolar);
        izlenen!.Dispose();
    }

    [Fact]
    public async Task ReddedilenOnayOturumAcmaz()
    {
        using var w = await TestUcu.KurAsync(araci.Sunucu, () => null);
        using var v = await TestUcu.KurAsync(araci.Sunucu);

        // İzlenen, 10 haneli yerel kimliğiyle de çağrılabilir; red ancak el sıkışma tuttuktan sonra gelir.
        Assert.Equal("Karşı taraf bağlantıyı reddetti.",
            await v.Oturumlar.BaglanAsync(w.Kimlik.YerelId, w.Parola, new Progress<string>(), TestUcu.Zaman()));
        Assert.Null(w.Oturumlar.Aktif);
        Assert.Null(v.Oturumlar.Aktif);
    }

    [Fact]
    public async Task YanlisParolaSinirdaSayilir()
    {
        using var w = await TestUcu.KurAsync(araci.Sunucu);
        using var v = await TestUcu.KurAsync(araci.Sunucu);

        // Aynı izleyenden üçüncü yanlış parola o izleyeni geri çevirtir.
        for (var i = 0; i < YanlisParolaSiniri.IdBasinaYanlis; i++)
        {
            // Bir kullanıcının yeniden denemesi gibi, izlenen önceki denemeyi bitirmiş olur: meşgulken
            // gelen istek sessizce düşer.
            for (var j = 0; j < 100 && w.Oturumlar.Mesgul; j++) await Task.Delay(50);
            Assert.StartsWith("Parola yanlış", await v.Oturumlar.BaglanAsync(w.Kimlik.Id, "654321", new Progress<string>(), TestUcu.Zaman()));
        }
        for (var i = 0; i < 100 && w.Oturumlar.Mesgul; i++) await Task.Delay(50);
        Assert.False(w.Sinir.KabulEdilirMi(v.Kimlik.Id, out _));
    }
}
