using System.Text;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace ObnoVan.Ortak.Guvenlik;

/// <summary>
/// Ham kanal üzerinde parolayla doğrulanan, uçtan uca şifreli kanal.
/// <para>
/// El sıkışma (CPace benzeri, dengeli PAKE): üreteç G = EncodeToCurve(parola, oturum anahtarı,
/// izleyen kimliği). İzlenenin kimliği katılmaz: izleyen onu kısa ya da 10 haneli yerel kimliğiyle
/// çağırabilir; oturumu, aracının bu iki taraf için verdiği oturum anahtarı bağlar.
/// İki taraf da aynı anda rastgele bir k ile k·G'nin x koordinatını
/// (32 bayt) gönderir. Ortak sır, k ile karşı noktanın çarpımının x koordinatıdır (±nokta için
/// aynıdır). HKDF-SHA256 (tuz: döküm özeti) iki yönün AES-GCM anahtarlarını, iki onay değerini ve
/// güvenlik kodunu verir. Sonra izleyen onayını (32 bayt) gönderir; izlenen onu denetler ve kendi
/// onayını ya da tek baytlık ret (0) gönderir. İzlenen, izleyenin onayını görmeden hiçbir şey
/// açık etmez; böylece her parola denemesi izlenen tarafta <see cref="ParolaHatasi"/> olarak
/// sayılır.
/// </para>
/// <para>
/// El sıkışmadan sonra her çerçeve: AES-GCM(tür baytı + içerik) + 16 bayt etiket. Nonce, o yönün
/// 64 bitlik sayacıdır (gönderilmez), bu yüzden değişen, tekrarlanan ya da sırası bozulan çerçeve
/// açılamaz.
/// </para>
/// </summary>
public sealed class GuvenliKanal : IDisposable
{
    private const int PayUzunlugu = 32;
    private const byte Ret = 0;
    private static readonly byte[] Dst = Encoding.ASCII.GetBytes("ObnoVan-V1-CPace-P256_XMD:SHA-256_SSWU_NU_");
    private static readonly byte[] Bilgi = Encoding.ASCII.GetBytes("ObnoVan-V1 anahtarlar");
    private static readonly X9ECParameters Egri = NistNamedCurves.GetByName("P-256");
    private static readonly SecureRandom Rastgele = new();

    private readonly IHamKanal _ham;
    private readonly byte[] _gidenAnahtar;
    private readonly byte[] _gelenAnahtar;
    // Bitir'in kapatma iletisi gönderici döngüsüyle çakışabilir; sayaç sırası gönderim sırasıyla
    // aynı kalsın diye mühürleme ve gönderim birlikte kilitlenir.
    private readonly SemaphoreSlim _gonderKilidi = new(1, 1);
    private ulong _gidenSayac;
    private ulong _gelenSayac;

    private GuvenliKanal(IHamKanal ham, byte[] giden, byte[] gelen, string kod)
    {
        _ham = ham;
        _gidenAnahtar = giden;
        _gelenAnahtar = gelen;
        GuvenlikKodu = kod;
    }

    /// <summary>İki ekranda karşılaştırılan 6 haneli kod.</summary>
    public string GuvenlikKodu { get; }

    /// <summary>İzleyen tarafın el sıkışması.</summary>
    public static Task<GuvenliKanal> IzleyenOlarakKurAsync(IHamKanal ham, string benimId, string hedefId,
        string oturumAnahtari, string parola, CancellationToken iptal)
        => KurAsync(ham, true, benimId, oturumAnahtari, parola, iptal);

    /// <summary>İzlenen tarafın el sıkışması.</summary>
    public static Task<GuvenliKanal> IzlenenOlarakKurAsync(IHamKanal ham, string izleyenId, string benimId,
        string oturumAnahtari, string parola, CancellationToken iptal)
        => KurAsync(ham, false, izleyenId, oturumAnahtari, parola, iptal);

    private static async Task<GuvenliKanal> KurAsync(IHamKanal ham, bool izleyenMi, string izleyenId,
        string oturumAnahtari, string parola, CancellationToken iptal)
    {
        try
        {
            // "123 456" gibi yazılan bir parola, üretilen parolayla aynı sayılır.
            var normal = ParolaUretici.Normallestir(parola);
            if (ParolaUretici.GecerliMi(normal)) parola = normal;

            var (gx, gy) = P256.EncodeToCurve(Yaz(w =>
            {
                w.Write(parola);
                w.Write(oturumAnahtari);
                w.Write(izleyenId);
            }), Dst);
            var g = Egri.Curve.CreatePoint(new BigInteger(1, gx), new BigInteger(1, gy));
            var k = BigIntegers.CreateRandomInRange(BigInteger.One, Egri.N.Subtract(BigInteger.One), Rastgele);
            var benimPay = g.Multiply(k).Normalize().AffineXCoord.GetEncoded();
            await ham.GonderAsync(benimPay, iptal);

            var karsiPay = await HamAlAsync(ham, iptal);
            if (karsiPay.Length != PayUzunlugu || !P256.YBul(karsiPay, out var y))
                throw new KanalHatasi("Karşı taraftan geçersiz bir anahtar geldi.");
            var karsiNokta = Egri.Curve.CreatePoint(new BigInteger(1, karsiPay), new BigInteger(1, y));
            var ortak = karsiNokta.Multiply(k).Normalize();
            if (!karsiNokta.IsValid() || ortak.IsInfinity)
                throw new KanalHatasi("Karşı taraftan geçersiz bir anahtar geldi.");

            var ozet = DigestUtilities.CalculateDigest("SHA-256", Yaz(w =>
            {
                w.Write(izleyenId);
                w.Write(oturumAnahtari);
                w.Write(izleyenMi ? benimPay : karsiPay);
                w.Write(izleyenMi ? karsiPay : benimPay);
            }));
            var hkdf = new HkdfBytesGenerator(new Sha256Digest());
            hkdf.Init(new HkdfParameters(ortak.AffineXCoord.GetEncoded(), ozet, Bilgi));
            var cikti = new byte[4 * 32 + 4];
            hkdf.GenerateBytes(cikti, 0, cikti.Length);
            var izleyenden = cikti.AsSpan(0, 32).ToArray();
            var izlenenden = cikti.AsSpan(32, 32).ToArray();
            var izleyenOnayi = cikti.AsSpan(64, 32).ToArray();
            var izlenenOnayi = cikti.AsSpan(96, 32).ToArray();
            var kodSayisi = ((uint)cikti[128] << 24 | (uint)cikti[129] << 16 | (uint)cikti[130] << 8 | cikti[131]) % 1_000_000;

            if (izleyenMi)
            {
                await ham.GonderAsync(izleyenOnayi, iptal);
                var cevap = await HamAlAsync(ham, iptal);
                if (cevap is [Ret]) throw new ParolaHatasi();
                if (!Arrays.FixedTimeEquals(cevap, izlenenOnayi))
                    throw new KanalHatasi("Karşı tarafın anahtar onayı tutmadı.");
            }
            else
            {
                // Uzunluğu ne olursa olsun tutmayan her onay yanlış bir parola denemesi sayılır.
                var gelen = await HamAlAsync(ham, iptal);
                if (!Arrays.FixedTimeEquals(gelen, izleyenOnayi))
                {
                    try { await ham.GonderAsync(new[] { Ret }, iptal); } catch { }
                    throw new ParolaHatasi();
                }
                await ham.GonderAsync(izlenenOnayi, iptal);
            }

            return new GuvenliKanal(ham,
                izleyenMi ? izleyenden : izlenenden,
                izleyenMi ? izlenenden : izleyenden,
                kodSayisi.ToString("D6"));
        }
        catch (Exception ex) when (ex is not KanalHatasi and not OperationCanceledException)
        {
            throw new KanalHatasi("Güvenli bağlantı kurulamadı.", ex);
        }
    }

    /// <summary>Bir iletiyi mühürleyip gönderir. Aynı anda tek gönderen içindir.</summary>
    public async Task GonderAsync(byte tur, byte[]? icerik = null, CancellationToken iptal = default)
    {
        icerik ??= [];
        var duz = new byte[1 + icerik.Length];
        duz[0] = tur;
        Buffer.BlockCopy(icerik, 0, duz, 1, icerik.Length);
        await _gonderKilidi.WaitAsync(iptal);
        try
        {
            await _ham.GonderAsync(Gcm(true, _gidenAnahtar, _gidenSayac++, duz), iptal);
        }
        finally { _gonderKilidi.Release(); }
    }

    /// <summary>Sıradaki iletiyi açar; ham kanal kapanınca null.</summary>
    public async Task<(byte Tur, byte[] Icerik)?> AlAsync(CancellationToken iptal)
    {
        byte[]? cerceve = await _ham.AlAsync(iptal);
        if (cerceve is null) return null;
        byte[] duz;
        try { duz = Gcm(false, _gelenAnahtar, _gelenSayac, cerceve); }
        catch (InvalidCipherTextException) { duz = []; }
        if (duz.Length == 0) throw new KanalHatasi("Karşı taraftan bozuk ya da değiştirilmiş bir ileti geldi.");
        _gelenSayac++;
        return (duz[0], duz.AsSpan(1).ToArray());
    }

    /// <summary>Anahtarları siler. Ham kanalı çağıran kapatır.</summary>
    public void Dispose()
    {
        Array.Clear(_gidenAnahtar, 0, _gidenAnahtar.Length);
        Array.Clear(_gelenAnahtar, 0, _gelenAnahtar.Length);
    }

    private static byte[] Gcm(bool sifrele, byte[] anahtar, ulong sayac, byte[] girdi)
    {
        var nonce = new byte[12];
        for (var i = 0; i < 8; i++)
            nonce[4 + i] = (byte)(sayac >> (56 - 8 * i));
        var gcm = new GcmBlockCipher(AesUtilities.CreateEngine());
        gcm.Init(sifrele, new AeadParameters(new KeyParameter(anahtar), 128, nonce));
        var cikti = new byte[gcm.GetOutputSize(girdi.Length)];
        var n = gcm.ProcessBytes(girdi, 0, girdi.Length, cikti, 0);
        gcm.DoFinal(cikti, n);
        return cikti;
    }

    private static async Task<byte[]> HamAlAsync(IHamKanal ham, CancellationToken iptal)
    {
        return await ham.AlAsync(iptal) ?? throw new KanalHatasi("Karşı taraf bağlantıyı kapattı.");
    }

    // Dizgeler uzunluk önekiyle yazılır, böylece alanlar birbirine karışamaz.
    private static byte[] Yaz(Action<BinaryWriter> yaz)
    {
        using var akis = new MemoryStream();
        using (var w = new BinaryWriter(akis, Encoding.UTF8)) yaz(w);
        return akis.ToArray();
    }
}
