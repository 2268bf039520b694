using ObnoVan.Ortak.Kimlik;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Uygulama.Gozetimsiz;
using Xunit;

namespace ObnoVan.Testler;

/// <summary>Gözetimsiz erişim: iki uç, aracı yerine geçen sunucu üzerinden.</summary>
[Collection("Araci")]
public sealed class GozetimsizTestleri : IDisposable
{
    private const string Parola = "uzun-gizli-parola";
    private readonly AraciFixture _araci;
    private readonly string _klasor = Path.Combine(Path.GetTempPath(), "obnovan-gozetimsiz-" + Guid.NewGuid().ToString("N"));

    public GozetimsizTestleri(AraciFixture araci)
    {
        _araci = araci;
        // Erişim günlüğü gerçek uygulama klasörü yerine bu testin klasörüne yazılır.
        GozetimsizAyar.Klasor = _klasor;
    }

    [Fact]
    public async Task TuretilmisParolaOnaySorulmadanBaglanir()
    {
        var soruldu = false;
        // The prompt callback would grant everything. The test proves it is never called.
        using var w = await TestUcu.KurAsync(_araci.Sunucu, () => { soruldu = true; return OturumIzinleri.Hepsi; });
        using var v = await TestUcu.KurAsync(_araci.Sunucu);
        // The record holds what the settings window saves: the password derived for W's own (short) ID.
        w.Oturumlar.GozetimsizAyari = () => Kayit(w.Kimlik.Id);
        var izlenen = w.SonrakiOturum();

        // A null result from BaglanAsync means the connection succeeded.
        Assert.Null(await v.Oturumlar.BaglanAsync(w.Kimlik.Id, Parola, new Progress<string>(), TestUcu.Zaman()));
        var oturum = await TestUcu.Bekle(izlenen);
        Assert.True(oturum.Gozetimsiz);
        // The permissions come from the stored record (Girdi), not from the prompt's Hepsi.
        Assert.Equal(OturumIzinleri.Girdi, oturum.Izinler);
        Assert.False(soruldu);
    }

    [Fact]
    public async Task YanlisParolaReddedilirVeGunlugeYazilir()
    {
        using var w = await TestUcu.KurAsync(_araci.Sunucu);
        using var v = await TestUcu.KurAsync(_araci.Sunucu);
        w.Oturumlar.GozetimsizAyari = () => Kayit(w.Kimlik.Id);

        var hata = await v.Oturumlar.BaglanAsync(w.Kimlik.Id, "baska-bir-parola", new Progress<string>(), TestUcu.Zaman());
        Assert.StartsWith("Parola yanlış", hata);
        Assert.Null(w.Oturumlar.Aktif);
        var beklenen = "YANLIŞ parola: " + DestekKimligi.Bicimle(v.Kimlik.Id);
        // The log is written asynchronously, so poll for up to 100 × 100 ms = 10 s.
        for (var i = 0; i < 100 && !Gunluk().Contains(beklenen); i++) await Task.Delay(100);
        Assert.Contains(beklenen, Gunluk());
    }

    private string Gunluk() =>
        Directory.Exists(_klasor) ? string.Concat(Directory.GetFiles(_klasor, "*.log").Select(File.ReadAllText)) : "";

    private static GozetimsizKayit Kayit(string id) =>
        new((byte)OturumIzinleri.Girdi, id, GozetimsizParola.Turet(Parola, id));

    public void Dispose()
    {
        if (Directory.Exists(_klasor)) Directory.Delete(_klasor, true);
    }
}
