using System.Net;
using System.Net.Sockets;
using System.Text;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Ortak.Tunel;
using Xunit;

namespace ObnoVan.Testler;

/// <summary>Aracı üzerinden kurulan oturumda izleyenin tüneli, izlenen taraftaki bir yerel TCP hizmetine.</summary>
[Collection("Araci")]
public sealed class TunelOturumTestleri(AraciFixture araci) : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, so HizmetPortu is only meaningful once the listener
    /// has started.
    /// </summary>
    private readonly TcpListener _hizmet = new(IPAddress.Loopback, 0);

    public void Dispose() => _hizmet.Stop();

    private int HizmetPortu => ((IPEndPoint)_hizmet.LocalEndpoint).Port;

    [Fact]
    public async Task TunelVeriyiIkiYondeTasir()
    {
        using var s = await PencereliOturum.KurAsync(araci.Sunucu, OturumIzinleri.Hepsi);
        // The listener starts before Ac, because the tunnel target port is read from it here.
        _hizmet.Start();
        var tanim = Tunel(s).Ac(0, "127.0.0.1", HizmetPortu);

        using var istemci = new TcpClient();
        await istemci.ConnectAsync(IPAddress.Loopback, tanim.YerelPort);
        await istemci.GetStream().WriteAsync(Encoding.ASCII.GetBytes("ping"), 0, 4);
        using var karsi = await TestUcu.Bekle(_hizmet.AcceptTcpClientAsync());
        Assert.Equal("ping", await OkuAsync(karsi.GetStream(), 4));
        await karsi.GetStream().WriteAsync(Encoding.ASCII.GetBytes("pong!"), 0, 5);
        Assert.Equal("pong!", await OkuAsync(istemci.GetStream(), 5));
    }

    [Fact]
    public async Task TunelIzniKaldirilincaYeniBaglantiIzinMetniyleReddedilir()
    {
        using var s = await PencereliOturum.KurAsync(araci.Sunucu, OturumIzinleri.Hepsi);
        _hizmet.Start();
        var tunel = Tunel(s);
        var tanim = tunel.Ac(0, "127.0.0.1", HizmetPortu);
        var uyari = new TaskCompletionSource<string>();
        // TrySetResult lets any later error notifications pass without throwing.
        tunel.Bildirim += (m, hata) => { if (hata) uyari.TrySetResult(m); };

        // Oturum çubuğundaki gibi, arayüz iş parçacığında.
        PencereliOturum.Arayuzde(() => s.Izlenen.IzinleriDegistir(OturumIzinleri.Hepsi & ~OturumIzinleri.Tunel));
        using var istemci = new TcpClient();
        await istemci.ConnectAsync(IPAddress.Loopback, tanim.YerelPort);

        Assert.Contains("Karşı taraf tünel izni vermedi.", await TestUcu.Bekle(uyari.Task));
        // Yerel bağlantı kapanır, hizmete hiç bağlanılmaz.
        Assert.Equal("", await OkuAsync(istemci.GetStream(), 1));
        // No pending connection shows that the refused tunnel never reached the service.
        Assert.False(_hizmet.Pending());
    }

    /// <summary>
    /// This reads the window's private field named "_tunel" by name, so renaming that field breaks
    /// these tests.
    /// </summary>
    private static TunelUcu Tunel(PencereliOturum s) => PencereliOturum.Alan<TunelUcu>(s.Pencere, "_tunel");

    /// <summary>En çok n bayt okur (akış kapanırsa daha az).</summary>
    private static async Task<string> OkuAsync(NetworkStream akis, int n)
    {
        var b = new byte[n];
        var i = 0;
        // The loop stops at n bytes or when ReadAsync returns 0 because the peer closed. An empty
        // result therefore means the connection closed without sending data.
        for (int okunan; i < n && (okunan = await TestUcu.Bekle(akis.ReadAsync(b, i, n - i))) > 0;) i += okunan;
        return Encoding.ASCII.GetString(b, 0, i);
    }
}
