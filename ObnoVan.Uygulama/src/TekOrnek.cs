using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ObnoVan.Uygulama;

/// <summary>
/// Her ID eki için tek kopya. Tutuş, ekten (ve kullanıcıdan) türetilen bir 127.0.0.1 portunu
/// dinlemektir: işletim sistemi bir portu tek dinleyiciye verdiği için bu, Windows'ta da Mono'da
/// da süreçler arasında geçerlidir (Mono'nun adlı Mutex'i yalnız süreç içidir). İkinci kopya bu
/// porta bağlanıp ilk kopyadan kendini göstermesini ister.
/// </summary>
internal static class TekOrnek
{
    private const string Imza = "ObnoVan";
    private const string GosterKomutu = "goster";

    private static int _port;
    private static TcpListener? _dinleyici;

    /// <summary>İkinci bir başlatma bu kopyanın görünmesini istedi (arka plan iş parçacığında).</summary>
    public static event Action? GosterIstendi;

    /// <summary>Bu ekin tutuşunu alır; başka bir kopya tutuyorsa false.</summary>
    public static bool Al(string? ek)
    {
        _port = Port(ek);
        return Dinle();
    }

    /// <summary>Tutuşu bırakır (yönetici olarak açılan kopya alabilsin diye).</summary>
    public static void Birak()
    {
        _dinleyici?.Stop();
        _dinleyici = null;
    }

    /// <summary>Bırakılan tutuşu geri alır; alınamazsa (başka kopya almışsa) tutuşsuz sürer.</summary>
    public static void GeriAl()
    {
        if (_dinleyici is null && _port != 0) Dinle();
    }

    /// <summary>Tutuşu alan kopyadan kendini göstermesini ister. Karşıdaki ObnoVan değilse ya da
    /// yanıt vermezse false.</summary>
    public static bool GosterIste(string? ek)
    {
        try
        {
            using var istemci = new TcpClient();
            if (!istemci.ConnectAsync(IPAddress.Loopback, Port(ek)).Wait(2000)) return false;
            var akis = istemci.GetStream();
            akis.ReadTimeout = 2000;
            var okuyucu = new StreamReader(akis, Encoding.ASCII);
            if (okuyucu.ReadLine() != Imza) return false;
            var komut = Encoding.ASCII.GetBytes(GosterKomutu + "\n");
            akis.Write(komut, 0, komut.Length);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Kayıtlı (dinamik olmayan) port aralığında, kullanıcı ve ekten türetilen port:
    /// aynı makinedeki iki kullanıcı ya da iki ek birbirini tutmaz.</summary>
    private static int Port(string? ek)
    {
        // FNV-1a, so the value is the same in every process (string.GetHashCode is not guaranteed to be).
        var metin = "ObnoVan|" + Environment.UserName + "|" + ek;
        var ozet = 2166136261u;
        foreach (var c in metin) ozet = (ozet ^ c) * 16777619u;
        return 20000 + (int)(ozet % 12000);
    }

    private static bool Dinle()
    {
        var dinleyici = new TcpListener(IPAddress.Loopback, _port);
        try { dinleyici.Start(); }
        catch (SocketException) { return false; }
        _dinleyici = dinleyici;
        _ = Task.Run(() => KabulEtAsync(dinleyici));
        return true;
    }

    private static async Task KabulEtAsync(TcpListener dinleyici)
    {
        while (true)
        {
            TcpClient istemci;
            // Stop (Birak) ends the loop through the exception it causes.
            try { istemci = await dinleyici.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => KonusAsync(istemci));
        }
    }

    private static async Task KonusAsync(TcpClient istemci)
    {
        try
        {
            using (istemci)
            {
                var akis = istemci.GetStream();
                var imza = Encoding.ASCII.GetBytes(Imza + "\n");
                await akis.WriteAsync(imza, 0, imza.Length);
                var okuyucu = new StreamReader(akis, Encoding.ASCII);
                // The caller closes first, so its side (not this listening port) keeps TIME_WAIT
                // and GeriAl can bind the port again at once.
                var satir = await okuyucu.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
                if (satir == GosterKomutu) GosterIstendi?.Invoke();
                await okuyucu.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(5));
            }
        }
        catch (Exception) { }
    }
}
