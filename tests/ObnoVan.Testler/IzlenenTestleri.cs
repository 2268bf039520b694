using ObnoVan.Ortak.Ekran;
using ObnoVan.Ortak.Guvenlik;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Uygulama;
using ObnoVan.Uygulama.Ag;
using Xunit;

namespace ObnoVan.Testler;

/// <summary>İzlenen taraf: gerçek AktifOturum ve IzlenenOturumu, izleyen ucu bellekte bir güvenli kanal.</summary>
[Collection("Araci")]
public class IzlenenTestleri
{
    public IzlenenTestleri() => AraciFixture.User32Yukle();

    [Fact]
    public async Task KaliteTercihiIzlenenTarafaUlasirVeKaroKalitesiniDegistirir()
    {
        var sure = TestUcu.Zaman();
        var (izleyen, izlenenKanal) = await BellekKanali.GuvenliCiftAsync(sure);
        var oturum = TestUcu.BellekOturumu(izlenenKanal, izleyenMi: false);
        // Programdaki gibi arayüz iş parçacığında kurulur; pano penceresi ve kapanışı da orada olur.
        using var izlenen = PencereliOturum.Arayuzde(() => new IzlenenOturumu(oturum));
        oturum.OkumayaBasla();

        await AnahtarKareNicelemesiAsync(izleyen, sure);
        await izleyen.GonderAsync(OturumTurleri.Kalite, [(byte)KaliteTercihi.EnIyiGoruntu], sure);
        var iyi = await AnahtarKareNicelemesiAsync(izleyen, sure);
        await izleyen.GonderAsync(OturumTurleri.Kalite, [(byte)KaliteTercihi.EnHizli], sure);
        var hizli = await AnahtarKareNicelemesiAsync(izleyen, sure);

        // Düşük kalitede JPEG daha kaba nicelenir.
        Assert.True(hizli > iyi, $"En hızlı: {hizli}, en iyi: {iyi}");
        oturum.Bitir("Test bitti.", karsiyaBildir: false);
    }

    /// <summary>Ekran paketlerini onaylayarak bir sonraki anahtar kareyi bekler; ilk karosunun JPEG niceleme
    /// tablosundaki DC değerini döndürür (kalite düştükçe büyür).</summary>
    private static async Task<int> AnahtarKareNicelemesiAsync(GuvenliKanal izleyen, CancellationToken sure)
    {
        while (true)
        {
            var ileti = await izleyen.AlAsync(sure) ?? throw new InvalidOperationException("Kanal kapandı.");
            if (ileti.Tur != OturumTurleri.Ekran) continue;
            await izleyen.GonderAsync(OturumTurleri.KareAlindi, [], sure);
            Assert.True(EkranPaketi.Oku(ileti.Icerik, out _, out _, out var anahtar, out var karolar));
            if (!anahtar) continue;
            var jpeg = karolar[0].Veri;
            for (var i = 0; i + 5 < jpeg.Length; i++)
                if (jpeg[i] == 0xFF && jpeg[i + 1] == 0xDB) return jpeg[i + 5];
            throw new InvalidOperationException("JPEG'de niceleme tablosu yok.");
        }
    }
}
