using ObnoVan.Ortak.Guvenlik;
using Xunit;

namespace ObnoVan.Testler;

public class YanlisParolaSiniriTestleri
{
    private readonly ElleSaat _saat = new();
    private readonly YanlisParolaSiniri _sinir;

    public YanlisParolaSiniriTestleri() => _sinir = new YanlisParolaSiniri(_saat);

    /// <summary>
    /// Time moves only when a test changes Simdi.
    /// </summary>
    private sealed class ElleSaat : TimeProvider
    {
        public DateTimeOffset Simdi = new(2024, 1, 1, 12, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Simdi;
    }

    [Fact]
    public void UcYanlisYalnizOIzleyeniPencereBoyuncaEngeller()
    {
        // These wrong entries stay below the total limit, so only A is blocked.
        for (var i = 0; i < YanlisParolaSiniri.IdBasinaYanlis; i++)
            Assert.False(_sinir.YanlisKaydet("A"));

        Assert.False(_sinir.KabulEdilirMi("A", out var sebep));
        Assert.Contains("Bu ID'den", sebep);
        Assert.True(_sinir.KabulEdilirMi("B", out _));
        // Tam 10 dakikalık kayıt hâlâ sayılır; bir an sonra düşer.
        _saat.Simdi += YanlisParolaSiniri.Pencere;
        Assert.False(_sinir.KabulEdilirMi("A", out _));
        _saat.Simdi += TimeSpan.FromTicks(1);
        Assert.True(_sinir.KabulEdilirMi("A", out _));
    }

    [Fact]
    public void BesinciYanlisHerkesiKilitlerVeKilitUzar()
    {
        string? sebep;
        foreach (var id in new[] { "A", "B", "C", "D" })
            Assert.False(_sinir.YanlisKaydet(id));
        // The fifth wrong entry across different IDs reaches the total limit and locks every ID,
        // including unseen ones such as Z.
        Assert.True(_sinir.YanlisKaydet("E"));

        Assert.False(_sinir.KabulEdilirMi("Z", out sebep));
        Assert.Contains("1 dakika", sebep);
        _saat.Simdi += YanlisParolaSiniri.Kilit;
        Assert.True(_sinir.KabulEdilirMi("Z", out _));

        // İkinci kilit iki katı sürer; kalan süre yukarı yuvarlanır.
        for (var i = 0; i < YanlisParolaSiniri.ToplamYanlis; i++) _sinir.YanlisKaydet("A" + i);
        // The second lock lasts 2 minutes. After 50 s, 70 s remain, which is shown rounded up as
        // "2 dakika".
        _saat.Simdi += TimeSpan.FromSeconds(50);
        Assert.False(_sinir.KabulEdilirMi("Z", out sebep));
        Assert.Contains("2 dakika", sebep);

        // Sifirla kilidi kaldırır ve süreyi başa döndürür.
        _sinir.Sifirla();
        Assert.True(_sinir.KabulEdilirMi("Z", out _));
        for (var i = 0; i < YanlisParolaSiniri.ToplamYanlis; i++) _sinir.YanlisKaydet("A" + i);
        // After the reset the lock is 1 minute again, so 61 s is past it.
        _saat.Simdi += TimeSpan.FromSeconds(61);
        Assert.True(_sinir.KabulEdilirMi("Z", out _));
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(3, 4)]
    [InlineData(6, 30)]
    [InlineData(1000, 30)]
    public void KilitSuresiIkiKatinaCikarOtuzDakikadaDurur(int yenileme, int dakika) =>
        Assert.Equal(TimeSpan.FromMinutes(dakika), YanlisParolaSiniri.KilitSuresi(yenileme));
}
