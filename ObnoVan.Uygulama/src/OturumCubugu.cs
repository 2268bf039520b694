using ObnoVan.Ortak.Kimlik;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Uygulama.Ag;
using ObnoVan.Uygulama.Gorunum;

namespace ObnoVan.Uygulama;

/// <summary>
/// İzlenen tarafın her zaman üstte duran küçük çubuğu: kimin bağlı olduğu ve ne zamandır, oturum içinde
/// izin verme/geri alma, sohbet, bağlantıyı kesme ve oturumun bildirimleri. Çubuğu kapatmak bağlantıyı keser.
/// </summary>
internal sealed class OturumCubugu : TemaliPencere
{
    private readonly AktifOturum _oturum;
    private readonly IzlenenOturumu _izlenen;
    private readonly Yazi _sure;
    private readonly BildirimHapi _bildirim;
    private readonly TemaliMenu _izinMenusu = new();
    private readonly System.Windows.Forms.Timer _saat = new() { Interval = 1000 };

    public OturumCubugu(AktifOturum oturum, IzlenenOturumu izlenen)
    {
        _oturum = oturum;
        _izlenen = izlenen;
        Text = "ObnoVan oturumu";
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(this.Olcek(620), this.Olcek(104));

        var kart = new Kart { Dock = DockStyle.Fill, Padding = new Padding(this.Olcek(12), this.Olcek(8), this.Olcek(12), this.Olcek(4)), Yaricap = 10 };
        var izgara = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, BackColor = Color.Transparent, Margin = new Padding(0) };
        izgara.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The first column takes the remaining width. The three button columns size to their
        // content.
        for (var i = 0; i < 3; i++) izgara.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        izgara.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        izgara.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var kim = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BackColor = Color.Transparent, Margin = new Padding(0) };
        kim.Controls.Add(new Yazi(DestekKimligi.Bicimle(oturum.KarsiId) + " bağlı", 10.5f, YaziTuru.Normal, kalin: true));
        _sure = new Yazi("", 9f, YaziTuru.Ikincil);
        kim.Controls.Add(_sure);
        izgara.Controls.Add(kim, 0, 0);

        foreach (var (ad, izin) in IzinKutulari.Adlar)
            _izinMenusu.Ekle(ad, () => IzinDegistir(ad, izin)).Tag = izin;
        _izinMenusu.Opening += (_, _) =>
        {
            // Check marks are refreshed from the live permissions each time the menu opens,
            // because permissions are also changed elsewhere.
            foreach (var oge in _izinMenusu.Items.OfType<ToolStripMenuItem>())
                oge.Checked = _oturum.Izinler.HasFlag((OturumIzinleri)oge.Tag!);
        };
        var izinler = new Dugme("İzinler ▾") { Margin = new Padding(this.Olcek(6), 0, 0, 0) };
        izinler.Click += (_, _) => _izinMenusu.Ac(izinler);
        izgara.Controls.Add(izinler, 1, 0);
        var sohbet = new Dugme("Sohbet") { Margin = new Padding(this.Olcek(6), 0, 0, 0) };
        sohbet.Click += (_, _) => _izlenen.SohbetAc();
        izgara.Controls.Add(sohbet, 2, 0);
        var kes = new Dugme("Bağlantıyı kes", DugmeTuru.Birincil) { Margin = new Padding(this.Olcek(6), 0, 0, 0) };
        kes.Click += (_, _) => _oturum.Bitir("Bağlantıyı siz kestiniz.", karsiyaBildir: true);
        izgara.Controls.Add(kes, 3, 0);

        _bildirim = new BildirimHapi { Dock = DockStyle.Fill, Height = this.Olcek(40), Margin = new Padding(0) };
        _bildirim.Goster("Bu bilgisayarın ekranı karşı tarafa gösteriliyor.", false);
        izgara.Controls.Add(_bildirim, 0, 1);
        izgara.SetColumnSpan(_bildirim, 4);

        // Dugme kendini boyutlandırmaz; yazısı sığsın diye genişlik tercih edilen boydan alınır.
        foreach (var d in new[] { izinler, sohbet, kes })
            d.Width = d.GetPreferredSize(Size.Empty).Width;

        kart.Controls.Add(izgara);
        Controls.Add(kart);

        // Kenarlıksız çubuk boş yerinden sürüklenerek taşınır.
        foreach (Control c in new Control[] { kart, izgara, kim, _bildirim })
            c.MouseDown += Surukle;

        _izlenen.Bildirim += Bildir;
        _saat.Tick += (_, _) => SureyiYaz();
        SureyiYaz();
        _saat.Start();
    }

    /// <summary>
    /// Shown without taking focus from the window the user is working in.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Falls back to 1280×720 when there is no primary screen.
        var alan = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
        Location = new Point(alan.Left + (alan.Width - Width) / 2, alan.Top + this.Olcek(8));
    }

    private void SureyiYaz()
    {
        var gecen = Saat.Simdi - _oturum.Baslangic;
        // Clamped so that a start time ahead of the clock shows 00:00 instead of a negative time.
        if (gecen < TimeSpan.Zero) gecen = TimeSpan.Zero;
        // Under an hour the format is mm:ss, for example 05:07. From an hour on it is h:mm:ss, for
        // example 1:05:07.
        _sure.Text = "Süre " + (gecen.TotalHours >= 1 ? gecen.ToString(@"h\:mm\:ss") : gecen.ToString(@"mm\:ss"));
    }

    private void IzinDegistir(string ad, OturumIzinleri izin)
    {
        // XOR flips only this flag. The message reports which way it went, and a revocation is
        // shown as a warning.
        var verildi = !_oturum.Izinler.HasFlag(izin);
        _izlenen.IzinleriDegistir(_oturum.Izinler ^ izin);
        Bildir($"{ad}: izin {(verildi ? "verildi" : "geri alındı")}.", !verildi);
    }

    private void Bildir(string metin, bool uyari) => _bildirim.Goster(metin, uyari);

    private void Surukle(object? gonderen, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        // WM_NCLBUTTONDOWN + HTCAPTION: pencereyi başlık çubuğundan tutulmuş gibi taşır.
        Yerel.ReleaseCapture();
        Yerel.SendMessage(Handle, 0xA1, 2, 0);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _saat.Dispose();
        _izinMenusu.Dispose();
        // Unsubscribed so that session notifications no longer reach a closed form.
        _izlenen.Bildirim -= Bildir;
        // Oturum zaten bittiyse Bitir bir şey yapmaz; çubuğu kullanıcı kapattıysa bağlantı kesilir.
        _oturum.Bitir("Bağlantıyı siz kestiniz.", karsiyaBildir: true);
        base.OnFormClosed(e);
    }
}
