using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObnoVan.Ortak.Dosya;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Uygulama.Ag;

namespace ObnoVan.Uygulama.Girdi;

/// <summary>Oturumun ortak işleri: dosya alma/gönderme, uzak dizin ve dosya isteme,
/// sohbet ve gecikme ölçümü.</summary>
internal sealed class OturumOrtakIsleri : IDisposable
{
    /// <summary>
    /// The limit is in UTF-16 chars. Each char becomes at most 3 UTF-8 bytes, so 4000 chars come to
    /// at most 12000 bytes.
    /// </summary>
    public const int EnUzunSohbet = 4000;

    private AktifOturum _oturum;
    private readonly Func<bool> _dosyaAlabilir;
    private readonly System.Threading.Timer? _ping;
    private uint _gonderilenNo;
    private CancellationTokenSource? _gonderimIptali;

    /// <summary>
    /// Captured at construction so events are raised on the creating thread. Without a context,
    /// Post runs handlers on the thread pool.
    /// </summary>
    private readonly SynchronizationContext _baglam = SynchronizationContext.Current ?? new SynchronizationContext();
    private readonly DosyaAlici _alici = new(new DiskDeposu());
    /// <summary>
    /// Every use of _alici goes through this lock, Dispose included.
    /// </summary>
    private readonly object _aliciKilidi = new();
    // Dosya numaraları rastgele bir yerden başlar.
    private int _sonNo = Random.Shared.Next(1, 1 << 20);
    // Aynı anda tek dosya gönderilir.
    private readonly SemaphoreSlim _gonderimSirasi = new(1, 1);
    /// <summary>
    /// Maps the number of each requested file to its display name. An entry is removed when a
    /// cancel arrives for that number.
    /// </summary>
    private readonly ConcurrentDictionary<uint, string> _istenenler = new();

    public void OturumuDegistir(AktifOturum yeni) => _oturum = yeni;

    public event Action<string>? SohbetGeldi;
    public event Action<string, bool>? Bildirim;
    public event Action<int>? Gecikme;
    /// <summary>Bu makineye düşen dosyanın adı ve yolu.</summary>
    public event Action<string, string>? DosyaGeldi;

    public OturumOrtakIsleri(AktifOturum oturum, Func<bool> dosyaAlabilir, bool pingAt)
    {
        _oturum = oturum;
        _dosyaAlabilir = dosyaAlabilir;
        _alici.Tamamlandi += (ad, yol) => Arayuz(() =>
        {
            DosyaGeldi?.Invoke(ad, yol);
            Bildirim?.Invoke($"Dosya geldi: {ad} (İndirilenler\\ObnoVan)", false);
        });
        _alici.Basarisiz += (ad, sebep) => Arayuz(() => Bildirim?.Invoke($"{ad} alınamadı: {sebep}", true));
        // İlerleme en çok 400 ms'de bir bildirilir.
        var sonBildirim = Stopwatch.StartNew();
        _alici.Ilerleme += (_, ad, alinan, toplam) =>
        {
            // alinan == 0 always passes, so the start is shown. For example, 512 of 2048 bytes
            // shows %25, and toplam 0 shows %100 instead of dividing by zero.
            if (sonBildirim.ElapsedMilliseconds < 400 && alinan != 0) return;
            sonBildirim.Restart();
            Arayuz(() => Bildirim?.Invoke($"Dosya alınıyor: {ad} %{(toplam == 0 ? 100 : alinan * 100 / toplam)}", false));
        };
        // The first ping goes out after 1 s, then one every 2 s.
        if (pingAt)
            _ping = new System.Threading.Timer(_ => PingAt(), null, 1000, 2000);
    }

    private void PingAt()
    {
        var gonderilen = new byte[8];
        // The peer echoes this timestamp back, so latency is measured on this machine's own clock
        // alone.
        BinaryPrimitives.WriteInt64BigEndian(gonderilen, Stopwatch.GetTimestamp());
        _oturum.Gonder(OturumTurleri.Ping, gonderilen);
    }

    /// <summary>Verilen dosyaları sırayla gönderir; klasörler atlanır, ilerleme bildirilir.</summary>
    public async Task DosyalariGonderAsync(IEnumerable<string> yollar)
    {
        // Shared with TekDosyaGonderAsync, so only one transfer of either kind runs at a time.
        await _gonderimSirasi.WaitAsync();
        try
        {
            foreach (var yol in yollar)
            {
                if (Directory.Exists(yol))
                {
                    Bildirim?.Invoke($"{Path.GetFileName(yol)} bir klasör; klasörü önce sıkıştırıp (zip) gönderin.", true);
                    continue;
                }
                var ad = Path.GetFileName(yol);
                var no = (uint)Interlocked.Increment(ref _sonNo);
                using var iptal = new CancellationTokenSource();
                // These are published so that AliciyaVer can cancel this transfer when a cancel
                // with the same number arrives.
                _gonderimIptali = iptal;
                Volatile.Write(ref _gonderilenNo, no);
                try
                {
                    using var akis = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, true);
                    var boyut = akis.Length;
                    var saat = Stopwatch.StartNew();
                    var ilerleme = new Progress<long>(giden =>
                    {
                        // The final report (giden >= boyut) always passes the throttle.
                        if (saat.ElapsedMilliseconds < 400 && giden < boyut) return;
                        saat.Restart();
                        Bildirim?.Invoke($"Dosya gönderiliyor: {ad} %{(boyut == 0 ? 100 : giden * 100 / boyut)}", false);
                    });
                    await DosyaGonderici.GonderAsync(no, ad, akis, boyut,
                        (t, i) => _oturum.GonderBekleAsync(t, i), ilerleme, iptal.Token);
                    Bildirim?.Invoke($"Gönderildi: {ad}", false);
                }
                catch (OperationCanceledException)
                {
                    Bildirim?.Invoke($"{ad} gönderilemedi: karşı taraf kabul etmedi.", true);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Bildirim?.Invoke($"{ad} okunamadı: {e.Message}", true);
                }
                finally
                {
                    // Cleared before the token source is disposed at the end of the iteration.
                    _gonderimIptali = null;
                }
            }
        }
        finally { _gonderimSirasi.Release(); }
    }

    /// <summary>Uzak makinenin belirtilen dizinini ister; yanıt <see cref="DizinGeldi"/> olayında gelir.</summary>
    public void DizinIste(string yol)
    {
        // The request number comes from the same counter as file numbers.
        _oturum.Gonder(OturumTurleri.DizinIste, DizinIcerigi.Istek((uint)Interlocked.Increment(ref _sonNo), yol));
    }
    public event Action<DizinIcerigi>? DizinGeldi;

    /// <summary>Uzak makineden belirtilen dosyayı ister.</summary>
    public void DosyaIste(string uzakYol)
    {
        var no = (uint)Interlocked.Increment(ref _sonNo);
        // TrimEnd lets "C:\dir\" give "dir". A root such as "C:\" gives an empty name, so the full
        // path is shown instead.
        var ad = Path.GetFileName(uzakYol.TrimEnd('\\'));
        _istenenler[no] = ad.Length > 0 ? ad : uzakYol;
        // The notice reads the name before the request goes out; a quick refusal removes the entry.
        Bildirim?.Invoke($"İstendi: {_istenenler[no]}", false);
        _oturum.Gonder(OturumTurleri.DosyaIste, DizinIcerigi.Istek(no, uzakYol));
    }

    /// <summary>Karşı tarafın istediği tek dosyayı gönderir; okunamazsa iptal iletisi
    /// gider. İstenirse dosya ardından silinir.</summary>
    public async Task<bool> TekDosyaGonderAsync(uint no, string yol, string ad, bool sonraSil)
    {
        await _gonderimSirasi.WaitAsync();
        try
        {
            using var akis = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, true);
            await DosyaGonderici.GonderAsync(no, ad, akis, akis.Length, (t, i) => _oturum.GonderBekleAsync(t, i));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The peer learns of the read failure through a cancel message with the same number.
            _oturum.Gonder(OturumTurleri.DosyaIptal, DosyaIletisi.Iptal(no, $"Dosya okunamadı: {e.Message}"));
            return false;
        }
        finally
        {
            _gonderimSirasi.Release();
            // Runs after both success and failure, and after the queue has been released.
            if (sonraSil) try { File.Delete(yol); } catch { }
        }
    }

    public bool Isle(byte tur, byte[] icerik)
    {
        switch (tur)
        {
            case OturumTurleri.Ping:
                // The payload is returned unchanged, so the sender can compute the delay.
                _oturum.Gonder(OturumTurleri.Pong, icerik);
                return true;
            case OturumTurleri.Pong:
                // Only an 8-byte echo is accepted, which is the size PingAt sends.
                if (icerik.Length == 8)
                {
                    var ms = (int)Stopwatch.GetElapsedTime(BinaryPrimitives.ReadInt64BigEndian(icerik)).TotalMilliseconds;
                    Arayuz(() => Gecikme?.Invoke(ms));
                    return true;
                }
                return false;
            case OturumTurleri.Sohbet:
                // The 16000-byte cap therefore admits anything SohbetGonder can produce.
                if (icerik.Length is > 0 and <= EnUzunSohbet * 4)
                {
                    var metin = Encoding.UTF8.GetString(icerik);
                    Arayuz(() => SohbetGeldi?.Invoke(metin));
                    return true;
                }
                return false;
            case OturumTurleri.DosyaBaslik:
                // Counts as handled even when refused. If no number can be read, no cancel is
                // sent.
                if (!_dosyaAlabilir())
                {
                    if (DosyaIletisi.No(icerik, out var no))
                        _oturum.Gonder(OturumTurleri.DosyaIptal, DosyaIletisi.Iptal(no, "Karşı taraf dosya almayı kapattı."));
                    return true;
                }
                return AliciyaVer(tur, icerik);
            case OturumTurleri.DizinIcerigi:
                if (DizinIcerigi.Oku(icerik) is { } dizin)
                {
                    Arayuz(() => DizinGeldi?.Invoke(dizin));
                    return true;
                }
                return false;
            case OturumTurleri.DosyaIptal:
                // A cancel for a file this side requested is reported and passed to the receiver.
                // The receiver's reply is not sent, and the outgoing-transfer check is skipped.
                if (DosyaIletisi.No(icerik, out var iptalNo) && _istenenler.TryRemove(iptalNo, out var adIptal))
                {
                    // Bytes after the first four are read as the reason text.
                    var sebepIptal = Encoding.UTF8.GetString(icerik.AsSpan(4));
                    Arayuz(() => Bildirim?.Invoke($"{adIptal} alınamadı: {sebepIptal}", true));
                    lock (_aliciKilidi)
                        _alici.Isle(tur, icerik);
                    return true;
                }
                return AliciyaVer(tur, icerik);
            case OturumTurleri.DosyaParca or OturumTurleri.DosyaBitti:
                return AliciyaVer(tur, icerik);
            default:
                return false;
        }
    }

    /// <summary>
    /// Always returns true. The receiver's reply is sent outside the lock.
    /// </summary>
    private bool AliciyaVer(byte tur, byte[] icerik)
    {
        (byte Tur, byte[] Icerik)? cevap;
        lock (_aliciKilidi)
            cevap = _alici.Isle(tur, icerik);
        if (cevap is { } c) _oturum.Gonder(c.Tur, c.Icerik);
        // A cancel carrying the number currently being sent stops that transfer.
        if (tur == OturumTurleri.DosyaIptal && DosyaIletisi.No(icerik, out var iptalNo)
            && iptalNo == Volatile.Read(ref _gonderilenNo))
            _gonderimIptali?.Cancel();
        return true;
    }

    public void SohbetGonder(string metin)
    {
        // Blank text is dropped, and longer text is cut to EnUzunSohbet chars.
        metin = metin.Trim();
        if (metin.Length == 0) return;
        if (metin.Length > EnUzunSohbet)
            metin = metin[..EnUzunSohbet];
        _oturum.Gonder(OturumTurleri.Sohbet, Encoding.UTF8.GetBytes(metin));
    }

    /// <summary>
    /// Post does not wait, so handlers run later on the captured context.
    /// </summary>
    private void Arayuz(Action islem) => _baglam.Post(_ => islem(), null);

    public void Dispose()
    {
        _ping?.Dispose();
        // Taken under the lock so that no Isle call is using the receiver while it is disposed.
        lock (_aliciKilidi) _alici.Dispose();
    }
}
