/*
 * Runs one live session over a secure channel. Outgoing messages go into an unbounded queue that a
 * single sender loop drains one at a time, and a reader loop raises IletiGeldi for each incoming
 * message until it gets a close message, a closed connection or an error. OkumayaBasla starts both
 * loops; anything queued before that waits. Every ending is posted to the SynchronizationContext
 * captured at construction and goes through Bitir, which acts only on its first call. It completes
 * the queue, may send a close message, then cancels the shared token and disposes both channels in
 * the background.
 */
using System.Text;
using System.Threading.Channels;
using ObnoVan.Ortak.Guvenlik;
using ObnoVan.Ortak.Protokol;

namespace ObnoVan.Uygulama.Ag;

/// <summary>
/// Güvenli bir kanal üzerinde akış iletilerini değiş tokuş eden canlı oturum: giden iletiler
/// sıraya alınır ve ardı ardına gönderilir, gelen iletiler <c>IletiGeldi</c> olarak yayımlanır.
/// Oturumun bitişi, oluşturulduğu <see cref="SynchronizationContext"/> üzerinden bildirilir.
/// </summary>
internal sealed class AktifOturum
{
    private readonly SoketKanali _ham;
    private readonly GuvenliKanal _kanal;
    /// <summary>
    /// A receive that may already be in flight when the session is created; OkumaAsync awaits it
    /// once before it starts calling _kanal.AlAsync, so that message is not lost.
    /// </summary>
    private readonly Task<(byte Tur, byte[] Icerik)?>? _bekleyenOkuma;
    /// <summary>
    /// Both loops use this one token; Bitir cancels it only after any close message has been
    /// attempted.
    /// </summary>
    private readonly CancellationTokenSource _okumaIptali;
    private readonly SynchronizationContext _senkronizasyon;
    private readonly Channel<(byte Tur, byte[] Icerik, TaskCompletionSource? Bitti)> _giden;
    /// <summary>
    /// Is 0 while the session runs and 1 after Bitir; Interlocked.Exchange makes sure concurrent
    /// calls from either loop or the owner end the session once.
    /// </summary>
    private int _bitti;
    private Task _gonderici;

    public AktifOturum(
        SoketKanali ham,
        GuvenliKanal kanal,
        string karsiId,
        bool izleyenMi,
        Task<(byte Tur, byte[] Icerik)?>? bekleyenOkuma,
        CancellationTokenSource okumaIptali)
    {
        _ham = ham;
        _kanal = kanal;
        _bekleyenOkuma = bekleyenOkuma;
        _okumaIptali = okumaIptali;
        // A plain SynchronizationContext posts callbacks to the thread pool, so without a current
        // context, Bitir and Bitti run off the creating thread.
        _senkronizasyon = SynchronizationContext.Current ?? new SynchronizationContext();
        KarsiId = karsiId;
        IzleyenMi = izleyenMi;
        Baslangic = Saat.Simdi;
        Izinler = OturumIzinleri.Hepsi;
        _giden = Channel.CreateUnbounded<(byte, byte[], TaskCompletionSource?)>(
            new UnboundedChannelOptions { SingleReader = true });
        // A completed placeholder so Bitir can wait on _gonderici even if OkumayaBasla never ran.
        _gonderici = Task.CompletedTask;
    }

    public string KarsiId { get; }
    public bool IzleyenMi { get; }

    public bool Gozetimsiz { get; init; }
    public string GuvenlikKodu => _kanal.GuvenlikKodu;
    public DateTimeOffset Baslangic { get; }
    public OturumIzinleri Izinler { get; set; }

    public event Action<string>? Bitti;
    public event Action<byte, byte[]>? IletiGeldi;

    /// <summary>
    /// The message is silently dropped once Bitir has completed the writer.
    /// </summary>
    public void Gonder(byte tur, byte[] icerik) =>
        _giden.Writer.TryWrite((tur, icerik, null));

    /// <summary>
    /// İletiyi sıraya alır; dönen görev, ileti kanala yazılınca (ya da gönderici durunca) tamamlanır.
    /// Oturum zaten bitmişse hemen tamamlanmış bir görev döner.
    /// </summary>
    public Task GonderBekleAsync(byte tur, byte[] icerik)
    {
        // Stops code awaiting the returned task from running inline on the sender loop when
        // TrySetResult fires.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // A failed write means the session has ended, and nothing would ever set tcs.
        if (!_giden.Writer.TryWrite((tur, icerik, tcs)))
            return Task.CompletedTask;
        return tcs.Task;
    }

    /// <summary>
    /// Giden ve gelen döngülerini başlatır.
    /// </summary>
    internal void OkumayaBasla()
    {
        _gonderici = Task.Run(GondericiAsync);
        _ = Task.Run(OkumaAsync);
    }

    private async Task GondericiAsync()
    {
        try
        {
            // Ends once the writer is completed and the queue is empty, or throws when the token
            // is cancelled.
            await foreach (var (tur, icerik, bitti) in _giden.Reader.ReadAllAsync(_okumaIptali.Token))
            {
                try
                {
                    await _kanal.GonderAsync(tur, icerik, _okumaIptali.Token);
                }
                finally
                {
                    // Runs whether or not the send threw, so a finished GonderBekleAsync task does
                    // not mean the message was delivered.
                    bitti?.TrySetResult();
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // Posted so Bitir runs on the captured context; karsiyaBildir is false because the
            // channel can no longer send.
            _senkronizasyon.Post(_ => Bitir("Bağlantı koptu (gönderilemedi).", karsiyaBildir: false), null);
        }
        finally
        {
            // Tamamlanamayan bir gonder (kanal dustu/Bitir atladi) bekleyen cagrani sonsuza dek
            // bekletmesin — her durumda cozumlenmis kabul edilir.
            while (_giden.Reader.TryRead(out var artan))
                artan.Bitti?.TrySetResult();
        }
    }

    private async Task OkumaAsync()
    {
        try
        {
            var bekleme = _bekleyenOkuma;
            while (true)
            {
                var mesaj = bekleme is not null ? await bekleme : await _kanal.AlAsync(_okumaIptali.Token);
                // The pending read is used only in the first pass of the loop.
                bekleme = null;
                // A null message means the connection closed without a close message.
                if (mesaj is null)
                {
                    _senkronizasyon.Post(_ => Bitir("Bağlantı koptu.", karsiyaBildir: false), null);
                    return;
                }

                if (mesaj.Value.Tur == OturumTurleri.Kapat)
                {
                    // The close payload is read as UTF-8 text; if it is empty, a default reason is
                    // used instead.
                    string sebep = mesaj.Value.Icerik.Length > 0
                        ? Encoding.UTF8.GetString(mesaj.Value.Icerik)
                        : "Karşı taraf bağlantıyı kesti.";
                    _senkronizasyon.Post(_ => Bitir(sebep, karsiyaBildir: false), null);
                    return;
                }

                // Abonelerin attığı istisnalar okuma döngüsünü durdurmasın diye yutulur.
                try { IletiGeldi?.Invoke(mesaj.Value.Tur, mesaj.Value.Icerik); } catch (Exception) { }
            }
        }
        catch (OperationCanceledException) { }
        catch (KanalHatasi hata)
        {
            string sebep = hata.Message;
            _senkronizasyon.Post(_ => Bitir(sebep, karsiyaBildir: false), null);
        }
        catch (Exception)
        {
            _senkronizasyon.Post(_ => Bitir("Bağlantı beklenmedik biçimde kapandı.", karsiyaBildir: false), null);
        }
    }

    public void Bitir(string sebep, bool karsiyaBildir = true)
    {
        // Only the first caller gets past here; later calls return at once.
        if (Interlocked.Exchange(ref _bitti, 1) == 1)
            return;

        // Stops new messages but lets the sender loop finish what is already queued.
        _giden.Writer.TryComplete();
        _ = Task.Run(async () =>
        {
            if (karsiyaBildir)
            {
                // Waits up to 1 second for queued messages to go out, so the close message follows
                // them; a timeout or error is ignored.
                try { await _gonderici.WaitAsync(TimeSpan.FromSeconds(1)); } catch { }
                try
                {
                    using var zaman = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await _kanal.GonderAsync(OturumTurleri.Kapat, Encoding.UTF8.GetBytes("Karşı taraf bağlantıyı kesti."), zaman.Token);
                }
                catch { }
            }
            // After cancelling, the reader loop leaves through OperationCanceledException without
            // posting Bitir again.
            _okumaIptali.Cancel();
            _ham.Dispose();
            _kanal.Dispose();
        });
        // Raised right away on the calling thread, before the background close and dispose finish.
        Bitti?.Invoke(sebep);
    }
}
