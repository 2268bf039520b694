/*
 * Sends one file through the caller's gonder function as a header, then chunks of up to 256 KiB,
 * then the SHA-256 digest of all chunks. If reading, sending or cancellation fails during the
 * chunks, an Iptal message is sent and the exception is rethrown to the caller.
 */
using System.Security.Cryptography;

namespace ObnoVan.Ortak.Dosya;

/// <summary>
/// Bir dosyayı parçalara bölerek verilen gönderme işleviyle yollar. Aktarımın sonunda
/// SHA-256 özetini gönderir. Bir hata olursa karşıya iptal iletisi gider.
/// </summary>
public static class DosyaGonderici
{
    public static async Task GonderAsync(uint no, string ad, Stream kaynak, long boyut,
        Func<byte, byte[], Task> gonder, IProgress<long>? ilerleme = null, CancellationToken iptal = default,
        DosyaTurleri? turler = null)
    {
        var t = turler ?? DosyaTurleri.Normal;
        await gonder(t.Baslik, DosyaIletisi.Baslik(no, boyut, ad));

        using var ozet = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var tampon = new byte[256 * 1024];
        long giden = 0;
        try
        {
            while (giden < boyut)
            {
                iptal.ThrowIfCancellationRequested();
                // Reads no more than is still owed, so exactly boyut bytes go out even if the
                // stream is longer; 300 KiB gives chunks of 256 and 44 KiB.
                var n = await kaynak.ReadAsync(tampon.AsMemory(0, (int)Math.Min(tampon.Length, boyut - giden)), iptal);
                if (n == 0)
                {
                    // Dosya gönderim sırasında kısalmışsa eksik dosya olmasın.
                    throw new IOException("Dosya okunurken beklenenden kısa çıktı (gönderim sırasında değişmiş olabilir).");
                }

                ozet.AppendData(tampon, 0, n);
                await gonder(t.Parca, DosyaIletisi.Parca(no, tampon.AsSpan(0, n)));
                giden += n;
                ilerleme?.Report(giden);
            }
        }
        catch (Exception e)
        {
            // Cancellation is reported with a fixed text, other errors with their own message.
            await gonder(t.Iptal, DosyaIletisi.Iptal(no, e is OperationCanceledException ? "Gönderen vazgeçti." : e.Message));
            throw;
        }

        // Sent only after all boyut bytes, since the receiver requires Alinan to equal Boyut
        // before it checks the digest.
        await gonder(t.Bitti, DosyaIletisi.Bitti(no, ozet.GetHashAndReset()));
    }
}
