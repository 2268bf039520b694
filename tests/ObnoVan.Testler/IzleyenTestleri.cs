using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Forms;
using ObnoVan.Ortak.Ekran;
using ObnoVan.Ortak.Guvenlik;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Uygulama;
using ObnoVan.Uygulama.Ag;
using ObnoVan.Uygulama.Ekran;
using Xunit;
using static ObnoVan.Testler.PencereliOturum;

namespace ObnoVan.Testler;

/// <summary>İzleyenin uzak ekran penceresi, karşı uç bellekte bir güvenli kanal olarak.</summary>
[Collection("Araci")]
public class IzleyenTestleri
{
    private static CancellationToken Zaman => new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;

    // Pencerenin pano eşitleyicisi user32 yer tutucusunu ister.
    public IzleyenTestleri() => AraciFixture.User32Yukle();

    // Programdaki gibi pencere test arayüzü iş parçacığında kurulur ve orada pompalanır; kanal işleri
    // bağlamsız iş parçacıklarında bekletilir.
    [Fact]
    public void SecilenEkrandaTiklamaOEkraninUzakKoordinatinaDuser() => Arayuzde(() =>
    {
        var (pencere, izlenen) = PencereAc();
        using (pencere)
        {
            // İki yan yana 800×600 monitör; ikincisi seçilir.
            Kanalda(() => izlenen.GonderAsync(OturumTurleri.EkranDuzeni, [0, 0, 0, 0, 3, 32, 2, 88, 3, 32, 0, 0, 3, 32, 2, 88]));
            // 1600 × 600 is the two 800 × 600 monitors side by side.
            IlkKareyiGonder(izlenen, 1600, 600);
            var yuzey = Alan<UzakEkranYuzeyi>(pencere, "_yuzey");
            var menu = Alan<ContextMenuStrip>(pencere, "_ekranMenu");
            Bekle(() => yuzey.KareVar && menu.Items.Count == 3);
            menu.Items[2].PerformClick();

            // Yüzeyin ortası seçilen monitörün ortasıdır: uzakta (1200, 300).
            Fare(yuzey, "OnMouseDown", yuzey.ClientSize.Width / 2, yuzey.ClientSize.Height / 2);
            var fare = FareIletisi.Oku(GirdiBekle(izlenen, OturumTurleri.Fare))!;
            Assert.Equal(FareOlayi.Bas, fare.Olay);
            // ±1 pixel allows for rounding when surface coordinates are scaled to remote ones.
            Assert.InRange(fare.X, 1199, 1201);
            Assert.InRange(fare.Y, 299, 301);
            pencere.Close();
        }
    });

    [Fact]
    public void YalnizcaIzleGirdiGondermez() => Arayuzde(() =>
    {
        var (pencere, izlenen) = PencereAc();
        using (pencere)
        {
            IlkKareyiGonder(izlenen, 800, 600);
            var yuzey = Alan<UzakEkranYuzeyi>(pencere, "_yuzey");
            Bekle(() => yuzey.KareVar);
            var yalnizcaIzle = Alan<ToolStripMenuItem>(pencere, "_yalnizcaIzleOge");

            yalnizcaIzle.PerformClick();
            Fare(yuzey, "OnMouseDown", 10, 10);
            Fare(yuzey, "OnMouseUp", 10, 10);
            Cagir(yuzey, "OnKeyPress", new KeyPressEventArgs('a'));
            // Kip kapanınca giden ilk girdi, sonraki tıklamadır: öncekilerin hiçbiri gitmemiştir.
            yalnizcaIzle.PerformClick();
            // Clicks at the right edge, so X > 700 shows this is the new click and not the earlier
            // one at (10, 10).
            Fare(yuzey, "OnMouseDown", yuzey.ClientSize.Width - 1, yuzey.ClientSize.Height / 2);
            var fare = FareIletisi.Oku(GirdiBekle(izlenen, OturumTurleri.Fare))!;
            Assert.Equal(FareOlayi.Bas, fare.Olay);
            Assert.True(fare.X > 700);
            pencere.Close();
        }
    });

    /// <summary>Bellekteki iki uç arasında güvenli kanal kurar; izleyen ucu gerçek oturumla pencereye verir.</summary>
    private static (UzakEkranPenceresi Pencere, GuvenliKanal Izlenen) PencereAc()
    {
        // Kanalda runs the work on a pool thread, so its continuations never need this UI thread,
        // which is blocked waiting.
        var (v, w) = Kanalda(() => BellekKanali.GuvenliCiftAsync(Zaman));
        var oturum = TestUcu.BellekOturumu(v, izleyenMi: true);
        var pencere = new UzakEkranPenceresi(oturum);
        pencere.Show();
        oturum.OkumayaBasla();
        return (pencere, w);
    }

    private static void IlkKareyiGonder(GuvenliKanal izlenen, int genislik, int yukseklik)
    {
        using var goruntu = new Bitmap(genislik, yukseklik);
        using (var g = Graphics.FromImage(goruntu)) g.Clear(Color.SteelBlue);
        using var akis = new MemoryStream();
        goruntu.Save(akis, ImageFormat.Jpeg);
        // One tile covers the whole frame, marked as a key frame.
        var paket = EkranPaketi.Yaz(genislik, yukseklik, true, [new Karo(0, 0, genislik, yukseklik, akis.ToArray())]);
        Kanalda(() => izlenen.GonderAsync(OturumTurleri.Ekran, paket));
    }

    /// <summary>Karşıya giden iletilerde (kare onayı, ping, Xvfb'deki gerçek imlecin hareketleri…) ilk
    /// tıklama ya da tuş iletisini bekler.</summary>
    private static byte[] GirdiBekle(GuvenliKanal izlenen, byte beklenen)
    {
        // One 20-second limit covers the whole loop, not each message.
        var sure = Zaman;
        while (true)
        {
            var ileti = Kanalda(() => izlenen.AlAsync(sure)) ?? throw new InvalidOperationException("Kanal kapandı.");
            // Pointer moves are skipped. Only presses, releases and key messages count.
            if (ileti.Tur == OturumTurleri.Fare && FareIletisi.Oku(ileti.Icerik)?.Olay == FareOlayi.Hareket) continue;
            if (ileti.Tur is OturumTurleri.Fare or OturumTurleri.Tus or OturumTurleri.Karakter)
            {
                // The first input message must be the expected kind; any other input fails the
                // test.
                Assert.Equal(beklenen, ileti.Tur);
                return ileti.Icerik;
            }
        }
    }

    private static void Kanalda(Func<Task> islem) => Task.Run(islem).GetAwaiter().GetResult();

    private static T Kanalda<T>(Func<Task<T>> islem) => Task.Run(islem).GetAwaiter().GetResult();

    private static void Bekle(Func<bool> kosul)
    {
        // This runs on the UI thread, so DoEvents must pump messages or the window would never
        // process the frame. The deadline is 20 s.
        var bitis = DateTime.UtcNow.AddSeconds(20);
        while (!kosul())
        {
            Assert.True(DateTime.UtcNow < bitis, "Beklenen durum gelmedi.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    private static void Fare(Control c, string olay, int x, int y) =>
        Cagir(c, olay, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));

    private static void Cagir(Control c, string ad, EventArgs e) =>
        typeof(Control).GetMethod(ad, BindingFlags.NonPublic | BindingFlags.Instance, null, [e.GetType()], null)!.Invoke(c, [e]);
}
