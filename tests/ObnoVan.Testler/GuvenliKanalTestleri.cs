using System.Text.RegularExpressions;
using System.Threading.Channels;
using ObnoVan.Ortak.Guvenlik;
using Xunit;

namespace ObnoVan.Testler;

public class GuvenliKanalTestleri
{
    /// <summary>
    /// Each read creates a new source, so every use gets its own 20-second limit.
    /// </summary>
    private static CancellationToken Zaman => new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;

    private static async Task<(GuvenliKanal Izleyen, GuvenliKanal Izlenen)> KurAsync(
        BellekKanali izleyen, BellekKanali izlenen, string izleyenParolasi, string izlenenParolasi)
    {
        var v = GuvenliKanal.IzleyenOlarakKurAsync(izleyen, "1234567890", "987654321", "oturum-1", izleyenParolasi, Zaman);
        var w = GuvenliKanal.IzlenenOlarakKurAsync(izlenen, "1234567890", "987654321", "oturum-1", izlenenParolasi, Zaman);
        // Both handshakes are started before either is awaited, because each side needs the
        // other's frames to finish.
        return (await v, await w);
    }

    [Fact]
    public async Task IkiUcAyniKoduBulurVeIkiYondeKonusur()
    {
        var (a, b) = BellekKanali.Cift();
        // Kullanıcının boşlukla yazdığı parola üretilen parolayla aynı sayılır.
        var (v, w) = await KurAsync(a, b, "123 456", "123456");

        // The security code is exactly six digits, and both ends must show the same one.
        Assert.Matches(new Regex("^[0-9]{6}$"), v.GuvenlikKodu);
        Assert.Equal(v.GuvenlikKodu, w.GuvenlikKodu);
        await v.GonderAsync(16, [1, 2, 3]);
        await w.GonderAsync(1);
        var gelenW = await w.AlAsync(Zaman);
        var gelenV = await v.AlAsync(Zaman);
        Assert.Equal(16, gelenW!.Value.Tur);
        Assert.Equal(new byte[] { 1, 2, 3 }, gelenW.Value.Icerik);
        Assert.Equal(1, gelenV!.Value.Tur);
        Assert.Empty(gelenV.Value.Icerik);
    }

    [Fact]
    public async Task YanlisParolaIkiTaraftaParolaHatasi()
    {
        var (a, b) = BellekKanali.Cift();
        var v = GuvenliKanal.IzleyenOlarakKurAsync(a, "1234567890", "987654321", "oturum-1", "111111", Zaman);
        var w = GuvenliKanal.IzlenenOlarakKurAsync(b, "1234567890", "987654321", "oturum-1", "123456", Zaman);
        // With different passwords, both sides must fail with ParolaHatasi rather than one
        // hanging.
        await Assert.ThrowsAsync<ParolaHatasi>(() => w);
        await Assert.ThrowsAsync<ParolaHatasi>(() => v);
    }

    [Fact]
    public async Task DegistirilmisIletiKanalHatasi()
    {
        var (a, b) = BellekKanali.Cift();
        var (v, w) = await KurAsync(a, b, "123456", "123456");
        // The tamper hook is set only after the handshake, so only the data frame is altered.
        // Receiving it must throw, not return changed bytes.
        a.Bozucu = c => c[0] ^= 1;
        await v.GonderAsync(80, [42]);
        await Assert.ThrowsAsync<KanalHatasi>(() => w.AlAsync(Zaman));
    }

    [Fact]
    public async Task HamKanalKapanincaAlNullDoner()
    {
        var (a, b) = BellekKanali.Cift();
        var (_, w) = await KurAsync(a, b, "123456", "123456");
        // Completing a's outgoing channel ends w's raw reads. AlAsync then returns null instead of
        // throwing.
        a.Kapat();
        Assert.Null(await w.AlAsync(Zaman));
    }
}

/// <summary>Bellekte birbirine bağlı iki ham kanal ucu.</summary>
internal sealed class BellekKanali(Channel<byte[]> gelen, Channel<byte[]> giden) : IHamKanal
{
    /// <summary>Gönderilen çerçeveyi yolda değiştirir.</summary>
    public Action<byte[]>? Bozucu { get; set; }

    public static (BellekKanali A, BellekKanali B) Cift()
    {
        var ab = Channel.CreateUnbounded<byte[]>();
        var ba = Channel.CreateUnbounded<byte[]>();
        // A reads ba and writes ab; B reads ab and writes ba.
        return (new(ba, ab), new(ab, ba));
    }

    /// <summary>Bellekteki bir çiftin iki ucunda kurulmuş güvenli kanallar (parola 123456).</summary>
    public static async Task<(GuvenliKanal Izleyen, GuvenliKanal Izlenen)> GuvenliCiftAsync(CancellationToken sure)
    {
        var (a, b) = Cift();
        // The viewer side is started without awaiting, so both handshakes run together.
        var izleyen = GuvenliKanal.IzleyenOlarakKurAsync(a, "1234567890", "987654321", "oturum-1", "123456", sure);
        var izlenen = await GuvenliKanal.IzlenenOlarakKurAsync(b, "1234567890", "987654321", "oturum-1", "123456", sure);
        return (await izleyen, izlenen);
    }

    public Task GonderAsync(ReadOnlyMemory<byte> ileti, CancellationToken iptal)
    {
        // The frame is copied so the tamper hook changes only what is delivered, not the caller's
        // buffer.
        var cerceve = ileti.ToArray();
        Bozucu?.Invoke(cerceve);
        // The channel is unbounded, so TryWrite fails only after Kapat has completed it.
        giden.Writer.TryWrite(cerceve);
        return Task.CompletedTask;
    }

    public async Task<byte[]> AlAsync(CancellationToken iptal) =>
        await gelen.Reader.WaitToReadAsync(iptal) && gelen.Reader.TryRead(out var cerceve) ? cerceve : null!;

    public void Kapat() => giden.Writer.TryComplete();
}
