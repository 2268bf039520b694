using ObnoVan.Ortak.Dosya;
using ObnoVan.Ortak.Kimlik;
using ObnoVan.Ortak.Protokol;
using Xunit;

namespace ObnoVan.Testler;

/// <summary>Yeni ileti biçimleri: her biri için bir gidiş-dönüş ve bozuk girdinin reddi.</summary>
public class BicimTestleri
{
    [Fact]
    public void DosyaIletisiNumarasiOkunurKisaIcerikReddedilir()
    {
        Assert.True(DosyaIletisi.No(DosyaIletisi.Baslik(0xA1B2C3D4, 5, "a.txt"), out var no));
        Assert.Equal(0xA1B2C3D4u, no);
        Assert.False(DosyaIletisi.No(new byte[3], out _));
    }

    /// <summary>
    /// Only the last path segment survives, with ':' and tab removed; a name that ends up empty or
    /// "..", as in "klasor/..", becomes "dosya".
    /// </summary>
    [Theory]
    [InlineData("../../etc/passwd", "passwd")]
    [InlineData(@"C:\Windows\win.ini", "win.ini")]
    [InlineData("a:b\tc.txt", "abc.txt")]
    [InlineData("klasor/..", "dosya")]
    [InlineData("", "dosya")]
    public void GuvenliAdYalnizDosyaAdiniBirakir(string gelen, string beklenen) =>
        Assert.Equal(beklenen, DosyaIletisi.GuvenliAd(gelen));

    /// <summary>
    /// "." and ".." segments are dropped, not resolved: "b\..\c.txt" keeps b and gives "b/c.txt".
    /// Backslashes become '/', and the drive colon and leading '/' are removed.
    /// </summary>
    [Theory]
    [InlineData(@"..\..\a\.\b\..\c.txt", "a/b/c.txt")]
    [InlineData("/etc/passwd", "etc/passwd")]
    [InlineData(@"C:\x\y.txt", "C/x/y.txt")]
    [InlineData("../..", "dosya")]
    public void GuvenliGoreliYolHedefKlasordenCikamaz(string gelen, string beklenen) =>
        Assert.Equal(beklenen, DosyaIletisi.GuvenliGoreliYol(gelen));

    [Fact]
    public void DizinIcerigiAynenOkunur()
    {
        var zaman = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        var d = new DizinIcerigi(9, @"C:\Kullanıcılar", @"C:\", [
            new DizinOgesi("Belgeler", true, 0, zaman, @"C:\Kullanıcılar\Belgeler"),
            new DizinOgesi("not.txt", false, 1234, null)]);

        var o = DizinIcerigi.Oku(d.Yaz())!;

        Assert.Equal((d.No, d.Yol, d.Ust, d.Hata), (o.No, o.Yol, o.Ust, o.Hata));
        Assert.Equal(d.Ogeler, o.Ogeler);
        Assert.True(DizinIcerigi.IstekOku(DizinIcerigi.Istek(4, "D:/ş"), out var no, out var yol));
        Assert.Equal((4u, "D:/ş"), (no, yol));
    }

    [Fact]
    public void BozukDizinIcerigiReddedilir()
    {
        var b = new DizinIcerigi(1, "/", null, [new DizinOgesi("a", false, 1, null)], "hata").Yaz();
        // Öğe sayısı Yol, Ust ve Hata'dan sonra gelir: 4 + 2 + 1 + 6 = 13. bayt.
        var cokOge = (byte[])b.Clone();
        cokOge[13] = 0x7F;

        // Oku accepts only the exact length: one byte short, one byte extra and an inflated item
        // count all give null.
        Assert.Null(DizinIcerigi.Oku(b.AsSpan(0, b.Length - 1).ToArray()));
        Assert.Null(DizinIcerigi.Oku([.. b, 0]));
        Assert.Null(DizinIcerigi.Oku(cokOge));
        Assert.False(DizinIcerigi.IstekOku(new byte[2], out _, out _));
    }

    [Fact]
    public void PanoGrubuKokAdlariGuvenliOlarakOkunur()
    {
        Assert.True(PanoGrubuIletisi.Oku(PanoGrubuIletisi.Yaz(3, 5, ["a.txt", "Klasör/", "../../x/"]),
            out var grup, out var adet, out var kokler));

        Assert.Equal((3u, 5), (grup, adet));
        // Root names go through the same path cleaning: "../../x/" comes back as "x/".
        Assert.Equal(["a.txt", "Klasör/", "x/"], kokler);
        Assert.False(PanoGrubuIletisi.Oku(new byte[7], out _, out _, out _));
        // A negative count is rejected.
        Assert.False(PanoGrubuIletisi.Oku(PanoGrubuIletisi.Yaz(1, -1, []), out _, out _, out _));
    }

    [Fact]
    public void DestekKimligiUretilirBicimlenirVeDenetlenir()
    {
        Assert.Equal("1000000000", DestekKimligi.IdUret(new byte[32]));
        Assert.Equal("4709551615", DestekKimligi.IdUret(Enumerable.Repeat((byte)0xFF, 32).ToArray()));
        Assert.Equal("123 456 789", DestekKimligi.Bicimle("123-456 789"));
        Assert.Equal("123456789", DestekKimligi.Temizle(DestekKimligi.Bicimle("123456789")));
        // Geçerli kimlik 9 ya da 10 ASCII rakamdır.
        Assert.All(new[] { "123456789", "1234567890" }, id => Assert.True(DestekKimligi.GecerliMi(id)));
        Assert.All(new[] { "12345678", "12345678901", "12345678a", null }, id => Assert.False(DestekKimligi.GecerliMi(id)));
    }

    [Fact]
    public void KontrolMesajiBosAlanlarYazilmadanOkunurBozukReddedilir()
    {
        var json = new KontrolMesaji { Tur = "kaydol", Id = "123456789", MarkaGecerli = false }.Yaz();

        // Null fields are left out and names are camelCase; MarkaGecerli false is still written.
        Assert.Equal("{\"tur\":\"kaydol\",\"id\":\"123456789\",\"markaGecerli\":false}", json);
        var m = KontrolMesaji.Oku(json)!;
        Assert.Equal(("kaydol", "123456789", false, null), (m.Tur, m.Id, m.MarkaGecerli, m.Hedef));
        // Bozuk JSON, dizi, null ve türü olmayan ileti okunmaz.
        Assert.All(new[] { "{bozuk", "[1,2]", "null", "{}" }, j => Assert.Null(KontrolMesaji.Oku(j)));
    }

    [Fact]
    public void FareIletisiAynenOkunurBozukReddedilir()
    {
        var f = new FareIletisi(FareOlayi.Tekerlek, FareDugmesi.Orta, 1919, 1079, -120);

        Assert.Equal(f, FareIletisi.Oku(f.Yaz()));
        // Seven bytes are too short.
        Assert.Null(FareIletisi.Oku(f.Yaz().AsSpan(0, 7)));
        // An 8-byte message with an out-of-range value in its first or second byte is rejected.
        Assert.Null(FareIletisi.Oku([5, 0, 0, 0, 0, 0, 0, 0]));
        Assert.Null(FareIletisi.Oku([0, 4, 0, 0, 0, 0, 0, 0]));
    }

    [Fact]
    public void TusIletisiAynenOkunurBozukReddedilir()
    {
        Assert.Equal(new TusIletisi(0x41, true), TusIletisi.Oku(new TusIletisi(0x41, true).Yaz()));
        // Both a third byte and a second byte of 2 are rejected.
        Assert.Null(TusIletisi.Oku([0x41, 1, 0]));
        Assert.Null(TusIletisi.Oku([0x41, 2]));
    }
}
