using System.Numerics;
using System.Security.Cryptography;

namespace ObnoVan.Ortak.Guvenlik;

/// <summary>
/// P-256 eğrisi için RFC 9380 hash-to-curve (expand_message_xmd SHA-256 ve
/// simplified SWU haritalaması). Ayrıca bir x koordinatından y koordinatını
/// kurtarır.
/// </summary>
internal static class P256
{
    /// <summary>expand_message_xmd(SHA-256) L = (256 + 128) / 8.</summary>
    private const int L = 48;

    /// <summary>P-256 alan asalı.</summary>
    public static readonly BigInteger P =
        Hex("ffffffff00000001000000000000000000000000ffffffffffffffffffffffff");

    /// <summary>P-256 eğri katsayısı b.</summary>
    public static readonly BigInteger B =
        Hex("5ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b");

    /// <summary>
    /// P-256 has a = -3, written as P - 3 so every value stays in the range 0..p-1.
    /// </summary>
    private static readonly BigInteger A = P - 3;

    /// <summary>
    /// Z = -10 mod p is the non-square constant the simplified SWU map uses for P-256; changing it
    /// changes every mapped point.
    /// </summary>
    private static readonly BigInteger Z = P - 10;

    /// <summary>
    /// encode_to_curve(msg, dst) = map_to_curve(hash_to_field(msg)). Ham bir
    /// (x, y) noktası döndürür.
    /// </summary>
    public static (byte[] X, byte[] Y) EncodeToCurve(
        ReadOnlySpan<byte> mesaj, ReadOnlySpan<byte> dst)
    {
        // Only one field element is drawn, so this is the non-uniform encode_to_curve and not
        // hash_to_curve.
        var (ax, ay) = MapToCurveSswu(HashToField(mesaj, dst));
        return (Bayt(ax), Bayt(ay));
    }

    /// <summary>
    /// hash_to_field(msg, dst)[0]. 48 baytlık çıktı mod P.
    /// </summary>
    public static BigInteger HashToField(
        ReadOnlySpan<byte> mesaj, ReadOnlySpan<byte> dst)
    {
        // Forty-eight bytes (384 bits) reduced mod a 256-bit prime leave a bias of about 2^-128.
        var baytlar = ExpandMessageXmd(mesaj, dst, L);
        return Sayi(baytlar) % P;
    }

    /// <summary>
    /// expand_message_xmd(SHA-256) — RFC 9380 §5.3.1.
    /// dst uzunluğu 255, çıktı 65535 sınırını geçemez.
    /// </summary>
    public static byte[] ExpandMessageXmd(
        ReadOnlySpan<byte> mesaj, ReadOnlySpan<byte> dst, int uzunluk)
    {
        const int hashUzunluk = 32;
        const int blokUzunluk = 64; // SHA-256 blok uzunluğu
        // The block count is a ceiling division, so 48 bytes need two SHA-256 blocks, 64 bytes in
        // all, trimmed to 48 at the end.
        var blok = (uzunluk + hashUzunluk - 1) / hashUzunluk;
        if (blok > 255 || uzunluk > 65535 || dst.Length > 255)
            throw new ArgumentException("expand_message_xmd sınırı aşıldı.");

        // The length byte is appended after DST, so a DST longer than 255 bytes would wrap; the
        // check above rules this out.
        var dstp = new byte[dst.Length + 1]; // dst' = DST || I2OSP(len(DST), 1)
        dst.CopyTo(dstp);
        dstp[^1] = (byte)dst.Length;

        // Z_pad is the first 64 zero bytes, one SHA-256 block, then msg, two length bytes, a zero
        // byte and dst'.
        var b0Onc = new byte[blokUzunluk + mesaj.Length + 2 + 1 + dstp.Length];
        mesaj.CopyTo(b0Onc.AsSpan(blokUzunluk));
        var o = blokUzunluk + mesaj.Length;
        b0Onc[o] = (byte)(uzunluk >> 8);
        b0Onc[o + 1] = (byte)uzunluk; // l_i_b_str
        // The single byte skipped at o + 2 is the I2OSP(0, 1) separator, already zero in the new
        // array.
        dstp.CopyTo(b0Onc, o + 3);
        var b0 = SHA256.HashData(b0Onc);

        var cikti = new byte[blok * hashUzunluk];
        var b = new byte[hashUzunluk];
        var onc = new byte[hashUzunluk + 1 + dstp.Length];

        for (var i = 1; i <= blok; i++) {
            // b starts as all zeros, so the first pass hashes b0 itself, giving b1 = H(b0 || 1 ||
            // dst').
            for (var j = 0; j < hashUzunluk; j++)
                onc[j] = (byte)(b0[j] ^ b[j]);
            onc[hashUzunluk] = (byte)i;
            dstp.CopyTo(onc, hashUzunluk + 1);
            b = SHA256.HashData(onc);
            b.CopyTo(cikti, (i - 1) * hashUzunluk);
        }
        return cikti.AsSpan(0, uzunluk).ToArray();
    }

    /// <summary>
    /// map_to_curve — RFC 9380 simplified SWU, P-256'nın A, B ve Z
    /// değerleriyle.
    /// </summary>
    public static (BigInteger X, BigInteger Y) MapToCurveSswu(BigInteger u)
    {
        var u2 = Mod(u * u);
        // The denominator is Z²u⁴ + Zu²; it is zero only when u is 0 or u² = -1/Z, and the branch
        // below handles that case.
        var payda = Mod(Z * Z % P * u2 % P * u2 + Z * u2);
        var ters = Ters(payda);

        // Ters returns zero for zero, so a zero inverse means the exceptional x1 = B / (Z·A).
        BigInteger x1 = ters.IsZero
            ? Mod(B * Ters(Mod(Z * A))) // istisna: payda sıfır
            : Mod(Mod(-B * Ters(A)) * (BigInteger.One + ters));
        var gx = G(x1);

        BigInteger x2, y;
        // If g(x1) is not a square, then x2 = Z·u²·x1 makes g(x2) a square, so the else branch
        // always finds a root.
        if (KareMi(gx)) {
            (x2, y) = (x1, Karekok(gx));
        } else {
            x2 = Mod(Z * u2 % P * x1);
            y = Karekok(G(x2));
        }
        // The sign is fixed last so the output depends on u and not on which square root Karekok
        // returned.
        if (Sgn0(u) != Sgn0(y)) // sgn0(y) = sgn0(u) olmalı; ikisi de 0..p-1
            y = Mod(-y);
        return (x2, y);
    }

    /// <summary>
    /// x32 eğri üzerindeki bir noktanın x koordinatıysa bir y koordinatını
    /// döndürür; değilse false.
    /// </summary>
    public static bool YBul(ReadOnlySpan<byte> x32, out byte[] y32)
    {
        y32 = [];
        if (x32.Length != 32) return false;
        var x = Sayi(x32);
        // Values of p or more would alias a smaller x, so they are rejected rather than reduced.
        if (x >= P) return false;
        var gx = G(x);
        if (!KareMi(gx)) return false;
        // Either root is valid here; the one returned is the one from the p ≡ 3 (mod 4) formula,
        // and its parity is not adjusted.
        y32 = Bayt(Karekok(gx));
        return true;
    }

    /// <summary>
    /// Evaluates the right side of the curve equation, x³ + a·x + b mod p.
    /// </summary>
    private static BigInteger G(BigInteger x) => Mod(x * x % P * x + A * x + B);

    private static BigInteger Mod(BigInteger a)
    {
        var r = a % P;
        // BigInteger % keeps the sign of the dividend, so negative results are shifted into
        // 0..p-1.
        return r.Sign < 0 ? r + P : r;
    }

    // exp(x, p-2): modülar ters (p asal olduğu için Fermat); sıfırın tersi sıfır.
    private static BigInteger Ters(BigInteger a) => a.IsZero ? BigInteger.Zero
        : BigInteger.ModPow(a, P - 2, P);

    // Legendre sembolü: a^((p-1)/2); sıfır kare sayılır.
    private static bool KareMi(BigInteger a) => a.IsZero
        || BigInteger.ModPow(a, (P - 1) / 2, P).IsOne;

    // p ≡ 3 (mod 4) dalı: karekök a^((p+1)/4).
    private static BigInteger Karekok(BigInteger a) =>
        BigInteger.ModPow(a, (P + 1) / 4, P);

    // RFC sgn0: x mod 2 (x burada 0..p-1 aralığında).
    private static int Sgn0(BigInteger a) => (int)(a % 2);

    private static BigInteger Hex(string h)
        => Sayi(Convert.FromHexString(h));

    /// <summary>Büyük sonlu, işaretsiz baytlardan sayı (netstandard2.0'da bu kurucu yok).</summary>
    private static BigInteger Sayi(ReadOnlySpan<byte> b)
    {
        var ters = new byte[b.Length + 1];
        for (var i = 0; i < b.Length; i++) ters[i] = b[b.Length - 1 - i];
        return new BigInteger(ters);
    }

    /// <summary>Ham bayt, sabit 32 bayt uzunlukta.</summary>
    public static byte[] Bayt(BigInteger a)
    {
        // The value is right-aligned in 32 bytes with leading zeros; a value of p or more would
        // not fit, and callers pass only reduced values.
        var r = new byte[32];
        var kucuk = a.ToByteArray();
        // ToByteArray is little-endian and may end with a sign byte of zero, which is dropped.
        var n = kucuk.Length > 32 ? 32 : kucuk.Length;
        for (var i = 0; i < n; i++) r[31 - i] = kucuk[i];
        return r;
    }
}
