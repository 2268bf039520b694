using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xunit;

namespace ObnoVan.Testler;

/// <summary>Aracı sunucu yerine geçen programı 127.0.0.1'de boş bir portta başlatır; testler bitince kapatır.</summary>
public sealed class AraciFixture : IDisposable
{
    private readonly Process _surec;

    static AraciFixture()
    {
        User32Yukle();
        // Mono'nun WindowsFormsSynchronizationContext'leri, ilk kurulanın iş parçacığındaki tek bir denetime
        // gönderir. O ilk kurulum, sürekli pompalayan bu iş parçacığında olur; testlerin pencereleri başka
        // iş parçacıklarında kapanıp gitse de olaylar işlenmeye devam eder.
        var hazir = new ManualResetEventSlim();
        new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
            hazir.Set();
            System.Windows.Forms.Application.Run();
        }) { IsBackground = true, Name = "Test arayüzü" }.Start();
        hazir.Wait();
    }

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string yol, int bayrak);

    /// <summary>
    /// xunit derlemeleri gölge kopyadan yükler; Mono user32 yer tutucusunu orada bulamaz. Test klasöründeki
    /// libuser32.so önceden yüklenir (RTLD_NOW | RTLD_GLOBAL), Mono'nun "libuser32.so" araması da onu bulur.
    /// </summary>
    internal static void User32Yukle() => dlopen(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libuser32.so"), 0x102);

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
