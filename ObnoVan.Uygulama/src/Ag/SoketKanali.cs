/*
 * Wraps one ClientWebSocket as an IHamKanal. Each outgoing buffer is sent as a single binary
 * message, and incoming fragments are put back together into whole messages, up to 4 MiB. AcAsync
 * connects to a session path under the server URI and turns connection failures into KanalHatasi.
 * Dispose closes the socket on a background task.
 */
using System.Net.Http;
using System.Net.WebSockets;
using ObnoVan.Ortak.Guvenlik;

namespace ObnoVan.Uygulama.Ag;

/// <summary>
/// Tek oturum soketini (<see cref="IHamKanal"/>) tam iletiler halinde okuyan/yazan ve
/// kapatılınca soketi temizleyen sarmalayıcı.
/// </summary>
internal sealed class SoketKanali : IHamKanal, IDisposable
{
    /// <summary>
    /// 4 × 1024 × 1024 = 4,194,304 bytes; a message of exactly this size is allowed, one byte more
    /// throws.
    /// </summary>
    private const long EnBuyukIletiBoyutu = 4 * 1024 * 1024;

    private ClientWebSocket _soket;
    public SoketKanali(ClientWebSocket soket) => _soket = soket;

    public Task GonderAsync(ReadOnlyMemory<byte> ileti, CancellationToken iptal) =>
        _soket.SendAsync(new ArraySegment<byte>(ileti.ToArray()), WebSocketMessageType.Binary, endOfMessage: true, iptal);

    public async Task<byte[]?> AlAsync(CancellationToken iptal)
    {
        // Each receive reads at most 64 KiB, so a 200 KiB message takes at least four receives.
        var tampon = new byte[65536];
        using var akis = new MemoryStream();
        try
        {
            while (true)
            {
                var sonuc = await _soket.ReceiveAsync(new ArraySegment<byte>(tampon), iptal);
                if (sonuc.MessageType == WebSocketMessageType.Close)
                    return null;

                akis.Write(tampon, 0, sonuc.Count);
                if (akis.Length > EnBuyukIletiBoyutu)
                    throw new KanalHatasi("Karşı taraftan çok büyük bir ileti geldi.");

                if (sonuc.EndOfMessage)
                    return akis.ToArray();
            }
        }
        catch (WebSocketException)
        {
            return null;
        }
    }

    public static async Task<SoketKanali> AcAsync(Uri sunucu, string anahtar, string benimId, CancellationToken iptal)
    {
        var soket = YeniSoket();
        try
        {
            // The relative path is resolved against sunucu by Uri rules: a base ending in a slash
            // keeps its last segment, and one without it loses it.
            await soket.ConnectAsync(new Uri(sunucu, $"oturum/{Uri.EscapeDataString(anahtar)}?id={benimId}"), iptal);
        }
        catch (Exception ex) when (ex is WebSocketException or HttpRequestException)
        {
            // The socket is disposed here because the caller never receives it.
            soket.Dispose();
            throw new KanalHatasi("Oturum kanalı açılamadı. İnternet bağlantınızı kontrol edin.");
        }
        return new SoketKanali(soket);
    }

    public static ClientWebSocket YeniSoket() => new()
    {
        Options = { KeepAliveInterval = TimeSpan.FromSeconds(5) }
    };

    public void Dispose()
    {
        // The close handshake runs in the background so Dispose returns at once; it is tried only
        // while the socket is Open, is limited to 2 seconds, and the socket is disposed either
        // way.
        _ = Task.Run(async () =>
        {
            try
            {
                if (_soket.State == WebSocketState.Open)
                {
                    using var zaman = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await _soket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", zaman.Token);
                }
            }
            catch { }
            finally { _soket.Dispose(); }
        });
    }
}
