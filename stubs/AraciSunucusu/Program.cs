// Ürünün aracı sunucusunun (broker) yerine geçen küçük sunucu. /baglanti'da kayıt ve bağlantı
// isteklerini yönlendirir, /oturum/{anahtar}'da iki tarafın oturum soketlerini eşleyip iletileri
// aktarır. Yalnızca --urls ile verilen adreste dinler; her şeyi bellekte tutar.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using ObnoVan.Ortak.Kimlik;
using ObnoVan.Ortak.Protokol;

namespace ObnoVan.AraciSunucusu;

internal static class Program
{
    private static void Main(string[] args)
    {
        var uygulama = WebApplication.CreateBuilder(args).Build();
        uygulama.UseWebSockets();
        var araci = new Araci();
        uygulama.Map("/baglanti", (RequestDelegate)araci.BaglantiAsync);
        uygulama.Map("/oturum/{anahtar}", (RequestDelegate)araci.OturumAsync);
        uygulama.Run();
    }
}

internal sealed class Araci
{
    private static readonly TimeSpan AnahtarOmru = TimeSpan.FromSeconds(60);

    private readonly object _kilit = new();
    // Kanıt (base64) → o kanıta verilen 9 haneli kısa kimlik.
    private readonly Dictionary<string, string> _kisaIdler = new();
    private readonly HashSet<string> _verilenler = new();
    private readonly List<Baglanti> _baglantilar = new();
    private readonly Dictionary<string, Oturum> _oturumlar = new();

    public async Task BaglantiAsync(HttpContext baglam)
    {
        if (!baglam.WebSockets.IsWebSocketRequest) { baglam.Response.StatusCode = 400; return; }
        var ben = new Baglanti(await baglam.WebSockets.AcceptWebSocketAsync());
        try
        {
            while (await ben.OkuAsync() is { } metin)
            {
                var mesaj = KontrolMesaji.Oku(metin);
                if (mesaj is null)
                    await ben.HataAsync(HataKodlari.BozukIleti, "Sunucu gönderilen iletiyi okuyamadı.");
                else if (mesaj.Tur == KontrolTurleri.Kaydol)
                    await KaydolAsync(ben, mesaj);
                else if (ben.KisaId is null)
                    await ben.HataAsync(HataKodlari.KayitGerekli, "Önce sunucuya kayıt olunmalı.");
                else if (mesaj.Tur == KontrolTurleri.Baglan)
                    await BaglanAsync(ben, mesaj);
                else
                    await ben.HataAsync(HataKodlari.BozukIleti, "Sunucu bu iletiyi tanımıyor.");
            }
        }
        finally
        {
            lock (_kilit) _baglantilar.Remove(ben);
        }
    }

    private async Task KaydolAsync(Baglanti ben, KontrolMesaji mesaj)
    {
        var kanit = new byte[32];
        string? kod = null;
        lock (_kilit)
        {
            _baglantilar.Remove(ben);
            ben.KisaId = null;
            var rol = string.IsNullOrEmpty(mesaj.Rol) ? null : mesaj.Rol;
            if (mesaj.Kanit is null || !Convert.TryFromBase64String(mesaj.Kanit, kanit, out var uzunluk) || uzunluk != 32)
                kod = HataKodlari.GecersizKimlik;
            else
            {
                var anahtar = Convert.ToBase64String(kanit);
                var yerel = DestekKimligi.IdUret(kanit);
                if (!_kisaIdler.TryGetValue(anahtar, out var kisa))
                {
                    // Kısa kimlik kanıttan türetilir, böylece sunucu yeniden başlasa da aynı kalır;
                    // çakışmada sıradaki boş sayı alınır.
                    var sayi = BitConverter.ToUInt64(SHA256.HashData(kanit)) % 900_000_000;
                    while (!_verilenler.Add(kisa = (100_000_000 + sayi).ToString()))
                        sayi = (sayi + 1) % 900_000_000;
                    _kisaIdler[anahtar] = kisa;
                }
                if (mesaj.Id is null || (mesaj.Id != yerel && mesaj.Id != kisa))
                    kod = HataKodlari.GecersizKimlik;
                else if (_baglantilar.Any(b => b.Rol == rol && b.Kanit != anahtar && (b.KisaId == mesaj.Id || b.YerelId == mesaj.Id)))
                    kod = HataKodlari.KimlikKullanimda;
                else
                {
                    (ben.Kanit, ben.KisaId, ben.YerelId, ben.Rol) = (anahtar, kisa, yerel, rol);
                    _baglantilar.Add(ben);
                }
            }
        }

        if (kod == HataKodlari.GecersizKimlik)
            await ben.HataAsync(kod, "Sunucu bu bilgisayarın kimliğini doğrulayamadı.");
        else if (kod == HataKodlari.KimlikKullanimda)
            await ben.HataAsync(kod, "Bu ID şu an başka bir bilgisayar tarafından kullanılıyor.");
        else
            await ben.GonderAsync(new KontrolMesaji
            {
                Tur = KontrolTurleri.Kayitli, Id = ben.KisaId,
                // Lisans sunucusunun yerine geçemez: verilen her marka geçersiz sayılır.
                MarkaGecerli = mesaj.Marka is null ? null : false
            });
    }

    private async Task BaglanAsync(Baglanti ben, KontrolMesaji mesaj)
    {
        var hedef = mesaj.Hedef;
        Baglanti? karsi = null;
        var anahtar = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var kendisi = hedef == ben.KisaId || hedef == ben.YerelId;
        lock (_kilit)
        {
            if (!kendisi)
            {
                var adaylar = _baglantilar.Where(b => b.KisaId == hedef || b.YerelId == hedef).ToList();
                // Gözetimsiz istek önce hedefin gözetimsiz rollü bağlantısına, yoksa düz bağlantısına gider.
                karsi = (mesaj.Kip == KontrolRolleri.Gozetimsiz ? adaylar.LastOrDefault(b => b.Rol == KontrolRolleri.Gozetimsiz) : null)
                    ?? adaylar.LastOrDefault(b => b.Rol is null);
            }
            if (karsi is not null)
                _oturumlar[anahtar] = new Oturum([ben.KisaId!, ben.YerelId!], [karsi.KisaId!, karsi.YerelId!]);
        }

        if (kendisi)
        {
            await ben.HataAsync(HataKodlari.KendineBaglanma, "Kendi bilgisayarınıza bağlanamazsınız.");
            return;
        }
        var ulasti = karsi is not null && await karsi.GonderAsync(new KontrolMesaji
        {
            Tur = KontrolTurleri.Istek, Oturum = anahtar, Kimden = ben.KisaId, Kip = mesaj.Kip
        });
        if (!ulasti)
        {
            lock (_kilit) _oturumlar.Remove(anahtar);
            await ben.HataAsync(HataKodlari.HedefCevrimdisi, "Bu ID'ye sahip bilgisayar şu an çevrimdışı.");
            return;
        }
        _ = SureDolundugundaAsync(anahtar);
        await ben.GonderAsync(new KontrolMesaji { Tur = KontrolTurleri.Oturum, Oturum = anahtar });
    }

    private async Task SureDolundugundaAsync(string anahtar)
    {
        await Task.Delay(AnahtarOmru);
        Oturum? oturum;
        lock (_kilit)
        {
            // İki taraf da katıldıysa anahtar çoktan silinmiştir.
            if (!_oturumlar.Remove(anahtar, out oturum)) return;
        }
        oturum.Bitti.TrySetResult();
    }

    public async Task OturumAsync(HttpContext baglam)
    {
        if (!baglam.WebSockets.IsWebSocketRequest) { baglam.Response.StatusCode = 400; return; }
        var anahtar = (string?)baglam.Request.RouteValues["anahtar"] ?? "";
        var id = baglam.Request.Query["id"].ToString();
        Oturum? oturum;
        bool ilk;
        lock (_kilit)
        {
            // Anahtar yalnızca verildiğinde adı geçen iki kimliğe, her birine bir kez açılır.
            var taraf = _oturumlar.TryGetValue(anahtar, out oturum) ? oturum.Bekleyenler.Find(t => t.Contains(id)) : null;
            if (oturum is null || taraf is null) { baglam.Response.StatusCode = 404; return; }
            ilk = oturum.Bekleyenler.Count == 2;
            oturum.Bekleyenler.Remove(taraf);
            if (oturum.Bekleyenler.Count == 0) _oturumlar.Remove(anahtar);
        }

        using var soket = await baglam.WebSockets.AcceptWebSocketAsync();
        if (ilk)
        {
            // İlk gelenin soketi karşı taraf katılana dek okunmaz, böylece gönderdikleri kaybolmaz.
            oturum.Ilk.SetResult(soket);
            await oturum.Bitti.Task;
            return;
        }
        try
        {
            var karsi = await oturum.Ilk.Task;
            using var bitir = new CancellationTokenSource();
            await Task.WhenAll(AktarAsync(soket, karsi, bitir), AktarAsync(karsi, soket, bitir));
        }
        finally
        {
            oturum.Bitti.TrySetResult();
        }
    }

    /// <summary>Kaynaktan gelen parçaları ileti sınırlarını koruyarak hedefe aktarır; kaynak kapanınca hedefi kapatır.</summary>
    private static async Task AktarAsync(WebSocket kaynak, WebSocket hedef, CancellationTokenSource bitir)
    {
        var tampon = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var sonuc = await kaynak.ReceiveAsync(tampon.AsMemory(), bitir.Token);
                if (sonuc.MessageType == WebSocketMessageType.Close) break;
                await hedef.SendAsync(tampon.AsMemory(0, sonuc.Count), sonuc.MessageType, sonuc.EndOfMessage, bitir.Token);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }

        // Bir yön bitince öbür yöne kapanış için en çok beş saniye kalır; sonra iki soket de düşürülür.
        bitir.CancelAfter(TimeSpan.FromSeconds(5));
        try { await hedef.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, bitir.Token); }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    }
}

/// <summary>/baglanti üzerindeki bir istemci; kayıt olunca kimlikleri dolar.</summary>
internal sealed class Baglanti(WebSocket soket)
{
    private readonly SemaphoreSlim _yazmaKilidi = new(1, 1);

    public string? Kanit, KisaId, YerelId, Rol;

    /// <summary>Bir metin iletisini okur; kapanınca null, ikili ya da 4096 baytı aşan iletide boş metin döner.</summary>
    public async Task<string?> OkuAsync()
    {
        var tampon = new byte[4096];
        var dolu = 0;
        var bozuk = false;
        try
        {
            while (true)
            {
                var sonuc = await soket.ReceiveAsync(tampon.AsMemory(dolu), CancellationToken.None);
                if (sonuc.MessageType == WebSocketMessageType.Close) return null;
                dolu += sonuc.Count;
                if (sonuc.MessageType != WebSocketMessageType.Text) bozuk = true;
                if (sonuc.EndOfMessage) return bozuk ? "" : Encoding.UTF8.GetString(tampon, 0, dolu);
                if (dolu == tampon.Length) (bozuk, dolu) = (true, 0);
            }
        }
        catch (WebSocketException)
        {
            return null;
        }
    }

    public Task HataAsync(string kod, string metin) =>
        GonderAsync(new KontrolMesaji { Tur = KontrolTurleri.Hata, Kod = kod, Mesaj = metin });

    /// <summary>İletiyi gönderir; soket artık kullanılamıyorsa false döner.</summary>
    public async Task<bool> GonderAsync(KontrolMesaji mesaj)
    {
        await _yazmaKilidi.WaitAsync();
        try
        {
            await soket.SendAsync(Encoding.UTF8.GetBytes(mesaj.Yaz()), WebSocketMessageType.Text, true, CancellationToken.None);
            return true;
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
        finally
        {
            _yazmaKilidi.Release();
        }
    }
}

/// <summary>Verilmiş bir oturum anahtarı: henüz katılmamış tarafların kimlikleri (kısa, yerel).</summary>
internal sealed class Oturum(string[] isteyen, string[] hedef)
{
    public List<string[]> Bekleyenler { get; } = [isteyen, hedef];
    public TaskCompletionSource<WebSocket> Ilk { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public TaskCompletionSource Bitti { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}
