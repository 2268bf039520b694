using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace ObnoVan.Ortak.Marka;

/// <summary>
/// Programın kendi dosyasının sonuna eklenen, ECDSA P-256/SHA-256 ile imzalı marka bloğunu okur.
/// Düzen (dosyanın sonunda): JSON (UTF-8) | imza r||s (64 bayt) | JSON uzunluğu (4 bayt,
/// little-endian) | "OBNVMRK1". İmza JSON baytlarının üzerindedir.
/// </summary>
public static class MarkaBlogu
{
    private const int ImzaUzunlugu = 64;
    private static readonly byte[] Sihir = Encoding.ASCII.GetBytes("OBNVMRK1");
    private static readonly JsonSerializerOptions Secenekler = new(JsonSerializerDefaults.Web);

    /// <summary>Base64 SubjectPublicKeyInfo biçimindeki EC açık anahtarını yükler.</summary>
    public static MarkaAcikAnahtari AcikAnahtarYukle(string base64Spki) =>
        new(PublicKeyFactory.CreateKey(Convert.FromBase64String(base64Spki)) as ECPublicKeyParameters
            ?? throw new ArgumentException("EC açık anahtarı değil.", nameof(base64Spki)));

    /// <summary>
    /// Dosyanın sonundaki marka bloğunu okur. Blok yoksa, imza tutmuyorsa ya da okunamıyorsa null.
    /// </summary>
    public static MarkaBilgisi? DosyadanOku(string yol, MarkaAcikAnahtari anahtar)
    {
        try
        {
            using var dosya = File.OpenRead(yol);
            using var okuyucu = new BinaryReader(dosya);
            var sonEk = 4 + Sihir.Length;
            if (dosya.Length < sonEk + ImzaUzunlugu) return null;
            dosya.Seek(-sonEk, SeekOrigin.End);
            var uzunluk = (long)okuyucu.ReadUInt32();
            if (!okuyucu.ReadBytes(Sihir.Length).AsSpan().SequenceEqual(Sihir)) return null;
            if (uzunluk > dosya.Length - sonEk - ImzaUzunlugu) return null;

            dosya.Seek(-(sonEk + ImzaUzunlugu + uzunluk), SeekOrigin.End);
            var json = okuyucu.ReadBytes((int)uzunluk);
            var imza = okuyucu.ReadBytes(ImzaUzunlugu);
            var dogrulayici = new ECDsaSigner();
            dogrulayici.Init(false, anahtar.Parametre);
            if (!dogrulayici.VerifySignature(DigestUtilities.CalculateDigest("SHA-256", json),
                    new BigInteger(1, imza, 0, 32), new BigInteger(1, imza, 32, 32)))
                return null;
            return JsonSerializer.Deserialize<MarkaBilgisi>(json, Secenekler);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Yalnız "#RRGGBB" biçimi geçerlidir.</summary>
    public static bool RenkGecerliMi(string? renk) =>
        renk is { Length: 7 } && renk[0] == '#' && renk.Skip(1).All(Uri.IsHexDigit);
}

/// <summary>Marka imzasını doğrulayan açık anahtar.</summary>
public sealed class MarkaAcikAnahtari : IDisposable
{
    internal MarkaAcikAnahtari(ECPublicKeyParameters parametre) => Parametre = parametre;

    internal ECPublicKeyParameters Parametre { get; }

    /// <summary>Tutulan yönetilmeyen kaynak yok; çağıran <c>using</c> ile kullanır.</summary>
    public void Dispose() { }
}
