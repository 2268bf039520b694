using System.Net;
using System.Net.Sockets;
using System.Text;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Ortak.Tunel;
using Xunit;

namespace ObnoVan.Testler;

public class TunelUcuTestleri : IDisposable
{
    /// <summary>
    /// This is one shared limit for every awaited step, so a hung tunnel fails the test instead of
    /// blocking it.
    /// </summary>
    private static readonly TimeSpan Sure = TimeSpan.FromSeconds(20);
    private readonly TcpListener _hedef = new(IPAddress.Loopback, 0);
    private readonly TunelUcu _izleyen;
    private readonly TunelUcu _izlenen;
    private bool _izin = true;
    private bool _sonucuTut;
    private byte[]? _tutulanSonuc;

    public TunelUcuTestleri()
    {
        _hedef.Start();
        // Her ucun gönderdiği zarf doğrudan öbür ucun Isle'sine gider.
        _izleyen = new TunelUcu((tur, icerik) => { _izlenen!.Isle(tur, icerik); return Task.CompletedTask; }, () => false);
        _izlenen = new TunelUcu((tur, icerik) => { IzleyeneIlet(tur, icerik); return Task.CompletedTask; }, () => _izin);
    }

    /// <summary>İstenirse başarı yanıtı, ardından gelen zarfla art arda verilir: ikisi ağdan birlikte gelmiş gibi.</summary>
    private void IzleyeneIlet(byte tur, byte[] icerik)
    {
        // When _sonucuTut is set, the success reply is held back. It is then delivered immediately
        // before the next envelope, so both arrive back to back. This checks that the service's
        // first data is not lost in that case.
        if (_sonucuTut && tur == OturumTurleri.TunelSonuc) { _tutulanSonuc = icerik; return; }
        // The held reply is cleared before Isle is called, so it is delivered only once even if
        // Isle sends something again.
        if (_tutulanSonuc is { } sonuc) { _tutulanSonuc = null; _izleyen.Isle(OturumTurleri.TunelSonuc, sonuc); }
        _izleyen.Isle(tur, icerik);
    }

    public void Dispose()
    {
        _izleyen.Dispose();
        _izlenen.Dispose();
        _hedef.Stop();
    }

    /// <summary>Görev 20 saniyede bitmezse TimeoutException.</summary>
    private static async Task<T> Bekle<T>(Task<T> gorev) =>
        await Task.WhenAny(gorev, Task.Delay(Sure)) == gorev ? await gorev : throw new TimeoutException();

    private int HedefPort => ((IPEndPoint)_hedef.LocalEndpoint).Port;

    private static async Task<string> OkuAsync(NetworkStream akis, int n)
    {
        var b = new byte[n];
        for (var i = 0; i < n;)
        {
            var okunan = await Bekle(akis.ReadAsync(b, i, n - i));
            if (okunan == 0) break;
            i += okunan;
        }
        // When the stream closes early, the unfilled tail stays zero and is trimmed. Data that
        // really ends in NUL bytes would be trimmed too.
        return Encoding.ASCII.GetString(b).TrimEnd('\0');
    }

    [Fact]
    public async Task TunelGercekTcpBaglantisiniIkiYondeTasir()
    {
        var tanim = _izleyen.Ac(0, "127.0.0.1", HedefPort);

        using var istemci = new TcpClient();
        await istemci.ConnectAsync(IPAddress.Loopback, tanim.YerelPort);
        var istemciAkis = istemci.GetStream();
        await istemciAkis.WriteAsync(Encoding.ASCII.GetBytes("ping"), 0, 4);

        using var hizmet = await Bekle(_hedef.AcceptTcpClientAsync());
        var hizmetAkis = hizmet.GetStream();
        Assert.Equal("ping", await OkuAsync(hizmetAkis, 4));
        await hizmetAkis.WriteAsync(Encoding.ASCII.GetBytes("pong!"), 0, 5);
        Assert.Equal("pong!", await OkuAsync(istemciAkis, 5));
    }

    [Fact]
    public async Task OnceKonusanHizmetinIlkVerisiKaybolmaz()
    {
        // This must be set before Ac so the very first tunnel result is held.
        _sonucuTut = true;
        var tanim = _izleyen.Ac(0, "127.0.0.1", HedefPort);

        using var istemci = new TcpClient();
        await istemci.ConnectAsync(IPAddress.Loopback, tanim.YerelPort);
        using var hizmet = await Bekle(_hedef.AcceptTcpClientAsync());
        // The service speaks first while the client sends nothing.
        await hizmet.GetStream().WriteAsync(Encoding.ASCII.GetBytes("220 hazir"), 0, 9);
        Assert.Equal("220 hazir", await OkuAsync(istemci.GetStream(), 9));
    }

    [Fact]
    public async Task IzinYoksaTunelIzinMetniyleReddedilir()
    {
        // Permission is turned off before the connection, so the remote side's check sees false.
        _izin = false;
        var bildirim = new TaskCompletionSource<(string Metin, bool Hata)>();
        _izleyen.Bildirim += (metin, hata) => bildirim.TrySetResult((metin, hata));
        var tanim = _izleyen.Ac(0, "127.0.0.1", HedefPort);

        using var istemci = new TcpClient();
        await istemci.ConnectAsync(IPAddress.Loopback, tanim.YerelPort);
        var (metin, hataMi) = await Bekle(bildirim.Task);

        Assert.True(hataMi);
        Assert.Contains("Karşı taraf tünel izni vermedi.", metin);
        // Yerel bağlantı kapatılır ve hedefe hiç bağlanılmaz.
        Assert.Equal("", await OkuAsync(istemci.GetStream(), 1));
        Assert.False(_hedef.Pending());
    }
}
