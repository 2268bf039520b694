/*
 * Receives files that arrive as a header, data chunks and a closing digest message, each tagged
 * with a transfer number, and writes them through an IDosyaDeposu into temporary files. Isle is
 * called once per incoming message and keeps per-number state in _aktarimlar. It checks the
 * declared size and the running SHA-256 digest, and asks the store to finalise a file only when
 * both match. Failures raise Basarisiz and may return an Iptal reply for the caller to send back.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ObnoVan.Ortak.Dosya;

/// <summary>
/// Parça parça gelen dosyaları depoya yazar. Boyutu ve SHA-256 özetini doğrular.
/// Karşıya gönderilmesi gereken bir yanıt varsa onu döndürür.
/// </summary>
public sealed class DosyaAlici : IDisposable
{
    public const int EnFazlaEszamanli = 4;

    /// <summary>
    /// 8 GiB, that is 8,589,934,592 bytes; a declared size that is larger or negative is refused at
    /// the header.
    /// </summary>
    public static readonly long EnBuyukBoyut = 8L * 1024 * 1024 * 1024;

    private readonly IDosyaDeposu _depo;
    private readonly bool _goreliYol;
    private readonly DosyaTurleri _t;
    private readonly Dictionary<uint, Aktarim> _aktarimlar = new();

    /// <summary>
    /// goreliYol picks GuvenliGoreliYol over GuvenliAd for incoming names; turler selects which
    /// type bytes Isle reacts to.
    /// </summary>
    public DosyaAlici(IDosyaDeposu depo, DosyaTurleri? turler = null, bool goreliYol = false)
    {
        _depo = depo;
        _goreliYol = goreliYol;
        _t = turler ?? DosyaTurleri.Normal;
    }

    /// <summary>
    /// Raised once with 0 when a header is accepted, then after each written chunk.
    /// </summary>
    public event Action<uint, string, long, long>? Ilerleme;

    public event Action<string, string>? Tamamlandi;

    public event Action<string, string>? Basarisiz;

    /// <summary>
    /// Returns a (type, content) reply for the peer, or null when nothing must be sent; unreadable
    /// numbers and unknown types are dropped.
    /// </summary>
    public (byte Tur, byte[] Icerik)? Isle(byte tur, ReadOnlySpan<byte> icerik)
    {
        if (!DosyaIletisi.No(icerik, out var no))
        {
            return null;
        }

        if (tur == _t.Baslik)
        {
            // Header layout is a 4-byte number, an 8-byte big-endian size, then the UTF-8 name, so
            // 12 bytes is the minimum.
            if (icerik.Length < 12)
            {
                return Reddet(no, "dosya", "Bozuk dosya başlığı.");
            }

            var boyut = BinaryPrimitives.ReadInt64BigEndian(icerik[4..]);
            var gelenAd = Encoding.UTF8.GetString(icerik[12..]);
            var ad = _goreliYol ? DosyaIletisi.GuvenliGoreliYol(gelenAd) : DosyaIletisi.GuvenliAd(gelenAd);
            if (_aktarimlar.ContainsKey(no))
            {
                return Reddet(no, ad, "Aynı numarayla ikinci aktarım.");
            }

            if (boyut < 0 || boyut > EnBuyukBoyut)
            {
                return Reddet(no, ad, "Dosya çok büyük (en fazla 8 GB).");
            }

            if (_aktarimlar.Count >= EnFazlaEszamanli)
            {
                return Reddet(no, ad, "Aynı anda çok fazla dosya gönderiliyor.");
            }

            Stream akis;
            string gecici;
            try
            {
                (akis, gecici) = _depo.Ac(ad);
            }
            catch (Exception)
            {
                return Reddet(no, ad, "Dosya kaydedilemedi (disk ya da izin sorunu).");
            }

            _aktarimlar[no] = new Aktarim { Ad = ad, Boyut = boyut, Akis = akis, Gecici = gecici };
            Ilerleme?.Invoke(no, ad, 0, boyut);
            return null;
        }

        if (tur == _t.Parca)
        {
            // Chunks for unknown or already closed numbers are ignored without reply.
            if (!_aktarimlar.TryGetValue(no, out var aktarim))
            {
                return null;
            }

            var parca = icerik[4..];
            // Checked before writing, so no byte past the declared size reaches the file; with
            // Boyut 100 and Alinan 90, a 20-byte chunk gives 110 and closes the transfer.
            if (aktarim.Alinan + parca.Length > aktarim.Boyut)
            {
                return Kapat(no, aktarim, "Dosya bildirilen boyuttan büyük geldi.", true);
            }

            try
            {
                aktarim.Akis.Write(parca);
            }
            catch (Exception)
            {
                return Kapat(no, aktarim, "Dosya yazılamadı (disk dolu olabilir).", true);
            }

            // The digest and counter advance only after a successful write, so both match what is
            // in the file.
            aktarim.Ozet.AppendData(parca.ToArray());
            aktarim.Alinan += parca.Length;
            Ilerleme?.Invoke(no, aktarim.Ad, aktarim.Alinan, aktarim.Boyut);
            return null;
        }

        if (tur == _t.Bitti)
        {
            if (!_aktarimlar.TryGetValue(no, out var aktarim))
            {
                return null;
            }

            if (aktarim.Alinan != aktarim.Boyut)
            {
                return Kapat(no, aktarim, "Dosya eksik geldi.", true);
            }

            // 36 bytes are the 4-byte number plus a 32-byte SHA-256 digest. The digest is computed
            // only when the length fits, and it is compared in constant time.
            if (icerik.Length != 36
                || !CryptographicOperations.FixedTimeEquals(aktarim.Ozet.GetHashAndReset(), icerik[4..]))
            {
                return Kapat(no, aktarim, "Dosya bozuk geldi (özet tutmadı).", true);
            }

            // Disposed before Tamamla so the stream is flushed and closed before the store
            // finalises the temporary file.
            _aktarimlar.Remove(no);
            aktarim.Dispose();
            string yol;
            try
            {
                yol = _depo.Tamamla(aktarim.Gecici, aktarim.Ad);
            }
            catch (Exception)
            {
                // No Iptal is returned here because the sender has already finished; only
                // Basarisiz reports the failure.
                _depo.Sil(aktarim.Gecici);
                Basarisiz?.Invoke(aktarim.Ad, "Dosya kaydedilemedi.");
                return null;
            }

            Tamamlandi?.Invoke(aktarim.Ad, yol);
            return null;
        }

        if (tur == _t.Iptal)
        {
            if (_aktarimlar.TryGetValue(no, out var aktarim))
            {
                // Passing false means no Iptal is echoed to a sender that cancelled on its own.
                Kapat(no, aktarim, "Gönderen iptal etti: " + Encoding.UTF8.GetString(icerik[4..]), false);
            }

            return null;
        }

        return null;
    }

    private (byte, byte[]) Reddet(uint no, string ad, string sebep)
    {
        Basarisiz?.Invoke(ad, sebep);
        return (_t.Iptal, DosyaIletisi.Iptal(no, sebep));
    }

    /// <summary>
    /// Drops the state, closes the stream and digest, deletes the temporary file ignoring errors,
    /// and reports the reason. It returns an Iptal reply only when karsiya is true.
    /// </summary>
    private (byte, byte[])? Kapat(uint no, Aktarim aktarim, string sebep, bool karsiya)
    {
        _aktarimlar.Remove(no);
        aktarim.Dispose();
        try
        {
            _depo.Sil(aktarim.Gecici);
        }
        catch
        {
        }

        Basarisiz?.Invoke(aktarim.Ad, sebep);
        if (!karsiya)
        {
            return null;
        }

        return (_t.Iptal, DosyaIletisi.Iptal(no, sebep));
    }

    /// <summary>
    /// Deletes the temporary files of unfinished transfers; files already finalised are not
    /// touched.
    /// </summary>
    public void Dispose()
    {
        foreach (var aktarim in _aktarimlar.Values)
        {
            aktarim.Dispose();
            try
            {
                _depo.Sil(aktarim.Gecici);
            }
            catch
            {
            }
        }

        _aktarimlar.Clear();
    }

    /// <summary>
    /// Alinan counts the bytes written so far, and Ozet holds the running SHA-256 of those bytes.
    /// </summary>
    private sealed class Aktarim : IDisposable
    {
        public required string Ad;
        public required long Boyut;
        public required Stream Akis;
        public required string Gecici;
        public long Alinan;
        public readonly IncrementalHash Ozet = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        public void Dispose()
        {
            Akis.Dispose();
            Ozet.Dispose();
        }
    }
}
