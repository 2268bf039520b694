using ObnoVan.Ortak.Girdi;
using Xunit;
using static ObnoVan.Ortak.Girdi.KlavyeCevirici;

namespace ObnoVan.Testler;

public class KlavyeCeviriciTestleri
{
    private const byte VkQ = 0x51;
    private readonly KlavyeCevirici _c = new();

    private static KlavyeEylemi Bas(byte vk) => KlavyeEylemi.Tus(vk, true);
    private static KlavyeEylemi Birak(byte vk) => KlavyeEylemi.Tus(vk, false);

    [Fact]
    public void YalinTusKarakterOlarakGiderBirakmasiBosKalir()
    {
        // A plain key sends nothing on press. It waits for WM_CHAR to learn the character.
        Assert.Empty(_c.Basildi(VkQ, 'q', false, false, false, false));
        // The character from WM_CHAR ('ş') is sent as text, not the Q key code.
        Assert.Equal([KlavyeEylemi.Yaz('ş')], _c.KarakterGeldi('ş'));
        // The key's press was never sent, so its release sends nothing either.
        Assert.Empty(_c.Birakildi(VkQ));
        // Beklenmeyen ikinci WM_CHAR atlanır.
        Assert.Empty(_c.KarakterGeldi('x'));
    }

    [Fact]
    public void KisayolBekleyenDegistiriciyleTusKoduOlarakGider()
    {
        // Ctrl alone is held back until it is known what it combines with.
        Assert.Empty(_c.Basildi(VkCtrl, '\0', true, false, false, false));
        // The held modifier goes out together with the key, in press order.
        Assert.Equal([Bas(VkCtrl), Bas(VkQ)], _c.Basildi(VkQ, 'q', true, false, false, false));
        Assert.Equal([Birak(VkQ)], _c.Birakildi(VkQ));
        Assert.Equal([Birak(VkCtrl)], _c.Birakildi(VkCtrl));
    }

    [Fact]
    public void YalnizBasilipBirakilanDegistiriciTekDokunusOlur()
    {
        // The Windows key pressed alone is sent as a press-and-release only when it is released.
        Assert.Empty(_c.Basildi(VkLWin, '\0', false, false, false, true));
        Assert.Equal([Bas(VkLWin), Birak(VkLWin)], _c.Birakildi(VkLWin));
    }

    [Theory]
    [InlineData('@', false)]
    [InlineData('Q', true)]
    public void CtrlAltTusuGelenKaraktereGoreKarakterYaDaKisayolOlur(char gelen, bool kisayol)
    {
        _c.Basildi(VkCtrl, '\0', true, false, false, false);
        _c.Basildi(VkAlt, '\0', true, true, false, false);
        // Ctrl+Alt can also produce a character, so the decision waits for WM_CHAR.
        Assert.Empty(_c.Basildi(VkQ, 'q', true, true, false, false));

        var sonuc = _c.KarakterGeldi(gelen);

        if (kisayol)
        {
            Assert.Equal([Bas(VkCtrl), Bas(VkAlt), Bas(VkQ)], sonuc);
            Assert.Equal([Birak(VkQ)], _c.Birakildi(VkQ));
        }
        else
        {
            Assert.Equal([KlavyeEylemi.Yaz('@')], sonuc);
            // Q and Alt were never sent as pressed, so their releases produce nothing.
            Assert.Empty(_c.Birakildi(VkQ));
            Assert.Empty(_c.Birakildi(VkAlt));
        }
    }

    [Fact]
    public void KarakterGelmedenBirakilanCtrlAltTusuTamKisayolOlur()
    {
        _c.Basildi(VkCtrl, '\0', true, false, false, false);
        _c.Basildi(VkAlt, '\0', true, true, false, false);
        _c.Basildi(VkQ, 'q', true, true, false, false);

        Assert.Equal([Bas(VkCtrl), Bas(VkAlt), Bas(VkQ), Birak(VkQ)], _c.Birakildi(VkQ));
        // Bağlantı koparken basılı gönderilenler bırakılır.
        Assert.Equal([Birak(VkCtrl), Birak(VkAlt)], _c.HepsiniBirak().OrderBy(e => e.Vk));
    }

    [Fact]
    public void AltGrIleYazilanKarakterOlarakGider()
    {
        Assert.Empty(_c.Basildi(VkQ, 'q', true, true, true, false));
        Assert.Equal([KlavyeEylemi.Yaz('@')], _c.KarakterGeldi('@'));
        Assert.Empty(_c.Birakildi(VkQ));
    }
}
