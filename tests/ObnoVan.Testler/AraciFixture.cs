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

    /// <summary>Testler boyunca açık kalan X bağlantısı.</summary>
    private static readonly IntPtr XBaglantisi;

    static AraciFixture()
    {
        User32Yukle();
        // xvfb-run'ın Xvfb'si -noreset olmadan çalışır: son istemci ayrılınca sunucu sıfırlanır ve o sırada
        // açılan bağlantı reddedilir. libgdiplus'un kısa ömürlü bağlantısından hemen sonra Mono ekranı
        // açamıyordu. Açık kalan bu bağlantı sıfırlamayı önler; süren bir sıfırlamanın bitmesi beklenir.
        for (var i = 0; i < 100 && (XBaglantisi = XOpenDisplay(IntPtr.Zero)) == IntPtr.Zero; i++) Thread.Sleep(100);
        // Mono'nun WindowsFormsSynchronizationContext'leri, ilk kurulanın iş parçacığındaki tek bir denetime
        // gönderir. O ilk kurulum, sürekli pompalayan bu iş parçacığında olur; testlerin pencereleri de burada
        // kurulur.
        var hazir = new ManualResetEventSlim();
        Exception? hata = null;
        new Thread(() =>
        {
            // Test sunucusu bu iş parçacığındaki hatayı yutar; bekleyen kurucuya taşınır.
            try { SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext()); }
            catch (Exception ex) { hata = ex; }
            hazir.Set();
            if (hata is null) System.Windows.Forms.Application.Run();
        }) { IsBackground = true, Name = "Test arayüzü" }.Start();
        hazir.Wait();
        if (hata is not null) throw new InvalidOperationException("Test arayüzü kurulamadı.", hata);
    }

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(IntPtr ekran);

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
