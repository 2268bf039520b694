using System.Buffers.Binary;
using ObnoVan.Ortak.Ekran;
using Xunit;

namespace ObnoVan.Testler;

public class EkranPaketiTestleri
{
    /// <summary>
    /// The second tile has empty data, which is accepted; zero size is not, as "bosKaro" shows.
    /// </summary>
    private static byte[] Paket(int genislik = 100, int yukseklik = 50) =>
        EkranPaketi.Yaz(genislik, yukseklik, true, [new Karo(0, 0, 10, 10, [1, 2, 3]), new Karo(90, 40, 10, 10, [])]);

    [Fact]
    public void YazilanPaketAynenOkunur()
    {
        Assert.True(EkranPaketi.Oku(Paket(), out var g, out var y, out var anahtar, out var karolar));

        Assert.Equal((100, 50, true), (g, y, anahtar));
        Assert.Equal(2, karolar.Count);
        Assert.Equal((0, 0, 10, 10), (karolar[0].X, karolar[0].Y, karolar[0].Genislik, karolar[0].Yukseklik));
        Assert.Equal(new byte[] { 1, 2, 3 }, karolar[0].Veri);
        Assert.Equal((90, 40, 10, 10), (karolar[1].X, karolar[1].Y, karolar[1].Genislik, karolar[1].Yukseklik));
        Assert.Empty(karolar[1].Veri);
    }

    [Theory]
    [InlineData("kisa")]
    [InlineData("sifirGenislik")]
    [InlineData("cokGenis")]
    [InlineData("karoBasligiEksik")]
    [InlineData("eksiUzunluk")]
    [InlineData("uzunlukTasiyor")]
    [InlineData("karoEkranDisinda")]
    [InlineData("bosKaro")]
    [InlineData("artanBayt")]
    public void BozukPaketAtmadanReddedilir(string durum)
    {
        // İkinci karonun başlığı 7 + 12 + 3 = 22. baytta başlar.
        var b = durum switch
        {
            "kisa" => new byte[6],
            "sifirGenislik" => Paket(genislik: 0),
            "cokGenis" => Paket(genislik: EkranPaketi.EnBuyukKenar + 1),
            "karoBasligiEksik" => Paket().AsSpan(0, 30).ToArray(),
            _ => Paket(),
        };
        // The 32-bit length sits 8 bytes into a tile header. Here the first tile's length is set
        // to -1.
        if (durum == "eksiUzunluk") BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(7 + 8), -1);
        // The second tile claims 1 data byte when the packet ends right after its header.
        if (durum == "uzunlukTasiyor") BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(22 + 8), 1);
        // X = 91 with width 10 reaches 101, past the 100-pixel screen.
        if (durum == "karoEkranDisinda") BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(22), 91);
        // Zeroes the 16-bit field 6 bytes into the second tile header.
        if (durum == "bosKaro") BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(22 + 6), 0);
        // A single trailing byte is enough to reject the packet.
        if (durum == "artanBayt") b = [.. b, 0];

        // Every malformed case must come back as false, never as an exception.
        Assert.False(EkranPaketi.Oku(b, out _, out _, out _, out _));
    }
}
