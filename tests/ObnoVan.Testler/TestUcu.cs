/*
 * Builds a test endpoint registered with the broker, wired the way the main window wires one: a
 * fresh machine identity, a broker client, a wrong-password limiter and a session manager that
 * receives the broker's incoming requests. KurAsync starts the client and polls until it is Hazir.
 * The remaining helpers await the next session, build a broker-free session over an in-memory
 * channel, and bound waits with timeouts.
 */
using System.Net.WebSockets;
using ObnoVan.Ortak.Guvenlik;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Uygulama.Ag;
using Xunit;

namespace ObnoVan.Testler;

/// <summary>Aracıya kayıtlı bir uç: programın kendi MakineKimligi, AraciIstemcisi ve OturumYoneticisi'si, AnaPencere'deki gibi bağlanır.</summary>
internal sealed class TestUcu : IDisposable
{
    private TestUcu(MakineKimligi kimlik, AraciIstemcisi araci, OturumYoneticisi oturumlar, YanlisParolaSiniri sinir)
    {
        (Kimlik, Araci, Oturumlar, Sinir) = (kimlik, araci, oturumlar, sinir);
    }

    public MakineKimligi Kimlik { get; }
    public AraciIstemcisi Araci { get; }
    public OturumYoneticisi Oturumlar { get; }
    public YanlisParolaSiniri Sinir { get; }
    public string Parola { get; set; } = "123456";

    /// <summary>Bağlamsız bir iş parçacığında kurulur (olaylar iş parçacığı havuzunda çalışır) ve Hazır olana dek beklenir.</summary>
    public static async Task<TestUcu> KurAsync(Uri sunucu, Func<OturumIzinleri?>? onay = null)
    {
        var uc = await Task.Run(() =>
        {
            var kimlik = MakineKimligi.Oku("test-" + Guid.NewGuid().ToString("N"));
            var araci = new AraciIstemcisi(kimlik, sunucu);
            var sinir = new YanlisParolaSiniri(TimeProvider.System);
            TestUcu? u = null;
            // The password callback reads through u, which is assigned a few lines later, so a
            // test can change Parola at any time before a connection.
            var oturumlar = new OturumYoneticisi(araci, kimlik, () => u!.Parola, () => { }, sinir,
                (_, _, _) => Task.FromResult(onay is null ? OturumIzinleri.Varsayilan : onay()));
            araci.IstekGeldi += oturumlar.IstekGeldi;
            u = new TestUcu(kimlik, araci, oturumlar, sinir);
            araci.Baslat();
            return u;
        });
        // Polls every 50 ms for at most 200 rounds, about 10 seconds, before asserting Hazir.
        for (var i = 0; i < 200 && uc.Araci.Durum != AraciDurumu.Hazir; i++) await Task.Delay(50);
        Assert.Equal(AraciDurumu.Hazir, uc.Araci.Durum);
        return uc;
    }

    /// <summary>Bu uçta başlayacak bir sonraki oturum.</summary>
    public Task<AktifOturum> SonrakiOturum()
    {
        var tcs = new TaskCompletionSource<AktifOturum>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Each call adds a handler that stays subscribed; TrySetResult lets only the first session
        // complete the task.
        Oturumlar.OturumBasladi += o => tcs.TrySetResult(o);
        return tcs.Task;
    }

    /// <summary>Aracısız bir oturum: güvenli kanalın bir ucu, programın kendi AktifOturum'u ile.</summary>
    public static AktifOturum BellekOturumu(GuvenliKanal kanal, bool izleyenMi) =>
        new(new SoketKanali(new ClientWebSocket()), kanal, izleyenMi ? "987654321" : "1234567890", izleyenMi, null, new CancellationTokenSource());

    public static CancellationToken Zaman(int saniye = 30) => new CancellationTokenSource(TimeSpan.FromSeconds(saniye)).Token;

    /// <summary>Görevi en çok verilen süre bekler; süre dolarsa test düşer.</summary>
    public static async Task<T> Bekle<T>(Task<T> gorev, int saniye = 20)
    {
        // WhenAny returns the delay task if time runs out first, so Assert.Same fails the test.
        Assert.Same(gorev, await Task.WhenAny(gorev, Task.Delay(TimeSpan.FromSeconds(saniye))));
        return await gorev;
    }

    public void Dispose()
    {
        // Ends any active session without notifying the peer, then closes the broker connection.
        Oturumlar.Aktif?.Bitir("Test bitti.", karsiyaBildir: false);
        Araci.Dispose();
    }
}
