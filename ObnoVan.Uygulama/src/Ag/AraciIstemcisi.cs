/*
 * Keeps one long-lived WebSocket control connection to the server and reconnects when it drops. A
 * background loop connects, registers with the machine's id and proof, and then reads control
 * messages until the socket closes. When the socket closes, the loop reports offline and waits
 * before retrying, with the wait doubling from 2 up to 30 seconds. State changes and events are
 * posted to the SynchronizationContext captured at construction, so handlers run there rather than
 * on the socket thread. BaglanAsync sends a connect request and waits for the reply through the
 * single _bekleyenYanit slot, which the read loop fills. Sends are serialized by a semaphore.
 */
using System.Net.WebSockets;
using System.Text;
using ObnoVan.Ortak.Protokol;

namespace ObnoVan.Uygulama.Ag;

/// <summary>
/// Sunucuyla sürekli açık duran tek bağlantı.
/// </summary>
internal sealed class AraciIstemcisi : IDisposable
{
    private readonly MakineKimligi _kimlik;
    /// <summary>
    /// Captured in the constructor; every event and every Durum update is posted through it.
    /// </summary>
    private readonly SynchronizationContext _baglam;
    /// <summary>
    /// Cancelled only by Dispose; it ends the loop, the pending receive and any send.
    /// </summary>
    private readonly CancellationTokenSource _kapat = new();
    /// <summary>
    /// Allows one send at a time, because ClientWebSocket permits only one outstanding send.
    /// </summary>
    private readonly SemaphoreSlim _yazmaKilidi = new(1, 1);

    private volatile bool _duraklat;
    private readonly object _donguKilidi = new();
    /// <summary>
    /// True while a loop task runs; it is read and written under _donguKilidi together with the
    /// pause check, so Baslat and the loop's exit cannot both miss each other.
    /// </summary>
    private bool _donguVar;
    private ClientWebSocket? _soket;
    /// <summary>
    /// Holds at most one waiting BaglanAsync call; either the read loop or the loop's finally block
    /// completes it.
    /// </summary>
    private TaskCompletionSource<KontrolMesaji>? _bekleyenYanit;

    public event Action<bool>? MarkaDurumuGeldi;

    public event Action? DurumDegisti;

    public AraciDurumu Durum { get; private set; }
    public string DurumMetni { get; private set; } = "Sunucuya bağlanılıyor…";

    public Uri Sunucu { get; }

    public string? MarkaKimligi { get; init; }
    public string? Rol { get; init; }

    /// <summary>Cihazın kimliği değiştiğinde (sunucu yenisini verdi) çağrılır.</summary>
    public event Action? KimlikDegisti;

    public event Action<string, string, string>? IstekGeldi;

    public AraciIstemcisi(MakineKimligi kimlik, Uri sunucu)
    {
        _kimlik = kimlik;
        Sunucu = sunucu;
        // With no current context, a plain SynchronizationContext is used, whose Post queues work
        // to the thread pool.
        _baglam = SynchronizationContext.Current ?? new SynchronizationContext();
    }

    public static Uri VarsayilanSunucu
    {
        get
        {
            var adres = Environment.GetEnvironmentVariable("OBNOVAN_SUNUCU");
            if (!string.IsNullOrWhiteSpace(adres) && Uri.TryCreate(adres.TrimEnd('/') + "/", UriKind.Absolute, out var deger))
                return deger;
            return new Uri("wss://destek.talvirio.example/");
        }
    }

    public void Baslat()
    {
        lock (_donguKilidi)
        {
            _duraklat = false;
            // A paused loop whose connection is still open just goes on; no second loop is started.
            if (_donguVar) return;
            _donguVar = true;
        }
        _ = Task.Run(DonguAsync);
    }

    public void Duraklat() => _duraklat = true;

    private async Task DonguAsync()
    {
        // The retry delay; kayitOldu resets it to 2 s after a successful registration, and each
        // failure doubles it: 2, 4, 8, 16, 30, 30…
        var bekleme = TimeSpan.FromSeconds(2);
        while (!_kapat.IsCancellationRequested)
        {
            DurumuBildir(AraciDurumu.Baglaniyor, "Sunucuya bağlanılıyor…");
            string sonDurum;
            try
            {
                using var soket = SoketKanali.YeniSoket();
                using var zaman = CancellationTokenSource.CreateLinkedTokenSource(_kapat.Token);
                // A timeout here is not caught by the filtered catch, because _kapat is not
                // cancelled, so it ends up as the "unreachable" text.
                zaman.CancelAfter(TimeSpan.FromSeconds(15));
                await soket.ConnectAsync(new Uri(Sunucu, "baglanti"), zaman.Token);
                // Published only after the connect succeeds, so YazAsync throws rather than
                // sending on an unopened socket.
                _soket = soket;
                await YazAsync(new KontrolMesaji
                {
                    Tur = KontrolTurleri.Kaydol, Id = _kimlik.Id,
                    Kanit = Convert.ToBase64String(_kimlik.Kanit),
                    Marka = MarkaKimligi, Rol = Rol,
                    Surum = typeof(AraciIstemcisi).Assembly.GetName().Version?.ToString(3)
                });

                sonDurum = await OkumaDongusuAsync(soket, () => bekleme = TimeSpan.FromSeconds(2));
            }
            catch (OperationCanceledException) when (_kapat.IsCancellationRequested)
            {
                break;
            }
            catch (Exception)
            {
                sonDurum = "Sunucuya ulaşılamıyor. İnternet bağlantınızı kontrol edin.";
            }
            finally
            {
                _soket = null;
                // Wakes a waiting BaglanAsync with an error right away instead of leaving it to
                // time out.
                _bekleyenYanit?.TrySetResult(new KontrolMesaji { Tur = KontrolTurleri.Hata, Mesaj = "Sunucu bağlantısı koptu. Biraz sonra tekrar deneyin." });
            }

            // While paused the loop ends instead of reconnecting, offline, so that no request is sent
            // on the closed socket; Baslat starts a new one.
            if (_kapat.IsCancellationRequested) return;
            DurumuBildir(AraciDurumu.Cevrimdisi, sonDurum);
            lock (_donguKilidi)
                if (_duraklat) { _donguVar = false; return; }
            try { await Task.Delay(bekleme, _kapat.Token); }
            catch (OperationCanceledException) { return; }
            bekleme = TimeSpan.FromSeconds(Math.Min(30, bekleme.TotalSeconds * 2));
        }
    }

    private async Task<string> OkumaDongusuAsync(ClientWebSocket soket, Action kayitOldu)
    {
        var tampon = new byte[4096];
        while (!_kapat.IsCancellationRequested)
        {
            var sonuc = await soket.ReceiveAsync(new ArraySegment<byte>(tampon), _kapat.Token);
            if (sonuc.MessageType == WebSocketMessageType.Close)
                return soket.CloseStatusDescription is { Length: > 0 } aciklama ? aciklama : "Sunucu bağlantıyı kapattı.";
            // Only a receive that is text and ends a message is parsed; anything else is skipped.
            if (!sonuc.EndOfMessage || sonuc.MessageType != WebSocketMessageType.Text) continue;

            var mesaj = KontrolMesaji.Oku(Encoding.UTF8.GetString(tampon, 0, sonuc.Count));
            if (mesaj is null) continue;

            switch (mesaj.Tur)
            {
                case KontrolTurleri.Kayitli:
                    // The new id is raised as an event only when SunucudanAl reports a change.
                    if (_kimlik.SunucudanAl(mesaj.Id))
                        _baglam.Post(_ => KimlikDegisti?.Invoke(), null);
                    kayitOldu();
                    if (MarkaKimligi is not null)
                    {
                        // A reply without a validity flag counts as invalid.
                        var gecerli = mesaj.MarkaGecerli ?? false;
                        _baglam.Post(_ => MarkaDurumuGeldi?.Invoke(gecerli), null);
                    }
                    DurumuBildir(AraciDurumu.Hazir, "Hazır");
                    break;
                case KontrolTurleri.Istek:
                    if (mesaj.Oturum is { } oturum && mesaj.Kimden is { } kimden)
                    {
                        var kip = mesaj.Kip;
                        _baglam.Post(_ => IstekGeldi?.Invoke(oturum, kimden, kip), null);
                    }
                    break;
                // The guarded case must come before the plain Hata case: with no request waiting,
                // only the two identity errors end the read loop, and their text becomes the
                // offline reason; other errors are ignored.
                case KontrolTurleri.Hata when _bekleyenYanit is null:
                    if (mesaj.Kod is HataKodlari.GecersizKimlik or HataKodlari.KimlikKullanimda)
                        return mesaj.Mesaj ?? "Sunucu bu bilgisayarın kimliğini kabul etmedi.";
                    break;
                case KontrolTurleri.Hata:
                case KontrolTurleri.Oturum:
                    // A reply of either kind completes the waiting BaglanAsync; with no waiter, an
                    // Oturum reply is dropped.
                    _bekleyenYanit?.TrySetResult(mesaj);
                    break;
            }
        }
        return "Kapatıldı.";
    }

    public async Task<KontrolMesaji> BaglanAsync(string hedef, string kip, CancellationToken iptal)
    {
        // Durum is only as fresh as the last posted update that has run on the context.
        if (Durum != AraciDurumu.Hazir)
            return new KontrolMesaji { Tur = KontrolTurleri.Hata, Mesaj = "Sunucuya bağlı değilsiniz. " + DurumMetni };

        // RunContinuationsAsynchronously keeps the caller's continuation off the receive loop when
        // the loop calls TrySetResult.
        var bekleyen = new TaskCompletionSource<KontrolMesaji>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Claims the slot atomically, so a second concurrent call gets an error instead of
        // overwriting the first waiter.
        if (Interlocked.CompareExchange(ref _bekleyenYanit, bekleyen, null) is not null)
            return new KontrolMesaji { Tur = KontrolTurleri.Hata, Mesaj = "Zaten bir bağlantı kuruluyor." };

        try
        {
            await YazAsync(new KontrolMesaji { Tur = KontrolTurleri.Baglan, Hedef = hedef, Kip = kip });
            // After 15 s WaitAsync throws TimeoutException, which is handled below; cancellation
            // through iptal reaches the caller as an exception.
            return await bekleyen.Task.WaitAsync(TimeSpan.FromSeconds(15), iptal);
        }
        catch (TimeoutException)
        {
            return new KontrolMesaji { Tur = KontrolTurleri.Hata, Mesaj = "Sunucu yanıt vermedi. Biraz sonra tekrar deneyin." };
        }
        finally
        {
            // Clears the slot only if it still holds this call's source.
            Interlocked.CompareExchange(ref _bekleyenYanit, null, bekleyen);
        }
    }

    private async Task YazAsync(KontrolMesaji mesaj)
    {
        // The socket is read once, before waiting on the lock.
        var soket = _soket ?? throw new WebSocketException("Bağlı değil.");
        await _yazmaKilidi.WaitAsync();
        try
        {
            await soket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(mesaj.Yaz())),
                WebSocketMessageType.Text, true, _kapat.Token);
        }
        finally
        {
            _yazmaKilidi.Release();
        }
    }

    private void DurumuBildir(AraciDurumu durum, string metin)
    {
        // Both values and the event change together on the context thread, so a handler never sees
        // one without the other.
        _baglam.Post(_ =>
        {
            Durum = durum;
            DurumMetni = metin;
            DurumDegisti?.Invoke();
        }, null);
    }

    public void Dispose()
    {
        _kapat.Cancel();
        // Abort breaks a pending ReceiveAsync so the loop can exit; errors from an already closed
        // socket are ignored.
        try { _soket?.Abort(); } catch { }
    }
}
