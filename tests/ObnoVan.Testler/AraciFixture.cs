using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ObnoVan.Testler;

/// <summary>Aracı sunucu yerine geçen programı 127.0.0.1'de boş bir portta başlatır; testler bitince kapatır.</summary>
public sealed class AraciFixture : IDisposable
{
    private readonly Process _surec;

    public AraciFixture()
    {
        var kok = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(kok, "ObnoVan.sln"))) kok = Path.GetDirectoryName(kok)!;
        var proje = Path.Combine(kok, "stubs", "AraciSunucusu");
        var dll = Path.Combine(proje, "bin", "Debug", "net10.0", "AraciSunucusu.dll");
        if (!File.Exists(dll)) Calistir("build \"" + proje + "\"");

        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        var port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
        dinleyici.Stop();
        _surec = Calistir($"\"{dll}\" --urls http://127.0.0.1:{port}", bekle: false);
        Sunucu = new Uri($"ws://127.0.0.1:{port}/");
        for (var i = 0; ; i++)
        {
            try
            {
                using var deneme = new TcpClient();
                deneme.Connect(IPAddress.Loopback, port);
                break;
            }
            catch (SocketException) when (i < 300)
            {
                Thread.Sleep(100);
            }
        }
    }

    public Uri Sunucu { get; }

    private static Process Calistir(string arguman, bool bekle = true)
    {
        var surec = Process.Start(new ProcessStartInfo("dotnet", arguman) { UseShellExecute = false })!;
        if (bekle) surec.WaitForExit();
        return surec;
    }

    public void Dispose()
    {
        try { _surec.Kill(); } catch (InvalidOperationException) { }
        _surec.Dispose();
    }
}

[CollectionDefinition("Araci")]
public sealed class AraciKoleksiyonu : ICollectionFixture<AraciFixture>;
