using ObnoVan.Ortak.Kimlik;
using ObnoVan.Ortak.Tunel;
using ObnoVan.Uygulama.Gorunum;

namespace ObnoVan.Uygulama;

/// <summary>
/// Tüneller penceresi: bu bilgisayarın bir yerel bağlantı noktasını karşı bilgisayardan
/// erişilen bir hedefe açar, açık tünelleri canlı durumlarıyla listeler ve kapatır.
/// </summary>
internal sealed class TunelPenceresi : TemaliPencere
{
    private readonly TunelUcu _tunel;
    private readonly MetinKutusu _yerelPort = new("0 = boş bir numara", 11f) { Text = "0" };
    private readonly MetinKutusu _hedef = new("localhost", 11f) { Text = "localhost" };
    private readonly MetinKutusu _hedefPort = new("örn. 3389", 11f);
    private readonly Yazi _sonuc = new("", 9.5f, YaziTuru.Ikincil) { AutoSize = false, Dock = DockStyle.Fill, AutoEllipsis = true };
    private readonly TemaliListe _liste;
    private readonly Dugme _kapat = new("Tüneli kapat") { Margin = new Padding(8, 0, 0, 0) };
    private readonly System.Windows.Forms.Timer _yenile = new() { Interval = 1000 };

    public TunelPenceresi(TunelUcu tunel, string karsiId)
    {
        _tunel = tunel;
        Text = "Tüneller — " + DestekKimligi.Bicimle(karsiId);
        ClientSize = new Size(680, 460);
        MinimumSize = new Size(520, 360);
        StartPosition = FormStartPosition.CenterParent;

        var ac = new Dugme("Aç", DugmeTuru.Birincil) { Margin = new Padding(0, 0, 0, 0) };
        ac.Width = ac.GetPreferredSize(Size.Empty).Width + 16;
        ac.Click += (_, _) => Ac();
        _kapat.Width = _kapat.GetPreferredSize(Size.Empty).Width;
        _kapat.Enabled = false;
        _kapat.Click += (_, _) => Kapat();
        foreach (var kutu in new[] { _yerelPort, _hedef, _hedefPort })
        {
            kutu.Dock = DockStyle.Fill;
            kutu.Margin = new Padding(0, 0, 8, 0);
            // Pressing Enter in any of the three boxes opens the tunnel. SuppressKeyPress keeps
            // the key from also reaching the text box.
            kutu.Kutu.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Ac(); } };
        }

        _liste = new TemaliListe(cokluSecim: false);
        _liste.Columns.Add("Bu bilgisayarda", 150);
        _liste.Columns.Add("Karşıdaki hedef", 170);
        _liste.Columns.Add("Bağlantı", 80, HorizontalAlignment.Right);
        _liste.Columns.Add("Gelen", 100, HorizontalAlignment.Right);
        _liste.Columns.Add("Giden", 100, HorizontalAlignment.Right);
        _liste.SelectedIndexChanged += (_, _) => _kapat.Enabled = _liste.SelectedItems.Count > 0;

        var govde = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(12), BackColor = Color.Transparent };
        govde.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        govde.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        govde.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        govde.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // Kendiliğinden boyutlanan tablo Mono'da pencereden taşıyor: yükseklik elle verilir.
        var form = new TableLayoutPanel { Dock = DockStyle.Fill, Height = this.Olcek(72), ColumnCount = 4, RowCount = 2, Margin = new Padding(0), BackColor = Color.Transparent };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        form.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        form.Controls.Add(Etiket("Yerel bağlantı noktası"), 0, 0);
        form.Controls.Add(Etiket("Hedef (karşı bilgisayardan)"), 1, 0);
        form.Controls.Add(Etiket("Hedef bağlantı noktası"), 2, 0);
        form.Controls.Add(_yerelPort, 0, 1);
        form.Controls.Add(_hedef, 1, 1);
        form.Controls.Add(_hedefPort, 2, 1);
        form.Controls.Add(ac, 3, 1);
        ac.Anchor = AnchorStyles.Left;

        _sonuc.Height = this.Olcek(40);
        _sonuc.Margin = new Padding(0, 6, 0, 6);

        var kart = new Kart { Dock = DockStyle.Fill, Padding = new Padding(8), Margin = new Padding(0, 0, 0, 10) };
        kart.Controls.Add(_liste);

        var alt = new TableLayoutPanel { Dock = DockStyle.Fill, Height = this.Olcek(44), ColumnCount = 2, Margin = new Padding(0), BackColor = Color.Transparent };
        alt.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        alt.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var ipucu = Etiket("Yerel programlar 127.0.0.1 adresindeki numaraya bağlanır; bağlantı karşıdaki hedefe ulaşır.");
        // Uzun yazı pencereyi genişletmesin: sütuna sığdırılır, sığmazsa iki satıra iner.
        ipucu.AutoSize = false;
        ipucu.Dock = DockStyle.Fill;
        alt.Controls.Add(ipucu, 0, 0);
        alt.Controls.Add(_kapat, 1, 0);

        govde.Controls.Add(form, 0, 0);
        govde.Controls.Add(_sonuc, 0, 1);
        govde.Controls.Add(kart, 0, 2);
        govde.Controls.Add(alt, 0, 3);
        Controls.Add(govde);

        _yenile.Tick += (_, _) => Yenile();
        // The first refresh runs at once, so the list is not empty for the first second.
        _yenile.Start();
        Yenile();
    }

    private static Yazi Etiket(string metin) =>
        new(metin, 9f, YaziTuru.Ikincil) { Margin = new Padding(0, 0, 8, 4), Anchor = AnchorStyles.Left };

    private void Ac()
    {
        // Sayı olmayan giriş aralık dışı sayılır; TunelUcu o durumun cümlesini verir.
        var yerel = _yerelPort.Text.Trim().Length == 0 ? 0 : int.TryParse(_yerelPort.Text.Trim(), out var y) ? y : -1;
        // A blank or non-numeric target port becomes 0 and is passed on as it is.
        var hedefPort = int.TryParse(_hedefPort.Text.Trim(), out var h) ? h : 0;
        try
        {
            var tanim = _tunel.Ac(yerel, _hedef.Text, hedefPort);
            Sonuc($"Tünel açıldı: 127.0.0.1:{tanim.YerelPort} → {tanim.HedefMetni}", YaziTuru.Basari);
            Yenile();
        }
        catch (TunelHatasi hata)
        {
            Sonuc(hata.Message, YaziTuru.Hata);
        }
    }

    private void Kapat()
    {
        // The list is single-select, so only the first selected row matters. A row without a
        // TunelTanimi tag is ignored.
        if (_liste.SelectedItems.Count == 0 || _liste.SelectedItems[0].Tag is not TunelTanimi tanim) return;
        _tunel.Kapat(tanim.YerelPort);
        Sonuc($"Tünel kapatıldı: 127.0.0.1:{tanim.YerelPort} → {tanim.HedefMetni}", YaziTuru.Ikincil);
        Yenile();
    }

    private void Sonuc(string metin, YaziTuru tur)
    {
        _sonuc.Text = metin;
        _sonuc.Tur = tur;
    }

    /// <summary>Listeyi tünellerin anlık durumuyla yeniler; seçim yerel numaraya göre korunur.</summary>
    private void Yenile()
    {
        var tuneller = _tunel.Tuneller;
        // The selected port is captured before the rows may be cleared below. It is the only link
        // back to the selection after a rebuild.
        var secili = _liste.SelectedItems.Count > 0 ? (_liste.SelectedItems[0].Tag as TunelTanimi)?.YerelPort : null;
        _liste.BeginUpdate();
        // Satır sayısı değişmediyse yalnızca yazılar güncellenir; seçim ve kaydırma yerinde kalır.
        if (_liste.Items.Count != tuneller.Count)
        {
            _liste.Items.Clear();
            // Each row starts with five empty cells, one per column, so Yaz can index SubItems 0
            // to 4.
            foreach (var _ in tuneller) _liste.Items.Add(new ListViewItem(Enumerable.Repeat("", 5).ToArray()));
        }
        for (var i = 0; i < tuneller.Count; i++)
        {
            var d = tuneller[i];
            var satir = _liste.Items[i];
            satir.Tag = d.Tanim;
            Yaz(satir, 0, $"127.0.0.1:{d.Tanim.YerelPort}");
            Yaz(satir, 1, d.Tanim.HedefMetni);
            Yaz(satir, 2, d.EtkinBaglanti.ToString());
            Yaz(satir, 3, DosyaAlindiBildirimi.Boyut(d.Gelen));
            Yaz(satir, 4, DosyaAlindiBildirimi.Boyut(d.Giden));
            // Rows are matched to the remembered selection by local port number, not by position.
            if (secili == d.Tanim.YerelPort) satir.Selected = true;
        }
        _liste.EndUpdate();
        // The selected tunnel may have disappeared in this refresh, so the button state is taken
        // again.
        _kapat.Enabled = _liste.SelectedItems.Count > 0;
    }

    private static void Yaz(ListViewItem satir, int sutun, string metin)
    {
        // A cell is written only when its text changed, so the once-a-second refresh does not
        // repaint unchanged cells.
        if (satir.SubItems[sutun].Text != metin) satir.SubItems[sutun].Text = metin;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Disposing the timer stops Tick from calling Yenile on a closed window.
        _yenile.Dispose();
        base.OnFormClosed(e);
    }
}
