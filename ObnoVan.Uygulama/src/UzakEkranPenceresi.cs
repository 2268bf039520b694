using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ObnoVan.Ortak.Girdi;
using ObnoVan.Ortak.Kimlik;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Ortak.Tunel;
using ObnoVan.Uygulama.Ag;
using ObnoVan.Uygulama.Ekran;
using ObnoVan.Uygulama.Girdi;
using ObnoVan.Uygulama.Gorunum;

namespace ObnoVan.Uygulama;

/// <summary>
/// İzleyenin uzak ekran penceresi: üstte araç şeridi, altında uzak ekran yüzeyi. Pencere kapanınca
/// oturum biter. Karşı taraf yönetici yetkisiyle yeniden başlarken pencere açık kalır ve yeni
/// oturum aynı pencereye bağlanır.
/// </summary>
internal sealed class UzakEkranPenceresi : TemaliPencere
{
    private AktifOturum _oturum;
    private readonly DateTimeOffset _baslangic;
    private readonly UzakEkranYuzeyi _yuzey;
    private readonly OturumOrtakIsleri _ortak;
    private readonly TunelUcu _tunel;
    private PanoEsitleyici? _pano;
    /// <summary>
    /// It is written on the read thread in OturumBitti and read by the UI timer, so it is volatile.
    /// </summary>
    private volatile bool _oturumBitti;

    private readonly AracSeridi _serit = new();
    private readonly OturumSekmesi _sekme = new();
    private readonly BaglantiGostergesi _gosterge = new();
    private readonly BildirimHapi _hap = new();
    private readonly CubukSekmesi _cubukSekmesi = new() { Visible = false };
    private readonly ToolTip _ipucu = new();
    private readonly System.Windows.Forms.Timer _saniye = new() { Interval = 1000 };
    private readonly TemaliMenu _kaliteMenu = new(), _ekranMenu = new(), _dosyaMenu = new(), _digerMenu = new();
    private readonly ToolStripMenuItem[] _kaliteOgeleri;
    private readonly ToolStripMenuItem _gonderOge, _uzakDosyaOge, _panoOge, _yalnizcaIzleOge, _winOge, _cadOge;
    private readonly Dugme _tunelDugme;

    private SohbetPenceresi? _sohbet;
    private UzakDosyaPenceresi? _dosyaPenceresi;
    private TunelPenceresi? _tunelPenceresi;

    /// <summary>Karşının 83 ile bildirdiği izinler; ilk bildirime kadar null.</summary>
    private OturumIzinleri? _izinler;
    private KaliteTercihi _kalite = KaliteTercihi.Otomatik;
    private Rectangle[] _ekranlar = [];
    /// <summary>-1: bütün ekranlar.</summary>
    private int _secilenEkran = -1;
    private bool _panoAcik = true;
    private int _gecikme = -1;
    private DateTime _bildirimBitis = DateTime.MaxValue;

    /// <summary>Oturum, karşının yönetici yetkisiyle yeniden başlaması için bitti; yeni oturum bekleniyor.</summary>
    public bool DevamBekliyor { get; private set; }

    /// <summary>Karşının 66 ile gönderdiği devam sırrı; oturum bitince bu sırla yeniden bağlanılır.</summary>
    public string? DevamSirri { get; private set; }

    public UzakEkranPenceresi(AktifOturum oturum)
    {
        _oturum = oturum;
        _baslangic = oturum.Baslangic;
        Text = $"{DestekKimligi.Bicimle(oturum.KarsiId)} — {AnaPencere.UrunAdi}";
        var alan = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        // The window uses 92% of the working area, capped at 1440×900. Examples: 1920×1040 gives
        // 1440×900, and 1366×728 gives 1256×669.
        Size = new Size(Math.Min(1440, alan.Width * 92 / 100), Math.Min(900, alan.Height * 92 / 100));
        MinimumSize = new Size(640, 400);
        StartPosition = FormStartPosition.CenterScreen;
        AllowDrop = true;

        // Gönderim alandaki oturum üzerinden yapılır; devamda yeni oturuma kendiliğinden geçer.
        _yuzey = new UzakEkranYuzeyi((tur, icerik) => _oturum.Gonder(tur, icerik)) { Dock = DockStyle.Fill, AllowDrop = true };
        _yuzey.IlkKareGeldi += () => Bildir("Bağlantı kuruldu.", false);

        _ortak = new OturumOrtakIsleri(oturum, dosyaAlabilir: () => true, pingAt: true);
        _ortak.Gecikme += ms => _gecikme = ms;
        _ortak.Bildirim += Bildir;
        _ortak.SohbetGeldi += metin => Sohbet().Geldi(metin);

        _tunel = new TunelUcu((tur, icerik) => _oturum.GonderBekleAsync(tur, icerik), () => true);
        _tunel.Bildirim += Bildir;

        _pano = PanoKur(oturum);

        // ---------- araç şeridi ----------
        _kaliteOgeleri =
        [
            _kaliteMenu.Ekle("Otomatik", () => KaliteSec(KaliteTercihi.Otomatik)),
            _kaliteMenu.Ekle("En iyi görüntü", () => KaliteSec(KaliteTercihi.EnIyiGoruntu)),
            _kaliteMenu.Ekle("En hızlı", () => KaliteSec(KaliteTercihi.EnHizli)),
        ];
        // KaliteSec indexes this array with (int)kalite, so the menu order must match the
        // KaliteTercihi values.
        _kaliteOgeleri[0].Checked = true;
        // With no layout yet, the screen menu holds only "Tümü".
        EkranlariKur([]);

        _gonderOge = _dosyaMenu.Ekle("Dosya gönder…", DosyaSec);
        _uzakDosyaOge = _dosyaMenu.Ekle("Uzak dosyalar…", UzakDosyalariAc);
        _dosyaMenu.Ayirac();
        _panoOge = _dosyaMenu.Ekle("Pano eşitleme", () => { _panoAcik = !_panoAcik; DurumlariGuncelle(); });

        _digerMenu.Ekle("Ekran görüntüsü al", GoruntuKaydet);
        _yalnizcaIzleOge = _digerMenu.Ekle("Yalnızca izle", YalnizcaIzleDegistir);
        _digerMenu.Ayirac();
        _cadOge = _digerMenu.Ekle("Ctrl+Alt+Del gönder", () => _oturum.Gonder(OturumTurleri.CtrlAltDel, []));
        // Yerel sistemin kendine aldığı tuşlar yüzeyden geçmez; buradan gönderilir.
        _winOge = _digerMenu.Ekle("Windows tuşu gönder", () => _yuzey.TusGonder((KlavyeCevirici.VkLWin, true), (KlavyeCevirici.VkLWin, false)));
        _digerMenu.Ayirac();
        _digerMenu.Ekle("Yönetici yetkisi iste", () =>
        {
            _oturum.Gonder(OturumTurleri.YetkiIste, []);
            Bildir("Yönetici yetkisi istendi; karşı tarafın onayı bekleniyor.", false);
        });

        _tunelDugme = YeniDugme("Tüneller", TunelleriAc);
        var dugmeler = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, BackColor = Color.Transparent,
            Anchor = AnchorStyles.Right, Margin = new Padding(0),
        };
        dugmeler.Controls.Add(MenuDugmesi("Kalite", _kaliteMenu));
        dugmeler.Controls.Add(MenuDugmesi("Ekran", _ekranMenu));
        dugmeler.Controls.Add(YeniDugme("Sohbet", () => Sohbet().Goster()));
        dugmeler.Controls.Add(MenuDugmesi("Dosyalar", _dosyaMenu));
        dugmeler.Controls.Add(_tunelDugme);
        dugmeler.Controls.Add(MenuDugmesi("Diğer", _digerMenu));
        dugmeler.Controls.Add(YeniDugme("Bağlantıyı kes", Close, DugmeTuru.Ikincil));
        var gizle = YeniDugme("▴", SeridiGizle);
        _ipucu.SetToolTip(gizle, "Araç çubuğunu gizle");
        dugmeler.Controls.Add(gizle);

        _serit.Dock = DockStyle.Top;
        _serit.Height = this.Olcek(58);
        _serit.Padding = new Padding(this.Olcek(6), this.Olcek(4), this.Olcek(6), this.Olcek(5));
        _serit.ColumnCount = 4;
        _serit.RowCount = 1;
        _serit.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _serit.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _serit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _serit.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _serit.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _sekme.Anchor = AnchorStyles.Left;
        _gosterge.Anchor = AnchorStyles.Left;
        _hap.Dock = DockStyle.Fill;
        _serit.Controls.Add(_sekme, 0, 0);
        _serit.Controls.Add(_gosterge, 1, 0);
        _serit.Controls.Add(_hap, 2, 0);
        _serit.Controls.Add(dugmeler, 3, 0);
        _cubukSekmesi.Click += (_, _) => SeridiGoster();

        // Doldurulan denetim önce eklenir ki yerleşimde üst şeritten kalan alanı alsın.
        Controls.Add(_yuzey);
        Controls.Add(_serit);
        Controls.Add(_cubukSekmesi);
        // The tab must sit above the surface, which fills the whole client area once the strip is
        // hidden.
        _cubukSekmesi.BringToFront();

        _yuzey.DragEnter += SurukleGirdi;
        _yuzey.DragDrop += Birakildi;
        DragEnter += SurukleGirdi;
        DragDrop += Birakildi;

        _sekme.Ayarla(DestekKimligi.Bicimle(oturum.KarsiId), "00:00");
        _saniye.Tick += (_, _) => SaniyeGecti();
        _saniye.Start();
        // The surface gets focus so keystrokes go to the remote screen from the start.
        Shown += (_, _) => _yuzey.Focus();

        Baglan(oturum);
        DurumlariGuncelle();
        Bildir("Görüntü bekleniyor…", false);
    }

    // ---------- oturum ----------

    private void Baglan(AktifOturum oturum)
    {
        oturum.IletiGeldi += IletiGeldi;
        oturum.Bitti += OturumBitti;
    }

    private PanoEsitleyici PanoKur(AktifOturum oturum)
    {
        var pano = new PanoEsitleyici(oturum, baslangictaGonder: false);
        pano.Bildirim += Bildir;
        return pano;
    }

    /// <summary>Okuma iş parçacığında çalışır; arayüzü ilgilendiren işler arayüze taşınır.</summary>
    private void IletiGeldi(byte tur, byte[] icerik)
    {
        switch (tur)
        {
            case OturumTurleri.Ekran:
                _yuzey.PaketUygula(icerik);
                // Each applied frame is acknowledged, right after it is applied, on the read
                // thread.
                _oturum.Gonder(OturumTurleri.KareAlindi, []);
                break;
            case OturumTurleri.Imlec:
                _yuzey.ImlecGeldi(icerik);
                break;
            case OturumTurleri.EkranDurumu:
                Bildir(Encoding.UTF8.GetString(icerik), true);
                break;
            case OturumTurleri.EkranDuzeni:
                var ekranlar = EkranDuzeniOku(icerik);
                Arayuzde(() => EkranlariKur(ekranlar));
                break;
            case OturumTurleri.Izinler:
                // Only a one-byte payload is accepted. Any other length is ignored.
                if (icerik.Length == 1) Arayuzde(() => IzinleriUygula((OturumIzinleri)icerik[0]));
                break;
            case OturumTurleri.YetkiDurumu:
                Bildir(Encoding.UTF8.GetString(icerik), false);
                break;
            case OturumTurleri.YetkiDevam:
                // Bitti'den önce yazılır: okuma döngüsü kapatma iletisini bundan sonra işler.
                DevamSirri = Encoding.UTF8.GetString(icerik);
                Bildir("Karşı taraf yönetici yetkisiyle yeniden başlıyor; bağlantı kısa süre kopup yeniden kurulacak.", false);
                break;
            case OturumTurleri.Pano:
                // Pano yalnızca arayüz iş parçacığından yazılabilir.
                Arayuzde(() => _pano?.Geldi(icerik));
                break;
            // This range assumes the clipboard file message types are numbered one after another,
            // from PanoDosyaBaslik to PanoGrubu.
            case >= OturumTurleri.PanoDosyaBaslik and <= OturumTurleri.PanoGrubu:
                _pano?.DosyaIletisi(tur, icerik);
                break;
            default:
                // Messages OturumOrtakIsleri does not claim are offered to the tunnel end.
                if (!_ortak.Isle(tur, icerik)) _tunel.Isle(tur, icerik);
                break;
        }
    }

    private void OturumBitti(string sebep)
    {
        // The flag is set and the tunnels are cut on the calling thread, before the UI work is
        // queued.
        _oturumBitti = true;
        _tunel.HepsiniKes();
        Arayuzde(() =>
        {
            _pano?.Dispose();
            _pano = null;
            // Devam yoksa pencere de kapanır (AnaPencere de kapatır; ikinci Close bir şey yapmaz).
            if (DevamSirri is null && !DevamBekliyor) Close();
        });
    }

    /// <summary>Oturum, karşının yönetici yetkisiyle yeniden başlaması için bitti: pencere açık kalır.</summary>
    public void DevamBasladi()
    {
        DevamBekliyor = true;
        // Input stays blocked until the new session arrives.
        _yuzey.GirdiKapali = true;
        Text = $"{DestekKimligi.Bicimle(_oturum.KarsiId)} — yeniden bağlanıyor…";
        Bildir("Karşı taraf yönetici yetkisiyle yeniden başlıyor; yeniden bağlanıyor…", true, kalici: true);
        DurumlariGuncelle();
    }

    /// <summary>Yeniden kurulan oturumu bu pencereye bağlar.</summary>
    public void OturumuBagla(AktifOturum yeni)
    {
        // Handlers come off the old session before the new one is attached. Otherwise a stray
        // Bitti from the old session would close this window.
        _oturum.IletiGeldi -= IletiGeldi;
        _oturum.Bitti -= OturumBitti;
        _oturum = yeni;
        _oturumBitti = false;
        DevamBekliyor = false;
        DevamSirri = null;
        // Izin falls back to the new session's permissions until it sends its own.
        _izinler = null;
        _ortak.OturumuDegistir(yeni);
        _pano?.Dispose();
        _pano = PanoKur(yeni);
        Baglan(yeni);
        // Yeni süreç varsayılan kaliteyle başlar; seçilmiş bir tercih yeniden bildirilir.
        if (_kalite != KaliteTercihi.Otomatik) yeni.Gonder(OturumTurleri.Kalite, [(byte)_kalite]);
        Text = $"{DestekKimligi.Bicimle(yeni.KarsiId)} — {AnaPencere.UrunAdi}";
        DurumlariGuncelle();
        Bildir("Karşı tarafa yönetici yetkisiyle yeniden bağlanıldı.", false);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _saniye.Dispose();
        // Unsubscribing first keeps Bitir below from re-entering OturumBitti on this window.
        _oturum.IletiGeldi -= IletiGeldi;
        _oturum.Bitti -= OturumBitti;
        DevamSirri = null;
        DevamBekliyor = false;
        // If the session already ended, whether by the other side or by a resume, it is not ended
        // a second time.
        if (!_oturumBitti)
        {
            _oturumBitti = true;
            var oturum = _oturum;
            // Bitir, Bitti'yi dinleyenleri (AnaPencere bu pencereyi yeniden kapatır) çağırır; kapanış
            // bitsin diye sonraya bırakılır.
            if (SynchronizationContext.Current is { } baglam)
                baglam.Post(_ => oturum.Bitir("Bağlantıyı siz kestiniz.", karsiyaBildir: true), null);
            else
                oturum.Bitir("Bağlantıyı siz kestiniz.", karsiyaBildir: true);
        }
        _tunel.Dispose();
        _ortak.Dispose();
        _pano?.Dispose();
        _pano = null;
        _sohbet?.Close();
        _dosyaPenceresi?.Close();
        _tunelPenceresi?.Close();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _ipucu.Dispose();
            _kaliteMenu.Dispose();
            _ekranMenu.Dispose();
            _dosyaMenu.Dispose();
            _digerMenu.Dispose();
        }
        base.Dispose(disposing);
    }

    // ---------- izinler ----------

    private OturumIzinleri Izin => _izinler ?? _oturum.Izinler;

    private void IzinleriUygula(OturumIzinleri yeni)
    {
        var onceki = _izinler;
        _izinler = yeni;
        _oturum.Izinler = yeni;
        DurumlariGuncelle();
        if (onceki is not { } eski)
        {
            Bildir("İzinler: " + IzinAdlari(yeni), false);
            return;
        }
        // Example: old Girdi|Pano and new Pano|Tunel give acilan = Tunel and kapanan = Girdi.
        // Removing a permission is shown as a warning.
        var acilan = yeni & ~eski;
        var kapanan = eski & ~yeni;
        if (acilan == 0 && kapanan == 0) return;
        var parcalar = new List<string>();
        if (acilan != 0) parcalar.Add("karşı taraf izin verdi: " + IzinAdlari(acilan));
        if (kapanan != 0) parcalar.Add("karşı taraf izni kaldırdı: " + IzinAdlari(kapanan));
        var metin = string.Join("; ", parcalar);
        // metin is never empty here, because at least one part was added.
        Bildir(char.ToUpper(metin[0]) + metin.Substring(1), kapanan != 0);
    }

    private static string IzinAdlari(OturumIzinleri izinler)
    {
        var adlar = new (OturumIzinleri Izin, string Ad)[]
        {
            (OturumIzinleri.Girdi, "fare ve klavye"), (OturumIzinleri.Pano, "pano"),
            (OturumIzinleri.DosyaAl, "dosya gönderme"), (OturumIzinleri.DosyaErisim, "dosyalara erişim"),
            (OturumIzinleri.Tunel, "tünel"),
        }.Where(x => izinler.HasFlag(x.Izin)).Select(x => x.Ad).ToList();
        return adlar.Count == 0 ? "hiçbiri" : string.Join(", ", adlar);
    }

    /// <summary>İzinlere, yalnızca izle kipine ve devam beklemesine göre eylemleri açar ya da soluklaştırır.</summary>
    private void DurumlariGuncelle()
    {
        // While waiting to resume, everything is disabled as if no permission were granted.
        var izin = DevamBekliyor ? OturumIzinleri.Yok : Izin;
        _yuzey.GirdiKapali = !izin.HasFlag(OturumIzinleri.Girdi);
        var girdi = izin.HasFlag(OturumIzinleri.Girdi) && !_yuzey.YalnizcaIzle;
        _cadOge.Enabled = _winOge.Enabled = girdi;
        _gonderOge.Enabled = izin.HasFlag(OturumIzinleri.DosyaAl);
        _uzakDosyaOge.Enabled = izin.HasFlag(OturumIzinleri.DosyaErisim);
        _panoOge.Enabled = izin.HasFlag(OturumIzinleri.Pano);
        // The user's toggle is kept when the permission goes away. Syncing comes back on by itself
        // once the permission returns.
        _panoOge.Checked = _panoAcik && izin.HasFlag(OturumIzinleri.Pano);
        if (_pano is not null) _pano.Etkin = _panoOge.Checked;
        _tunelDugme.Enabled = izin.HasFlag(OturumIzinleri.Tunel);
    }

    // ---------- ekran seçenekleri ----------

    private void KaliteSec(KaliteTercihi kalite)
    {
        _kalite = kalite;
        // The choice is also stored, so OturumuBagla can resend it to a resumed session.
        _oturum.Gonder(OturumTurleri.Kalite, [(byte)kalite]);
        for (var i = 0; i < _kaliteOgeleri.Length; i++)
            _kaliteOgeleri[i].Checked = i == (int)kalite;
        Bildir("Görüntü kalitesi: " + _kaliteOgeleri[(int)kalite].Text, false);
    }

    /// <summary>21'in içeriği: her monitör için X, Y, genişlik, yükseklik (big-endian UInt16), görüntünün pikselinde.</summary>
    internal static Rectangle[] EkranDuzeniOku(byte[] icerik)
    {
        // Each monitor takes 8 bytes. A length that is not a multiple of 8 yields no monitors
        // rather than a partial list. Example: 16 bytes give 2 rectangles.
        if (icerik.Length % 8 != 0) return [];
        var ekranlar = new Rectangle[icerik.Length / 8];
        for (var i = 0; i < ekranlar.Length; i++)
        {
            var b = icerik.AsSpan(i * 8);
            ekranlar[i] = new Rectangle(BinaryPrimitives.ReadUInt16BigEndian(b), BinaryPrimitives.ReadUInt16BigEndian(b.Slice(2)),
                BinaryPrimitives.ReadUInt16BigEndian(b.Slice(4)), BinaryPrimitives.ReadUInt16BigEndian(b.Slice(6)));
        }
        return ekranlar;
    }

    private void EkranlariKur(Rectangle[] ekranlar)
    {
        _ekranlar = ekranlar;
        _ekranMenu.Items.Clear();
        _ekranMenu.Ekle("Tümü", () => EkranSec(-1));
        for (var i = 0; i < ekranlar.Length; i++)
        {
            var no = i;
            _ekranMenu.Ekle($"Ekran {i + 1} ({ekranlar[i].Width}×{ekranlar[i].Height})", () => EkranSec(no));
        }
        // The chosen monitor is kept only if its index still exists. Example: index 2 with only 2
        // monitors falls back to -1 (all).
        EkranSec(_secilenEkran < ekranlar.Length ? _secilenEkran : -1);
    }

    /// <summary>Tek bir monitörü (ya da -1 ile hepsini) gösterir; tıklamalar da o monitöre düşer.</summary>
    private void EkranSec(int no)
    {
        _secilenEkran = no;
        _yuzey.Kaynak = no < 0 ? null : _ekranlar[no];
        for (var i = 0; i < _ekranMenu.Items.Count; i++)
            ((ToolStripMenuItem)_ekranMenu.Items[i]).Checked = i == no + 1;
        _yuzey.Invalidate();
    }

    private void GoruntuKaydet()
    {
        // GoruntuKopyasi returns null before the first frame.
        using var goruntu = _yuzey.GoruntuKopyasi();
        if (goruntu is null)
        {
            Bildir("Henüz görüntü gelmedi.", true);
            return;
        }
        try
        {
            var klasor = DiskDeposu.Klasor;
            Directory.CreateDirectory(klasor);
            var yol = Path.Combine(klasor, $"Ekran görüntüsü {Saat.Simdi:yyyy-MM-dd HH.mm.ss}.png");
            goruntu.Save(yol, ImageFormat.Png);
            Bildir("Ekran görüntüsü kaydedildi: " + yol, false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ExternalException)
        {
            Bildir("Ekran görüntüsü kaydedilemedi: " + e.Message, true);
        }
    }

    private void YalnizcaIzleDegistir()
    {
        var acik = !_yuzey.YalnizcaIzle;
        // Basılı kalan tuşlar önce bırakılır; sonra hiçbir girdi gitmez.
        if (acik) _yuzey.HepsiniBirak();
        _yuzey.YalnizcaIzle = acik;
        _yalnizcaIzleOge.Checked = acik;
        DurumlariGuncelle();
        Bildir(acik ? "Yalnızca izleniyor: fare ve klavye gönderilmiyor." : "Fare ve klavye yeniden gönderiliyor.", false);
    }

    // ---------- dosyalar, sohbet, tüneller ----------

    private SohbetPenceresi Sohbet() =>
        _sohbet ??= new SohbetPenceresi(_oturum.KarsiId, metin => _ortak.SohbetGonder(metin));

    private void DosyaSec()
    {
        using var secim = new OpenFileDialog { Multiselect = true, Title = "Karşıya gönderilecek dosyalar" };
        if (secim.ShowDialog(this) == DialogResult.OK) DosyalariGonder(secim.FileNames);
    }

    private void SurukleGirdi(object? kaynak, DragEventArgs e) =>
        e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;

    private void Birakildi(object? kaynak, DragEventArgs e)
    {
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] yollar) DosyalariGonder(yollar);
    }

    /// <summary>
    /// This is async void, so every exception is caught here rather than reaching the message loop.
    /// </summary>
    private async void DosyalariGonder(string[] yollar)
    {
        // Sending is refused while the permission is missing or a resume is pending.
        if (!Izin.HasFlag(OturumIzinleri.DosyaAl) || DevamBekliyor)
        {
            Bildir("Karşı taraf dosya almayı kapattı.", true);
            return;
        }
        try { await _ortak.DosyalariGonderAsync(yollar); }
        catch (Exception e) { Bildir("Dosya gönderilemedi: " + e.Message, true); }
    }

    private void UzakDosyalariAc()
    {
        // The window is created again once the user has closed it, since a closed form is
        // disposed.
        if (_dosyaPenceresi is null || _dosyaPenceresi.IsDisposed)
        {
            _dosyaPenceresi = new UzakDosyaPenceresi(_ortak, _oturum.KarsiId);
            _dosyaPenceresi.Show(this);
        }
        else _dosyaPenceresi.Activate();
    }

    private void TunelleriAc()
    {
        if (_tunelPenceresi is null || _tunelPenceresi.IsDisposed)
        {
            _tunelPenceresi = new TunelPenceresi(_tunel, _oturum.KarsiId);
            _tunelPenceresi.Show(this);
        }
        else _tunelPenceresi.Activate();
    }

    // ---------- şerit ----------

    private Dugme YeniDugme(string metin, Action tikla, DugmeTuru tur = DugmeTuru.Hayalet)
    {
        // Şeritte bildirime yer kalsın diye düğmeler dar tutulur.
        var d = new Dugme(metin, tur) { Font = Tema.Kalin(9.5f), Margin = new Padding(0) };
        d.Width = TextRenderer.MeasureText(metin, d.Font).Width + this.Olcek(16);
        d.Click += (_, _) => tikla();
        return d;
    }

    private Dugme MenuDugmesi(string metin, TemaliMenu menu)
    {
        Dugme? d = null;
        // The click lambda reads d only when clicked, after the assignment, so the null-forgiving
        // use is sound.
        d = YeniDugme(metin + " ▾", () => menu.Ac(d!));
        return d;
    }

    private void SeridiGizle()
    {
        _serit.Visible = false;
        _cubukSekmesi.Visible = true;
        CubukSekmesiniYerlestir();
        _yuzey.Focus();
    }

    private void SeridiGoster()
    {
        _cubukSekmesi.Visible = false;
        _serit.Visible = true;
    }

    private void CubukSekmesiniYerlestir() =>
        _cubukSekmesi.Location = new Point((ClientSize.Width - _cubukSekmesi.Width) / 2, 0);

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        CubukSekmesiniYerlestir();
    }

    private void SaniyeGecti()
    {
        var gecen = Saat.Simdi - _baslangic;
        // Examples: 3725 s shows "1:02:05", and 125 s shows "02:05".
        var sure = gecen.TotalHours >= 1
            ? $"{(int)gecen.TotalHours}:{gecen.Minutes:00}:{gecen.Seconds:00}"
            : $"{gecen.Minutes:00}:{gecen.Seconds:00}";
        _sekme.Ayarla(DestekKimligi.Bicimle(_oturum.KarsiId), DevamBekliyor ? "yeniden bağlanıyor…" : sure);
        // Sayaç her saniye sıfırlandığı için okunan sayı saniyedeki kare sayısıdır.
        _gosterge.Ayarla(DevamBekliyor || _oturumBitti ? -1 : _gecikme, _yuzey.KareSayisiAl());
        // This is checked once a second, so a notice clears up to a second after its deadline.
        if (DateTime.UtcNow > _bildirimBitis)
        {
            _hap.Goster("", false);
            _bildirimBitis = DateTime.MaxValue;
        }
    }

    // ---------- bildirim ----------

    /// <summary>Her iş parçacığından çağrılabilir; hap kısa bir süre sonra kendiliğinden silinir.</summary>
    private void Bildir(string metin, bool uyari) => Bildir(metin, uyari, kalici: false);

    private void Bildir(string metin, bool uyari, bool kalici) => Arayuzde(() =>
    {
        _hap.Goster(metin, uyari);
        _ipucu.SetToolTip(_hap, metin);
        // Warnings stay 15 s and other notices 8 s. A lasting notice never expires and stays until
        // the next Bildir.
        _bildirimBitis = kalici ? DateTime.MaxValue : DateTime.UtcNow + TimeSpan.FromSeconds(uyari ? 15 : 8);
    });

    private void Arayuzde(Action islem)
    {
        // Work queued for a closed window is dropped.
        if (IsDisposed) return;
        if (!InvokeRequired)
        {
            islem();
            return;
        }
        try { BeginInvoke(islem); }
        catch (InvalidOperationException) { } // pencere bu arada kapandı
    }
}
