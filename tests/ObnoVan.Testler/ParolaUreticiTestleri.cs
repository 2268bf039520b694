using ObnoVan.Ortak.Guvenlik;
using Xunit;

namespace ObnoVan.Testler;

public class ParolaUreticiTestleri
{
    [Fact]
    public void UretilenParolaAltiRakamVeDegisken()
    {
        var parolalar = Enumerable.Range(0, 20).Select(_ => ParolaUretici.Uret()).ToList();

        Assert.All(parolalar, p => Assert.True(ParolaUretici.GecerliMi(p), p));
        // Twenty random six-digit codes all being equal is practically impossible, so this only
        // fails if the output is constant.
        Assert.True(parolalar.Distinct().Count() > 1);
        // Geçerli parola tam 6 ASCII rakamıdır.
        Assert.All(new[] { "12345", "1234567", "12a456", "١٢٣٤٥٦", null }, p => Assert.False(ParolaUretici.GecerliMi(p!)));
    }

    [Fact]
    public void BicimleVeNormallestirBirbirineDoner()
    {
        // Only a six-character code is split into 3+3; other lengths come back unchanged.
        Assert.Equal("123 456", ParolaUretici.Bicimle("123456"));
        Assert.Equal("12345", ParolaUretici.Bicimle("12345"));
        Assert.Equal("123456", ParolaUretici.Normallestir(" 123-45 6\t"));
        Assert.Equal("ABC", ParolaUretici.Normallestir("a-b c"));
    }
}
