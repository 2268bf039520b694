using System.Windows.Forms;
using ObnoVan.Ortak.Kimlik;
using ObnoVan.Uygulama;
using ObnoVan.Uygulama.Gorunum;
using Xunit;
using static ObnoVan.Testler.PencereliOturum;

namespace ObnoVan.Testler;

/// <summary>Ana pencere Xvfb altında: ID ve parola, yeni parola, kopyalama ve bağlanma formunun iletileri.</summary>
[Collection("Araci")]
public sealed class AnaPencereTestleri(AraciFixture araci)
{
    [Fact]
    public void KimlikParolaVeBaglanmaIletileriGorunur()
    {
        // Environment variables are process-wide, so the finally block clears both to keep later
        // tests in the same process from inheriting them.
        Environment.SetEnvironmentVariable("OBNOVAN_SUNUCU", araci.Sunucu.ToString());
        Environment.SetEnvironmentVariable("OBNOVAN_KIMLIK_EK", "ana-pencere-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Programdaki gibi pencere, pano ve aracının olayları tek arayüz iş parçacığında; DoEvents onları işler.
            PencereliOturum.Arayuzde(() =>
            {
                using var pencere = new AnaPencere();
                pencere.Show();
                var id = Alan<Yazi>(pencere, "_idYazi");
                // Kayıt olunca sunucunun verdiği 9 haneli kısa ID görünür.
                for (var i = 0; i < 200 && DestekKimligi.Temizle(id.Text).Length != 9; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                Assert.Matches(@"^\d{3} \d{3} \d{3}$", id.Text);
                var parola = Alan<Yazi>(pencere, "_parolaYazi");
                Assert.Matches(@"^\d{3} \d{3}$", parola.Text);
                var eski = parola.Text;
                Dugmeler(pencere).Single(d => d.AccessibleName == "Yeni parola üret").PerformClick();
                Assert.NotEqual(eski, parola.Text);

                var hedef = Alan<MetinKutusu>(pencere, "_hedefKutu");
                // ID kopyalandıktan sonra başka bir programda (xsel) kopyalanan metin de yapıştırılabilir.
                Dugmeler(pencere).Single(d => d.AccessibleName == "ID'yi kopyala").PerformClick();
                Assert.Equal(DestekKimligi.Temizle(id.Text), Clipboard.GetText());
                using (var xsel = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xsel", "--clipboard --input")
                           { RedirectStandardInput = true, UseShellExecute = false })!)
                {
                    xsel.StandardInput.Write("123456789");
                    xsel.StandardInput.Close();
                    xsel.WaitForExit();
                }
                // xsel'in çocuk süreci panoyu biraz sonra alır; onun metni görünene dek beklenir.
                for (var i = 0; i < 100 && Clipboard.GetText() != "123456789"; i++) Thread.Sleep(50);
                hedef.Kutu.Paste();
                // A pasted nine-digit ID is shown grouped in threes.
                Assert.Equal("123 456 789", hedef.Text);

                var parolaKutu = Alan<MetinKutusu>(pencere, "_parolaKutu");
                var durum = Alan<Yazi>(pencere, "_baglanDurum");
                // The status is read right after the click with no DoEvents, so each of these
                // checks must set it without waiting on the server.
                string Dene(string hedefId, string girilen)
                {
                    hedef.Text = hedefId;
                    parolaKutu.Text = girilen;
                    Alan<Dugme>(pencere, "_baglanDugme").PerformClick();
                    return durum.Text;
                }
                Assert.Equal("Bağlanmak istediğiniz bilgisayarın ID'sini yazın.", Dene("", "123456"));
                Assert.Equal("ID 9 ya da 10 haneli bir sayıdır (örneğin 123 456 789).", Dene("12345", "123456"));
                // The ID shown on screen, spaces included, counts as the own ID.
                Assert.Equal("Bu, kendi bilgisayarınızın ID'si. Karşı tarafın ID'sini yazın.", Dene(id.Text, "123456"));
                Assert.Equal("Karşı tarafın ekranındaki parolayı yazın.", Dene("123 456 789", ""));
                pencere.Close();
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("OBNOVAN_SUNUCU", null);
            Environment.SetEnvironmentVariable("OBNOVAN_KIMLIK_EK", null);
        }
    }

    [Fact]
    public void SunucuYokkenBaglanIletisiKalir()
    {
        // Kimsenin dinlemediği bir port: program çevrimdışı kalır.
        var dinleyici = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        dinleyici.Start();
        var port = ((System.Net.IPEndPoint)dinleyici.LocalEndpoint).Port;
        dinleyici.Stop();
        Environment.SetEnvironmentVariable("OBNOVAN_SUNUCU", $"ws://127.0.0.1:{port}/");
        try
        {
            // Programdaki gibi tek bir arayüz iş parçacığı: ilerleme iletisi, deneme bittikten sonra işlenir.
            AnaPencere pencere = null!;
            PencereliOturum.Arayuzde(() =>
            {
                pencere = new AnaPencere();
                pencere.Show();
                Alan<MetinKutusu>(pencere, "_hedefKutu").Text = "123 456 789";
                Alan<MetinKutusu>(pencere, "_parolaKutu").Text = "123 456";
                Alan<Dugme>(pencere, "_baglanDugme").PerformClick();
            });
            // The sleep runs off the interface thread, giving the failed attempt time to finish
            // before the status is read.
            Thread.Sleep(500);
            var durum = "";
            PencereliOturum.Arayuzde(() =>
            {
                durum = Alan<Yazi>(pencere, "_baglanDurum").Text;
                pencere.Close();
            });
            Assert.StartsWith("Sunucuya bağlı değilsiniz.", durum);
        }
        finally
        {
            Environment.SetEnvironmentVariable("OBNOVAN_SUNUCU", null);
        }
    }

    /// <summary>
    /// Searches child controls at any depth; Single then needs exactly one button with that
    /// accessible name.
    /// </summary>
    private static IEnumerable<Dugme> Dugmeler(Control kok) =>
        kok.Controls.Cast<Control>().SelectMany(c => (c is Dugme d ? [d] : Enumerable.Empty<Dugme>()).Concat(Dugmeler(c)));
}
