using ObnoVan.Ortak.Dosya;
using Xunit;

namespace ObnoVan.Testler;

public class DosyaAktarimTestleri : IDisposable
{
    /// <summary>
    /// Each xUnit test runs on a fresh instance, so every test gets its own GUID-named root and no
    /// test sees another's files.
    /// </summary>
    private readonly string _kok = Path.Combine(Path.GetTempPath(), "obnovan-test-" + Guid.NewGuid().ToString("N"));
    private readonly DosyaAlici _alici;
    private readonly List<(byte Tur, byte[] Icerik)> _yanitlar = [];
    private readonly List<string> _basarisiz = [];
    private string? _tamamlanan;

    public DosyaAktarimTestleri()
    {
        // The store creates only "gecici" up front. "gelen" appears only when a transfer
        // completes, which the rejection test relies on.
        _alici = new DosyaAlici(new KlasorDeposu(_kok));
        _alici.Tamamlandi += (_, yol) => _tamamlanan = yol;
        _alici.Basarisiz += (_, sebep) => _basarisiz.Add(sebep);
    }

    public void Dispose()
    {
        // The test for the fifth concurrent file disposes the receiver first, so a second Dispose
        // here must not throw.
        _alici.Dispose();
        // Recursive delete. The root always exists, because the KlasorDeposu constructor created
        // "gecici" under it.
        Directory.Delete(_kok, true);
    }

    private string[] GeciciDosyalar => Directory.GetFiles(Path.Combine(_kok, "gecici"));

    /// <summary>Her ileti (istenirse bozulup) alıcıya gider; alıcının yanıtları toplanır.</summary>
    private Task GonderAsync(Func<byte, byte[], byte[]>? boz = null, CancellationToken iptal = default) =>
        DosyaGonderici.GonderAsync(7, "../rapor.bin", new MemoryStream(Veri), Veri.Length, (tur, icerik) =>
        {
            // A non-null result from Isle is the receiver's reply to the sender and is collected.
            // The tamper hook edits the message array in place before the receiver sees it.
            if (_alici.Isle(tur, boz?.Invoke(tur, icerik) ?? icerik) is { } yanit) _yanitlar.Add(yanit);
            return Task.CompletedTask;
        }, null, iptal);

    /// <summary>600 KB: 256 KiB'lik üç parça eder.</summary>
    private static readonly byte[] Veri = Enumerable.Range(0, 600_000).Select(i => (byte)(i * 31 + i / 256)).ToArray();

    [Fact]
    public async Task DosyaParcaParcaButunVarir()
    {
        await GonderAsync();

        Assert.Empty(_yanitlar);
        Assert.Empty(_basarisiz);
        // The name is sent as "../rapor.bin", yet it must land directly in "gelen" as "rapor.bin".
        Assert.Equal(Path.Combine(_kok, "gelen", "rapor.bin"), _tamamlanan);
        Assert.Equal(Veri, File.ReadAllBytes(_tamamlanan!));
        Assert.Empty(GeciciDosyalar);
    }

    [Theory]
    [InlineData("fazla", "boyuttan büyük")]
    [InlineData("eksik", "eksik geldi")]
    [InlineData("ozet", "özet tutmadı")]
    public async Task BozukAktarimReddedilirVeGeciciDosyaSilinir(string bozma, string sebep)
    {
        await GonderAsync((tur, icerik) =>
        {
            // Başlıktaki boyut (4. bayttan 8 bayt, büyük sonlu) ya da ilk parçanın bir baytı değiştirilir.
            if (tur == DosyaTurleri.Normal.Baslik && bozma != "ozet") icerik[11] = (byte)(icerik[11] + (bozma == "fazla" ? -1 : 1));
            // The sizes still agree here, so the transfer runs to the end and only the digest
            // comparison can reject it.
            if (tur == DosyaTurleri.Normal.Parca && bozma == "ozet") icerik[10] ^= 0xFF;
            return icerik;
        });

        // Exactly one reply: the receiver cancels once and answers no later message of the same
        // transfer.
        var yanit = Assert.Single(_yanitlar);
        Assert.Equal(DosyaTurleri.Normal.Iptal, yanit.Tur);
        Assert.Contains(sebep, Assert.Single(_basarisiz));
        Assert.Null(_tamamlanan);
        Assert.Empty(GeciciDosyalar);
        // Tamamla was never called, so the "gelen" folder was never created.
        Assert.False(Directory.Exists(Path.Combine(_kok, "gelen")));
    }

    [Fact]
    public void BesinciEszamanliDosyaReddedilir()
    {
        // Each header declares 10 bytes but no chunk follows, so all these transfers stay open.
        for (uint no = 1; no <= DosyaAlici.EnFazlaEszamanli; no++)
            Assert.Null(_alici.Isle(DosyaTurleri.Normal.Baslik, DosyaIletisi.Baslik(no, 10, $"d{no}.txt")));

        var yanit = _alici.Isle(DosyaTurleri.Normal.Baslik, DosyaIletisi.Baslik(5, 10, "d5.txt"));

        Assert.Equal(DosyaTurleri.Normal.Iptal, yanit!.Value.Tur);
        // The rejection names the refused transfer's number.
        Assert.True(DosyaIletisi.No(yanit.Value.Icerik, out var no5) && no5 == 5);
        // The refused fifth transfer must not have opened a temp file.
        Assert.Equal(4, GeciciDosyalar.Length);
        // Yarım kalan aktarımların geçici dosyaları alıcı kapanınca silinir.
        _alici.Dispose();
        Assert.Empty(GeciciDosyalar);
    }

    [Fact]
    public async Task GonderenIptalEdinceGeciciDosyaSilinir()
    {
        using var iptal = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => GonderAsync((tur, icerik) =>
        {
            // Cancelling at the first chunk. The receiver is expected to hear of it from the
            // sender, not to reply itself.
            if (tur == DosyaTurleri.Normal.Parca) iptal.Cancel();
            return icerik;
        }, iptal.Token));

        Assert.Empty(_yanitlar);
        Assert.Contains("Gönderen iptal etti", Assert.Single(_basarisiz));
        Assert.Null(_tamamlanan);
        Assert.Empty(GeciciDosyalar);
    }

    /// <summary>Geçici klasöre yazan, bitince "gelen" klasörüne taşıyan depo.</summary>
    private sealed class KlasorDeposu : IDosyaDeposu
    {
        private readonly string _gecici, _gelen;

        public KlasorDeposu(string kok) =>
            (_gecici, _gelen) = (Directory.CreateDirectory(Path.Combine(kok, "gecici")).FullName, Path.Combine(kok, "gelen"));

        public (Stream Akis, string Gecici) Ac(string guvenliAd)
        {
            // The temp name ignores guvenliAd, so two transfers with the same name never share a
            // file. CreateNew throws if the path exists.
            var yol = Path.Combine(_gecici, Guid.NewGuid().ToString("N"));
            return (new FileStream(yol, FileMode.CreateNew), yol);
        }

        public string Tamamla(string gecici, string guvenliAd)
        {
            var yol = Path.Combine(Directory.CreateDirectory(_gelen).FullName, guvenliAd);
            File.Move(gecici, yol);
            return yol;
        }

        public void Sil(string gecici) => File.Delete(gecici);
    }
}
