/*
 * Runs the main window of a remote-support client, which shows this machine's ID and current
 * password, connects to a remote ID and password, and can keep running in the system tray for
 * unattended access. The constructor connects AraciIstemcisi and OturumYoneticisi: the client's
 * status, identity and incoming-request events feed the session manager and the labels, and the
 * session manager reports back through Bildirim and OturumBasladi. When started with a
 * DevamBilgisi after an administrator restart, it reuses the passed password, server and identity
 * suffix, waits for the peer to resume, and answers over the pipe once the client is Hazir. The
 * client is started only in OnShown, which SetVisibleCore calls by hand even when the window
 * starts hidden. The elevation path hands the session to the new process and then closes this one.
 */
using ObnoVan.Ortak.Kimlik;
using ObnoVan.Ortak.Guvenlik;
using ObnoVan.Ortak.Marka;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Uygulama.Ag;
using ObnoVan.Uygulama.Gorunum;
using ObnoVan.Uygulama.Gozetimsiz;
using System.Drawing;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using System.Text;
using System.Windows.Forms;

namespace ObnoVan.Uygulama;

/// <summary>Ana pencere: bu bilgisayarın ID'si + aktif parola, ve uzak ID + parola ile bağlan.</summary>
internal sealed class AnaPencere : TemaliPencere
{
    public const string UrunAdi = "ObnoVan";
    private readonly MakineKimligi _kimlik;
    private readonly string _kimlikEki;
    private readonly NamedPipeClientStream? _devamKanali;
    private bool _yukseltiliyor;
    private readonly AraciIstemcisi _araci;
    /// <summary>
    /// Limits wrong-password attempts; it is shared with OturumYoneticisi and reset whenever the
    /// user generates a new password.
    /// </summary>
    private readonly YanlisParolaSiniri _sinir = new(TimeProvider.System);
    private readonly OturumYoneticisi _oturumlar;
    private readonly DurumHapi _durum = new();
    private readonly Yazi _idYazi = new("", 24, YaziTuru.Normal, true);
    private readonly Yazi _parolaYazi = new("", 24, YaziTuru.Normal, true);
    private readonly ToolTip _ipucu = new();
    private readonly MetinKutusu _hedefKutu = new("123 456 789", 13f);
    private readonly MetinKutusu _parolaKutu = new("Parola", 13f);
    private readonly Dugme _baglanDugme = new("Bağlan", DugmeTuru.Birincil);
    private readonly Yazi _baglanDurum = new("", 9.5f, YaziTuru.Ikincil, false) { AutoSize = false };
    private readonly Yazi _altBilgi = new("", 9, YaziTuru.Ikincil);
    private readonly Yazi _urunAdi = new(UrunAdi, 16, YaziTuru.Normal, true);
    private readonly SimgeKutusu _simge = new();
    private readonly MarkaBilgisi? _marka;
    private bool _markaUygulandi;
    private CancellationTokenSource? _baglanIptal;
    private OturumCubugu? _cubuk;
    private UzakEkranPenceresi? _uzakEkran;
    /// <summary>
    /// The current password. OturumYoneticisi reads it through a lambda, so a value replaced by
    /// ParolayiYenile is used for the next check without rewiring anything.
    /// </summary>
    private string _parola;

    // Gözetimsiz erişim: arka planda sistem tepsisinde bağlantı bekleme.
    private readonly NotifyIcon _tepsi = new() { Text = UrunAdi };
    private readonly Yazi _gozetimsizYazi = new("", 9f, YaziTuru.Basari, true) { Visible = false };
    /// <summary>
    /// Fixed at construction; when true, the first show is suppressed and a user close hides the
    /// window instead of exiting.
    /// </summary>
    private readonly bool _arkaPlan;
    /// <summary>
    /// Only the first SetVisibleCore(true) is intercepted; later Goster calls show the window
    /// normally.
    /// </summary>
    private bool _ilkGosterim = true;
    /// <summary>
    /// Set by the tray's exit item, by the settings dialog and after a successful elevation, so
    /// that OnFormClosing really exits instead of hiding to the tray.
    /// </summary>
    private bool _cikisIstendi;
    /// <summary>
    /// Cached by GozetimsizDurumunuGoster and read by OnFormClosing, so it is only as fresh as the
    /// last call to that method.
    /// </summary>
    private bool _hizmetCalisiyor;

    private const string Ipucu = "Bağlandığınızda iki ekranda da aynı 6 haneli güvenlik kodu görünür. Telefonda karşılaştırın; farklıysa bağlantıyı kesin.";

    /// <summary>
    /// The branded text appears only after MarkayiUygula has set _markaUygulandi, which it does
    /// only when _marka is non-null, so the null-forgiving access holds.
    /// </summary>
    private string VarsayilanAltBilgi => _markaUygulandi
        ? "Bu sürüm " + _marka!.SirketAdi + " için hazırlanmıştır · ObnoVan · uçtan uca şifreli"
        : "Bağlantılar uçtan uca şifrelidir; aracı sunucu ekranınızı göremez.";

    public AnaPencere(DevamBilgisi? devam = null, NamedPipeClientStream? devamKanali = null, bool arkaPlan = false)
    {
        _arkaPlan = arkaPlan;
        // Without resume data the development suffix is used to read the machine identity.
        _kimlikEki = devam?.KimlikEk ?? MakineKimligi.GelistirmeEki;
        _kimlik = MakineKimligi.Oku(_kimlikEki);
        var gelenParola = devam?.Parola;
        // A password passed by the previous process is kept only if ParolaUretici accepts it;
        // otherwise a fresh one is generated.
        _parola = gelenParola is not null && ParolaUretici.GecerliMi(gelenParola) ? gelenParola : ParolaUretici.Uret();
        _devamKanali = devamKanali;
        Text = Yukseltme.YoneticiMi() ? "ObnoVan (Yönetici)" : UrunAdi;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(900, 560);
        MinimumSize = new Size(820, 560);

        _marka = MarkaOku();
        // The resume server is used only if it parses as an absolute URI; anything else falls back
        // to the default server.
        var sunucu = devam is not null && Uri.TryCreate(devam.Sunucu, UriKind.Absolute, out var du) ? du : AraciIstemcisi.VarsayilanSunucu;
        // The brand id is sent with the client, and the verdict comes back through
        // MarkaDurumuGeldi into MarkayiUygula.
        _araci = new AraciIstemcisi(_kimlik, sunucu) { MarkaKimligi = _marka?.Id };
        _araci.MarkaDurumuGeldi += MarkayiUygula;
        // The session manager gets the password getter, the regenerate callback, the attempt
        // limiter and the confirmation dialog, so all UI decisions stay in this window.
        _oturumlar = new OturumYoneticisi(_araci, _kimlik, () => _parola, ParolayiYenile, _sinir, OnaySorAsync);
        if (devam is not null)
        {
            // Waits up to 90 seconds for the listed viewer to return with the secret; the
            // permissions arrive as the byte written in YoneticiOlarakYenidenBaslatAsync.
            _oturumlar.DevamBekle(devam.IzleyenId, devam.Sir, TimeSpan.FromSeconds(90), (OturumIzinleri)devam.Izinler);
            // DevamHazirMi unsubscribes itself at the first Hazir, so readiness is reported over
            // the pipe only once.
            _araci.DurumDegisti += DevamHazirMi;
        }
        Controls.Add(Yerlesim());
        AcceptButton = _baglanDugme;

        _idYazi.Text = DestekKimligi.Bicimle(_kimlik.Id);
        _araci.KimlikDegisti += () => _idYazi.Text = DestekKimligi.Bicimle(_kimlik.Id);
        ParolayiGoster();
        DurumuGoster();
        // The status is shown once by hand before subscribing, so the label is correct before the
        // first change event.
        _araci.DurumDegisti += DurumuGoster;
        _araci.IstekGeldi += _oturumlar.IstekGeldi;
        _oturumlar.Bildirim += (metin, uyari) => AltBilgi(metin, uyari ? YaziTuru.Uyari : YaziTuru.Ikincil);
        _oturumlar.OturumBasladi += OturumBasladi;

        // A second click while an attempt is running is handled inside BaglanAsync as a cancel.
        _baglanDugme.Click += async (_, _) => await BaglanAsync();
        _hedefKutu.Kutu.TextChanged += (_, _) => HedefBicimle();
        // Matches the 12-digit cap in HedefBicimle together with the separators added by grouping.
        _hedefKutu.Kutu.MaxLength = 15;
        _parolaKutu.Kutu.MaxLength = 128;
        _parolaKutu.Kutu.UseSystemPasswordChar = true;

        _tepsi.Icon = Simge.Uygulama;
        var tepsiMenu = new TemaliMenu();
        tepsiMenu.Ekle("ObnoVan'i aç", Goster);
        tepsiMenu.Ekle("Ayarlar (gözetimsiz erişim)…", AyarlariAc);
        tepsiMenu.Ayirac();
        tepsiMenu.Ekle("Çıkış", () => { _cikisIstendi = true; Close(); });
        _tepsi.ContextMenuStrip = tepsiMenu;
        _tepsi.DoubleClick += (_, _) => Goster();
        // Marshalled onto the UI thread with BeginInvoke, and ignored before the handle exists
        // because BeginInvoke throws without one.
        TekOrnek.GosterIstendi += () =>
        {
            if (IsHandleCreated) BeginInvoke(Goster);
        };
        GozetimsizDurumunuGoster();
    }

    /// <summary>
    /// Re-reads the unattended-access settings; called at construction and after the settings
    /// dialog closes. The tray icon shows when unattended access is on or the app runs in
    /// background mode.
    /// </summary>
    private void GozetimsizDurumunuGoster()
    {
        var acik = GozetimsizAyar.AcikMi;
        _hizmetCalisiyor = acik && GozetimsizAyar.HizmetCalisiyor;
        _gozetimsizYazi.Text = _hizmetCalisiyor
            ? "● Gözetimsiz erişim açık (hizmet çalışıyor)"
            : GozetimsizAyar.Gelistirme
                ? "● Gözetimsiz erişim açık (geliştirme)"
                : "● Gözetimsiz erişim açık — hizmet çalışmıyor";
        _gozetimsizYazi.Visible = acik;
        _tepsi.Visible = acik || _arkaPlan;
        _tepsi.Text = acik ? "ObnoVan — gözetimsiz erişim açık" : UrunAdi;
    }

    private void Goster()
    {
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private void AyarlariAc()
    {
        Goster();
        using var ayarlar = new AyarlarPenceresi(_kimlik.Id, _oturumlar.Mesgul);
        ayarlar.ShowDialog(this);
        GozetimsizDurumunuGoster();
        if (ayarlar.ProgramKapanmali)
        {
            _cikisIstendi = true;
            Close();
        }
    }

    /// <summary>
    /// Application.Run makes the form visible. In background mode the first such request is turned
    /// into a hidden state, but the handle is still created so BeginInvoke works.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        // Otomatik başlangıçta ve gözetimsiz açıkken pencere hiç görünmesin.
        if (_arkaPlan && _ilkGosterim && value)
        {
            _ilkGosterim = false;
            if (!IsHandleCreated) CreateHandle();
            base.SetVisibleCore(false);
            // Shown never fires for a window that stays hidden, so OnShown is called directly;
            // without it the client would never start.
            OnShown(EventArgs.Empty);
            return;
        }
        base.SetVisibleCore(value);
    }

    /// <summary>
    /// Builds the key from the embedded text and reads the brand block from the running executable;
    /// any exception yields null, and the window runs unbranded.
    /// </summary>
    private static MarkaBilgisi? MarkaOku()
    {
        try
        {
            using var anahtar = MarkaBlogu.AcikAnahtarYukle("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE02+N4nTN2h3beAD5UVfyaikUGh4tqxFc8CQpXE2fROx4cRnwpR7gEVLHifWhF59LVIpH1xWS8Ngpi+CiNMqV2Q==");
            var dosya = Application.ExecutablePath;
            return dosya is null ? null : MarkaBlogu.DosyadanOku(dosya, anahtar);
        }
        catch { return null; }
    }

    /// <summary>Aracının marka doğrulamasına göre markayı uygular ya da kaldırır.</summary>
    private void MarkayiUygula(bool gecerli)
    {
        // Does nothing without a brand block or when the verdict matches the current state, so
        // repeated reports do not redo the work.
        if (_marka is null || gecerli == _markaUygulandi) return;
        _markaUygulandi = gecerli;
        if (gecerli)
        {
            Text = _marka.SirketAdi + " Destek" + (Yukseltme.YoneticiMi() ? " (Yönetici)" : "");
            _urunAdi.Text = _marka.SirketAdi;
            if (_marka.LogoPng is { } logo)
            {
                // An undecodable logo falls back to the default icon instead of failing.
                try { _simge.Ozel = Image.FromStream(new MemoryStream(Convert.FromBase64String(logo))); }
                catch { _simge.Ozel = null; }
            }
            // The colour is applied only if RenkGecerliMi accepts it, so ColorTranslator.FromHtml
            // is not given text it cannot parse.
            if (MarkaBlogu.RenkGecerliMi(_marka.Renk)) Tema.MarkaRengi(ColorTranslator.FromHtml(_marka.Renk));
        }
        else
        {
            Text = Yukseltme.YoneticiMi() ? "ObnoVan (Yönetici)" : UrunAdi;
            _urunAdi.Text = UrunAdi;
            _simge.Ozel = null;
            Tema.MarkaRengi(null);
        }
        // Hata gösterilmiyorsa alt bilgiyi varsayılan metne döndür.
        if (_altBilgi.Tur != YaziTuru.Hata) AltBilgi(VarsayilanAltBilgi, YaziTuru.Ikincil);
    }

    /// <summary>Aracı Hazır olunca yönlendirmeyi başlatan sürece "hazırım" yanıtı gönderir.</summary>
    private void DevamHazirMi()
    {
        // Needs both a Hazir client and a pipe from the launching process; intermediate states are
        // ignored and the handler stays attached.
        if (_araci.Durum != AraciDurumu.Hazir || _devamKanali is null) return;
        _araci.DurumDegisti -= DevamHazirMi;
        Yukseltme.HazirBildir(_devamKanali, true);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _araci.Baslat();
        _hedefKutu.Kutu.Focus();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The close is turned into a hide only for a user close that was not asked for from the
        // tray menu, the settings window or the administrator restart. It also requires either
        // background mode, or unattended access switched on with no service running; when the
        // service is running, closing the window really exits.
        if (!_cikisIstendi && e.CloseReason == CloseReason.UserClosing
            && ((GozetimsizAyar.AcikMi && !_hizmetCalisiyor) || _arkaPlan))
        {
            // Gözetimsiz erişim açıksa program arka planda bağlantı bekleyerek devam eder.
            e.Cancel = true;
            Hide();
            _tepsi.ShowBalloonTip(4000, UrunAdi,
                "Gözetimsiz erişim açık: program sistem tepsisinde çalışmaya devam ediyor.", ToolTipIcon.Info);
            return;
        }
        // Real exit: hide the tray icon, end any active session with notice to the peer, then
        // dispose the client.
        _tepsi.Visible = false;
        _oturumlar.Aktif?.Bitir("Program kapatıldı.", karsiyaBildir: true);
        _araci.Dispose();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Three rows: the header, the card row that takes all spare height, and the footer line.
    /// </summary>
    private Control Yerlesim()
    {
        var kok = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(28, 20, 28, 16),
            BackColor = Color.Transparent,
        };
        kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        kok.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // kart satırı büyür
        kok.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        kok.Controls.Add(Baslik(), 0, 0);

        var kartlar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, 18, 0, 12),
        };
        kartlar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        kartlar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        kartlar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // Sol kart: bu bilgisayar (ID + parola). Sağ kart: uzak bilgisayara bağlan.
        var sol = BuBilgisayarKarti();
        sol.Margin = new Padding(0, 0, 10, 0);
        var sag = UzakKarti();
        sag.Margin = new Padding(10, 0, 0, 0);
        kartlar.Controls.Add(sol, 0, 0);
        kartlar.Controls.Add(sag, 1, 0);
        kok.Controls.Add(kartlar, 0, 1);

        // Same as the unbranded default footer; MarkayiUygula may replace it later.
        _altBilgi.Text = "Bağlantılar uçtan uca şifrelidir; aracı sunucu ekranınızı göremez.";
        _altBilgi.Margin = new Padding(2, 0, 0, 0);
        kok.Controls.Add(_altBilgi, 0, 2);
        return kok;
    }

    /// <summary>Üst şerit: logo + ürün adı sola, durum hapı sağa.</summary>
    private Control Baslik()
    {
        var satir = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            RowCount = 1,
            Margin = new Padding(0),
        };
        satir.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        satir.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        satir.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _simge.Size = new Size(36, 36);
        _simge.Anchor = AnchorStyles.Left;
        _simge.Margin = new Padding(0, 0, 12, 0);
        _urunAdi.Anchor = AnchorStyles.Left;
        _durum.Anchor = AnchorStyles.Right;

        var sagGrup = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            BackColor = Color.Transparent,
            Margin = new Padding(0),
            Anchor = AnchorStyles.Right,
        };
        var ayarlarDugmesi = new Dugme("Ayarlar", DugmeTuru.Hayalet)
        {
            Height = 34,
            Width = 86,
            Margin = new Padding(0, 0, 8, 0),
            Anchor = AnchorStyles.Right,
        };
        _ipucu.SetToolTip(ayarlarDugmesi, "Gözetimsiz erişim");
        ayarlarDugmesi.Click += (_, _) => AyarlariAc();
        _durum.Margin = new Padding(0, 4, 0, 0);
        sagGrup.Controls.Add(ayarlarDugmesi);
        sagGrup.Controls.Add(_durum);

        satir.Controls.Add(_simge, 0, 0);
        satir.Controls.Add(_urunAdi, 1, 0);
        satir.Controls.Add(sagGrup, 2, 0);
        return satir;
    }

    /// <summary>
    /// Shows this machine's ID and password with copy buttons. Regenerating also resets _sinir, so
    /// failures counted against the old password do not carry over.
    /// </summary>
    private Kart BuBilgisayarKarti()
    {
        var kart = new Kart { Dock = DockStyle.Fill };
        var icerik = TekSutun();
        icerik.Controls.Add(new Yazi("Bu bilgisayar", 13, YaziTuru.Normal, true) { Margin = new Padding(0, 0, 0, 4) });
        icerik.Controls.Add(new Yazi("Destek almak için bu iki bilgiyi yardım edecek kişiye söyleyin.", 9.5f, YaziTuru.Ikincil) { Margin = new Padding(0, 0, 0, 18), MaximumSize = new Size(380, 0) });

        icerik.Controls.Add(new Yazi("ID", 9.5f, YaziTuru.Ikincil, true));
        icerik.Controls.Add(DegerSatiri(_idYazi, Dugme.Ikon('\uE8C8', "ID'yi kopyala", _ipucu)
            .Ile(d => d.Click += (_, _) => Kopyala(_kimlik.Id, "ID"))));

        icerik.Controls.Add(new Yazi("Parola", 9.5f, YaziTuru.Ikincil, true) { Margin = new Padding(0, 14, 0, 0) });
        var butonlar = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), BackColor = Color.Transparent };
        butonlar.Controls.Add(Dugme.Ikon('\uE8C8', "Parolayı kopyala", _ipucu)
            .Ile(d => d.Click += (_, _) => Kopyala(_parola, "Parola")));
        butonlar.Controls.Add(Dugme.Ikon('\uE72C', "Yeni parola üret", _ipucu)
            .Ile(d => d.Click += (_, _) =>
            {
                ParolayiYenile();
                _sinir.Sifirla();
                AltBilgi("Yeni parola üretildi. Eski parola artık geçersiz.", YaziTuru.Ikincil);
            }));
        icerik.Controls.Add(DegerSatiri(_parolaYazi, butonlar));

        _gozetimsizYazi.Margin = new Padding(0, 6, 0, 0);
        icerik.Controls.Add(_gozetimsizYazi);

        kart.Controls.Add(icerik);
        return kart;
    }

    private Kart UzakKarti()
    {
        var kart = new Kart { Dock = DockStyle.Fill };
        var icerik = TekSutun();
        icerik.Controls.Add(new Yazi("Uzak bilgisayara bağlan", 13, YaziTuru.Normal, true) { Margin = new Padding(0, 0, 0, 4) });
        icerik.Controls.Add(new Yazi("Karşı tarafın ekranındaki ID'yi ve parolayı yazın.", 9.5f, YaziTuru.Ikincil) { Margin = new Padding(0, 0, 0, 18), MaximumSize = new Size(380, 0) });

        icerik.Controls.Add(new Yazi("Uzak ID", 9.5f, YaziTuru.Ikincil, true) { Margin = new Padding(0, 0, 0, 6) });
        _hedefKutu.Dock = DockStyle.Top;
        _hedefKutu.Margin = new Padding(0, 0, 0, 14);
        icerik.Controls.Add(_hedefKutu);

        icerik.Controls.Add(new Yazi("Parola", 9.5f, YaziTuru.Ikincil, true) { Margin = new Padding(0, 0, 0, 6) });
        _parolaKutu.Dock = DockStyle.Top;
        _parolaKutu.Margin = new Padding(0, 0, 0, 18);
        icerik.Controls.Add(_parolaKutu);

        _baglanDugme.Dock = DockStyle.Top;
        _baglanDugme.Height = 46;
        _baglanDugme.Font = Tema.Kalin(11);
        _baglanDugme.Margin = new Padding(0, 0, 0, 10);
        icerik.Controls.Add(_baglanDugme);

        _baglanDurum.Dock = DockStyle.Top;
        _baglanDurum.Height = 64;
        BaglanDurumu(Ipucu, YaziTuru.Ikincil);
        icerik.Controls.Add(_baglanDurum);

        kart.Controls.Add(icerik);
        return kart;
    }

    private static TableLayoutPanel TekSutun()
    {
        var t = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            AutoSize = false,
            BackColor = Color.Transparent,
            GrowStyle = TableLayoutPanelGrowStyle.AddRows,
            Margin = new Padding(0),
        };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return t;
    }

    private static Control DegerSatiri(Control deger, Control sag)
    {
        var satir = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, 2, 0, 0),
            BackColor = Color.Transparent,
        };
        satir.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        satir.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        deger.Anchor = AnchorStyles.Left;
        sag.Anchor = AnchorStyles.Right;
        satir.Controls.Add(deger, 0, 0);
        satir.Controls.Add(sag, 1, 0);
        return satir;
    }

    /// <summary>
    /// Any state other than Baglaniyor or Hazir counts as offline and puts the client's DurumMetni
    /// in the footer as an error. Reaching Hazir clears only an error footer, leaving other
    /// messages.
    /// </summary>
    private void DurumuGoster()
    {
        switch (_araci.Durum)
        {
            case AraciDurumu.Baglaniyor:
                _durum.Goster("Bağlanıyor…", t => t.Vurgu);
                break;
            case AraciDurumu.Hazir:
                _durum.Goster("Hazır", t => t.Basari);
                break;
            default:
                _durum.Goster("Çevrimdışı", t => t.Hata);
                AltBilgi(_araci.DurumMetni, YaziTuru.Hata);
                break;
        }
        if (_araci.Durum == AraciDurumu.Hazir && _altBilgi.Tur == YaziTuru.Hata)
            AltBilgi(VarsayilanAltBilgi, YaziTuru.Ikincil);
    }

    /// <summary>
    /// Also called by OturumYoneticisi through the callback passed in the constructor; the label is
    /// refreshed with each new value.
    /// </summary>
    private void ParolayiYenile()
    {
        _parola = ParolaUretici.Uret();
        ParolayiGoster();
    }

    private void ParolayiGoster() => _parolaYazi.Text = ParolaUretici.Bicimle(_parola);

    /// <summary>
    /// Cleans the text, caps it at 12 digits (14 pasted digits keep the first 12) and regroups it.
    /// It writes back only when the result differs, because setting Text raises TextChanged again
    /// and this check ends that loop. The caret then moves to the end.
    /// </summary>
    private void HedefBicimle()
    {
        var kutu = _hedefKutu.Kutu;
        var ham = DestekKimligi.Temizle(kutu.Text);
        if (ham.Length > 12) ham = ham[..12];
        var bicimli = DestekKimligi.Grupla(ham);
        if (bicimli == kutu.Text) return;
        kutu.Text = bicimli;
        kutu.SelectionStart = bicimli.Length;
    }

    /// <summary>
    /// _baglanIptal also marks an attempt in progress: while it is set, the button reads Vazgeç and
    /// a click only cancels.
    /// </summary>
    private async Task BaglanAsync()
    {
        if (_baglanIptal is not null)
        {
            _baglanIptal.Cancel();
            return;
        }

        // Checks run in order and the first failure wins: empty ID, invalid ID, own ID, empty
        // password, then password form.
        var hedef = DestekKimligi.Temizle(_hedefKutu.Text);
        var parola = ParolaUretici.Normallestir(_parolaKutu.Text);
        string? hata = null;
        if (hedef.Length == 0) hata = "Bağlanmak istediğiniz bilgisayarın ID'sini yazın.";
        else if (!DestekKimligi.GecerliMi(hedef)) hata = "ID 9 ya da 10 haneli bir sayıdır (örneğin 123 456 789).";
        else if (hedef == _kimlik.Id) hata = "Bu, kendi bilgisayarınızın ID'si. Karşı tarafın ID'sini yazın.";
        else if (parola.Length == 0) hata = "Karşı tarafın ekranındaki parolayı yazın.";
        // Hem eski sayısal parola (6 hane) hem de gözetimsiz erişimin uzun parolası kabul edilir.
        else if (!ParolaUretici.GecerliMi(parola) && _parolaKutu.Text.Trim().Length < AyarlarPenceresi.EnKisaParola)
            hata = $"Parola {ParolaUretici.Uzunluk} haneli bir sayıdır (örneğin 482 913). Gözetimsiz erişim parolası en az {AyarlarPenceresi.EnKisaParola} karakterdir.";

        if (hata is not null)
        {
            BaglanDurumu(hata, YaziTuru.Hata);
            (hedef.Length == 0 || !DestekKimligi.GecerliMi(hedef) || hedef == _kimlik.Id ? _hedefKutu.Kutu : _parolaKutu.Kutu).Focus();
            return;
        }

        _baglanIptal = new CancellationTokenSource();
        _baglanDugme.Text = "Vazgeç";
        _baglanDugme.Tur = DugmeTuru.Ikincil;
        _hedefKutu.Enabled = _parolaKutu.Enabled = false;
        try
        {
            // A progress report that arrives after its attempt has finished must not overwrite the result.
            var deneme = _baglanIptal;
            var ilerleme = new Progress<string>(m => { if (_baglanIptal == deneme) BaglanDurumu(m, YaziTuru.Ikincil); });
            // Parola kutusundaki metne dokunma: tire/boşluk, uzun aktarılan parolanın parçası olabilir.
            var cozumlenmisParola = ParolaUretici.GecerliMi(parola) ? parola : _parolaKutu.Text.Trim();
            // Returns null on success and an error message otherwise; cancellation comes through
            // the token set by a second click.
            var sonuc = await _oturumlar.BaglanAsync(hedef, cozumlenmisParola, ilerleme, _baglanIptal.Token);
            if (sonuc is null) BaglanDurumu(Ipucu, YaziTuru.Ikincil);
            else BaglanDurumu(sonuc, YaziTuru.Hata);
            // The password box is cleared only after success, so a failed attempt can be retried
            // as typed.
            if (sonuc is null) _parolaKutu.Text = "";
        }
        finally
        {
            // Runs even on cancel or exception, so the button and boxes always return to their
            // idle state; Invalidate repaints the button after its Tur changes.
            _baglanIptal.Dispose();
            _baglanIptal = null;
            _baglanDugme.Text = "Bağlan";
            _baglanDugme.Tur = DugmeTuru.Birincil;
            _baglanDugme.Invalidate();
            _hedefKutu.Enabled = _parolaKutu.Enabled = true;
        }
    }

    /// <summary>
    /// Brings the window forward before asking; the dialog's result is the granted permissions, or
    /// null for a refusal.
    /// </summary>
    private Task<OturumIzinleri?> OnaySorAsync(string kimden, string guvenlikKodu, CancellationToken iptal)
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        return OnayPenceresi.SorAsync(this, kimden, guvenlikKodu, iptal);
    }

    /// <summary>
    /// On the viewing side it opens a remote-screen window, or reuses one that is waiting to
    /// resume. On the viewed side it shows the session bar and wires the elevation request.
    /// </summary>
    private void OturumBasladi(AktifOturum oturum)
    {
        if (oturum.IzleyenMi)
        {
            // Mevcut pencere yeniden bağlanmayı bekliyorsa oturumu ona bağla, yoksa yeni pencere aç.
            if (_uzakEkran is { IsDisposed: false } uzak && uzak.DevamBekliyor)
                uzak.OturumuBagla(oturum);
            else
            {
                _uzakEkran = new UzakEkranPenceresi(oturum);
                _uzakEkran.Show();
            }
        }
        else
        {
            var izlenen = new IzlenenOturumu(oturum);
            izlenen.Bildirim += (m, u) => AltBilgi(m, u ? YaziTuru.Uyari : YaziTuru.Ikincil);
            izlenen.YetkiIstendi += () => _ = YoneticiOlarakYenidenBaslatAsync(oturum);
            // The watched-session helper lives exactly as long as the session.
            oturum.Bitti += _ => izlenen.Dispose();
            _cubuk = new OturumCubugu(oturum, izlenen);
            _cubuk.Show();
            AltBilgi($"{DestekKimligi.Bicimle(oturum.KarsiId)} bu bilgisayara bağlı ({oturum.Baslangic:HH:mm}).", YaziTuru.Basari);
        }

        // When a viewer's window holds a resume secret, the window stays open and reconnection
        // starts instead of normal cleanup.
        oturum.Bitti += sebep =>
        {
            _cubuk?.Close();
            _cubuk = null;
            // Yönetici yetkisiyle yeniden başlatma: bağlantı kopar, pencere aynı kalır ve
            // aynı kişiye devam sırrıyla yeni bir bağlantı kurulur.
            if (oturum.IzleyenMi && _uzakEkran is { IsDisposed: false } pencere && pencere.DevamSirri is { } sir)
            {
                pencere.DevamBasladi();
                _ = DevamEtAsync(pencere, oturum.KarsiId, sir);
                return;
            }
            _uzakEkran?.Close();
            _uzakEkran = null;
            AltBilgi($"Oturum bitti ({Saat.Simdi:HH:mm}): {sebep}", YaziTuru.Ikincil);
            if (oturum.IzleyenMi) BaglanDurumu(sebep, YaziTuru.Ikincil);
        };
    }

    /// <summary>Karşı tarafın yönetici yetkisiyle yeniden bağlanmasını bekleyip bağlanır.</summary>
    private async Task DevamEtAsync(UzakEkranPenceresi pencere, string hedef, string sir)
    {
        var bitis = Saat.Simdi + TimeSpan.FromSeconds(90);
        string? hata = null;
        // Progress reports are discarded because the waiting window shows its own state.
        var ilerleme = new Progress<string>(_ => { }); // pencere ilerlemeyi yönetiyor
        while (Saat.Simdi < bitis && !pencere.IsDisposed && pencere.DevamBekliyor)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            if (pencere.IsDisposed || !pencere.DevamBekliyor) return; // başka bir bağlantı bize verildi
            using var iptal = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            hata = await _oturumlar.BaglanAsync(hedef, sir, ilerleme, iptal.Token, devam: true);
            if (hata is null) return; // bağlandı: pencere artık o oturumu izliyor
        }
        if (pencere.IsDisposed || !pencere.DevamBekliyor) return;
        pencere.Close();
        _uzakEkran = null;
        BaglanDurumu("Karşı taraf yönetici yetkisiyle yeniden bağlanamadı" + (hata is null ? "." : ": " + hata), YaziTuru.Hata);
    }

    /// <summary>Çalışan programı yönetici yetkisiyle başlat, bu bağlantıyı o sürece devret ve çık.
    /// Yeni süreç hazır olmadan eskisi kapatılmaz; reddedilirse bağlantı yetkisiz sürer.</summary>
    private async Task YoneticiOlarakYenidenBaslatAsync(AktifOturum oturum)
    {
        if (Yukseltme.YoneticiMi())
        {
            oturum.Gonder(OturumTurleri.YetkiDurumu, Encoding.UTF8.GetBytes("Program zaten yönetici yetkisiyle çalışıyor."));
            return;
        }
        if (_yukseltiliyor) return;
        _yukseltiliyor = true;
        try
        {
            AltBilgi("Destek veren yönetici yetkisi istiyor. Windows soracak: bu kişiye güveniyorsanız \"Evet\"e basın.", YaziTuru.Hata);
            // Karşı taraf Windows'un yönetici onay penceresinin açıldığını bilsin.
            oturum.Gonder(OturumTurleri.YetkiDurumu, Encoding.UTF8.GetBytes(
                "Karşı tarafta Windows'un yönetici onay penceresi açıldı; karşıdaki kişinin onaylaması bekleniyor."));
            // A fresh secret for each attempt; the peer gets it only after consent, and the new
            // process receives it in DevamBilgisi.
            var sir = Yukseltme.YeniSir();
            var (sonuc, gorev) = await Yukseltme.BaslatAsync(new DevamBilgisi(
                _araci.Sunucu.ToString(), _kimlikEki, Environment.GetEnvironmentVariable("OBNOVAN_TEMA"), _parola, oturum.KarsiId, sir, (byte)oturum.Izinler));
            if (sonuc == YukseltmeSonucu.Reddedildi)
            {
                oturum.Gonder(OturumTurleri.YetkiDurumu, Encoding.UTF8.GetBytes("Karşı taraf yönetici yetkisini vermedi. Bağlantı yetkisiz sürüyor."));
                AltBilgi("Yönetici yetkisi verilmedi; bağlantı sürüyor.", YaziTuru.Ikincil);
                return;
            }
            if (sonuc == YukseltmeSonucu.Hata)
            {
                oturum.Gonder(OturumTurleri.YetkiDurumu, Encoding.UTF8.GetBytes("Program yönetici olarak başlatılamadı."));
                AltBilgi("Program yönetici olarak başlatılamadı.", YaziTuru.Hata);
                return;
            }
            // Yetki verildi: devam sırrını karşı tarafa gönder.
            oturum.Gonder(OturumTurleri.YetkiDevam, Encoding.UTF8.GetBytes(sir));
            // Yeni süreç devralırken gelen istekleri durdur ve aracıyı duraklat.
            _oturumlar.Kapaniyor = true;
            // Paused rather than disposed, so it can be restarted with Baslat if the new process
            // never gets ready.
            _araci.Duraklat();
            // Yeni sürecin hazır olmasını bekle.
            try { await gorev; }
            catch (Exception)
            {
                _oturumlar.Kapaniyor = false;
                _araci.Baslat(); // bekleme iptal olunca, çalışmayı sürdür (bağlantı açıksa aynı döngü sürer)
                oturum.Gonder(OturumTurleri.YetkiDurumu, Encoding.UTF8.GetBytes(
                    "Yönetici olarak açılan program hazır olamadı; bağlantı yetkisiz sürüyor."));
                AltBilgi("Yönetici olarak açılan program hazır olamadı; bağlantı sürüyor.", YaziTuru.Hata);
                return;
            }
            // Reached only after the new process is ready, so the session passes to the new
            // process rather than being lost.
            oturum.Bitir("Program yönetici yetkisiyle yeniden başlatıldı.", karsiyaBildir: true);
            await Task.Delay(1500);
            // Marks the close as intended so OnFormClosing does not hide the window to the tray.
            _cikisIstendi = true;
            Close();
        }
        finally { _yukseltiliyor = false; }
    }

    /// <summary>
    /// Tries up to five times, 40 ms apart, so the UI thread blocks for about 200 ms at worst. The
    /// data stays on the clipboard after exit except when Girdi.PanoEsitleyici.MonoMu is true.
    /// </summary>
    private void Kopyala(string metin, string ne)
    {
        // Pano başka bir uygulama tarafından kilitli olabiliyor: kısa süre tekrar dene.
        for (var kez = 0; kez < 5; kez++)
        {
            try { Clipboard.SetDataObject(metin, !Girdi.PanoEsitleyici.MonoMu); AltBilgi($"{ne} panoya kopyalandı.", YaziTuru.Basari); return; }
            catch (ExternalException)
            {
                Thread.Sleep(40);
                continue;
            }
        }
        AltBilgi($"{ne} panoya kopyalanamadı: pano başka bir program tarafından kullanılıyor.", YaziTuru.Hata);
    }

    /// <summary>
    /// Writes the message under the connect button; Tur sets the style.
    /// </summary>
    private void BaglanDurumu(string metin, YaziTuru tur)
    {
        _baglanDurum.Text = metin;
        _baglanDurum.Tur = tur;
    }

    /// <summary>
    /// Writes the footer message. MarkayiUygula and DurumuGoster check whether Tur is Hata so they
    /// do not overwrite an error with default text.
    /// </summary>
    private void AltBilgi(string metin, YaziTuru tur)
    {
        _altBilgi.Text = metin;
        _altBilgi.Tur = tur;
    }
}
