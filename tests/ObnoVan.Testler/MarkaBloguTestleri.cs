using System.Security.Cryptography;
using System.Text;
using ObnoVan.Ortak.Marka;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Xunit;

namespace ObnoVan.Testler;

public class MarkaBloguTestleri
{
    // Testin kendi yaptığı anahtar çifti; ürünün anahtarı hiç kullanılmaz.
    private static readonly AsymmetricCipherKeyPair Cift = AnahtarUret();
    private static readonly string AcikAnahtar = Convert.ToBase64String(
        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Cift.Public).GetEncoded());

    [Fact]
    public void BlokYoksaNull()
    {
        var yol = Path.GetTempFileName();
        // 200 bytes with no trailer: reading must give null, not an exception.
        File.WriteAllBytes(yol, Encoding.ASCII.GetBytes(new string('M', 200)));
        using var anahtar = MarkaBlogu.AcikAnahtarYukle(AcikAnahtar);
        Assert.Null(MarkaBlogu.DosyadanOku(yol, anahtar));
        File.Delete(yol);
    }

    [Fact]
    public void ImzaliBlokOkunurImzasiTutmayanNull()
    {
        var json = Encoding.UTF8.GetBytes("{\"id\":\"acme\",\"sirketAdi\":\"Acme\",\"logoPng\":null,\"renk\":\"#1E88E5\"}");
        // Layout: padding, JSON, 64-byte signature, JSON length as a 4-byte BitConverter value,
        // then the 8-byte ASCII marker last. The reader works back from the end.
        var dosya = new byte[100].Concat(json).Concat(Imzala(json))
            .Concat(BitConverter.GetBytes((uint)json.Length)).Concat(Encoding.ASCII.GetBytes("OBNVMRK1")).ToArray();
        var yol = Path.GetTempFileName();
        File.WriteAllBytes(yol, dosya);
        using var anahtar = MarkaBlogu.AcikAnahtarYukle(AcikAnahtar);

        var marka = MarkaBlogu.DosyadanOku(yol, anahtar);
        Assert.Equal("acme", marka!.Id);
        Assert.Equal("Acme", marka.SirketAdi);
        Assert.Equal("#1E88E5", marka.Renk);

        dosya[100 + 8] ^= 1; // "acme" → "bcme": imza artık tutmaz
        File.WriteAllBytes(yol, dosya);
        Assert.Null(MarkaBlogu.DosyadanOku(yol, anahtar));
        File.Delete(yol);
    }

    [Fact]
    public void GecersizRenkReddedilir()
    {
        // "#" is required, the hex digits may be any case, and exactly six are needed. Null is
        // rejected.
        Assert.True(MarkaBlogu.RenkGecerliMi("#1e88E5"));
        Assert.False(MarkaBlogu.RenkGecerliMi("1E88E5"));
        Assert.False(MarkaBlogu.RenkGecerliMi("#FFF"));
        Assert.False(MarkaBlogu.RenkGecerliMi("#12345G"));
        Assert.False(MarkaBlogu.RenkGecerliMi(null));
    }

    private static AsymmetricCipherKeyPair AnahtarUret()
    {
        var uretec = new ECKeyPairGenerator();
        // P-256 curve, signed over a SHA-256 digest.
        uretec.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        return uretec.GenerateKeyPair();
    }

    private static byte[] Imzala(byte[] veri)
    {
        var imzaci = new ECDsaSigner();
        imzaci.Init(true, Cift.Private);
        using var sha = SHA256.Create();
        var rs = imzaci.GenerateSignature(sha.ComputeHash(veri));
        // Raw r‖s, each left-padded to 32 bytes: 64 bytes with no DER wrapping.
        return BigIntegers.AsUnsignedByteArray(32, rs[0]).Concat(BigIntegers.AsUnsignedByteArray(32, rs[1])).ToArray();
    }
}
