using ObnoVan.Ortak.Dosya;
using ObnoVan.Ortak.Kimlik;
using ObnoVan.Uygulama.Girdi;
using ObnoVan.Uygulama.Gorunum;

namespace ObnoVan.Uygulama;

/// <summary>
/// Karşı bilgisayarın klasörlerini gezen küçük pencere: kök listesinden başlar, klasör açar,
/// üst klasöre çıkar ve seçilen dosya ya da klasörü (klasör zip olarak gelir) ister.
/// </summary>
internal sealed class UzakDosyaPenceresi : TemaliPencere
{
    private readonly OturumOrtakIsleri _ortak;
    private readonly TemaliListe _liste;
    private readonly Yazi _yolYazi = new("", 10f, YaziTuru.Normal, true) { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private readonly Yazi _durum = new("", 9.5f, YaziTuru.Ikincil) { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private readonly Dugme _yukari = new("Yukarı") { Margin = new Padding(0, 0, 8, 0) };
    private readonly Dugme _yenile = new("Yenile") { Margin = new Padding(0, 0, 8, 0) };
    private readonly Dugme _al = new("Al", DugmeTuru.Birincil) { Margin = new Padding(8, 0, 0, 0) };
    private DizinIcerigi? _icerik;

    public UzakDosyaPenceresi(OturumOrtakIsleri ortak, string karsiId)
    {
        _ortak = ortak;
        Text = "Uzak dosyalar — " + DestekKimligi.Bicimle(karsiId);
        ClientSize = new Size(680, 500);
        MinimumSize = new Size(420, 320);
        StartPosition = FormStartPosition.CenterParent;

        _liste = new TemaliListe(cokluSecim: true);
        _liste.Columns.Add("Ad", 340);
        _liste.Columns.Add("Boyut", 110, HorizontalAlignment.Right);
        _liste.Columns.Add("Değiştirilme", 150);
        _liste.ItemActivate += (_, _) => SeciliyiAc();
        _liste.SelectedIndexChanged += (_, _) => _al.Enabled = _liste.SelectedItems.Count > 0;

        foreach (var d in new[] { _yukari, _yenile, _al })
            d.Width = d.GetPreferredSize(Size.Empty).Width;
        _yukari.Enabled = false;
        _al.Enabled = false;
        // Ust is null at the root list, so the button does nothing there.
        _yukari.Click += (_, _) => { if (_icerik?.Ust is { } ust) Iste(ust); };
        // Before any listing arrives, refreshing asks for the root list (empty path).
        _yenile.Click += (_, _) => Iste(_icerik?.Yol ?? "");
        _al.Click += (_, _) => SecilileriIste();

        var govde = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12), BackColor = Color.Transparent };
        govde.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        govde.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        govde.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var ust = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, Margin = new Padding(0, 0, 0, 10), BackColor = Color.Transparent };
        ust.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ust.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ust.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        ust.Controls.Add(_yukari, 0, 0);
        ust.Controls.Add(_yenile, 1, 0);
        ust.Controls.Add(_yolYazi, 2, 0);

        var kart = new Kart { Dock = DockStyle.Fill, Padding = new Padding(8), Margin = new Padding(0, 0, 0, 10) };
        kart.Controls.Add(_liste);

        var alt = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0), BackColor = Color.Transparent };
        alt.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        alt.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        alt.Controls.Add(_durum, 0, 0);
        alt.Controls.Add(_al, 1, 0);

        govde.Controls.Add(ust, 0, 0);
        govde.Controls.Add(kart, 0, 1);
        govde.Controls.Add(alt, 0, 2);
        Controls.Add(govde);

        _ortak.DizinGeldi += DizinGeldi;
        _ortak.Bildirim += BildirimGeldi;
        // An empty path requests the root list of the other computer.
        Iste("");
    }

    private void Iste(string yol)
    {
        Durum("Yükleniyor…", false);
        _ortak.DizinIste(yol);
    }

    private void DizinGeldi(DizinIcerigi icerik)
    {
        // A listing can still arrive after the window is closed. It is dropped then.
        if (IsDisposed) return;
        // Ret ya da okuma hatası: önceki liste yerinde kalır, sebep gösterilir.
        if (icerik.Hata is { } hata)
        {
            Durum(hata, true);
            return;
        }
        _icerik = icerik;
        // The root list has an empty path, so a readable name is shown in its place.
        _yolYazi.Text = icerik.Yol.Length == 0 ? "Bu bilgisayar" : icerik.Yol;
        _yukari.Enabled = icerik.Ust is not null;
        _liste.BeginUpdate();
        _liste.Items.Clear();
        foreach (var oge in icerik.Ogeler)
        {
            _liste.Items.Add(new ListViewItem(new[]
            {
                oge.Ad,
                oge.Klasor ? "Klasör" : DosyaAlindiBildirimi.Boyut(oge.Boyut),
                oge.Degisme?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "",
            }) { Tag = oge });
        }
        _liste.EndUpdate();
        // Rebuilding the list clears the selection, so "Al" is disabled until something is chosen
        // again.
        _al.Enabled = false;
        Durum($"{icerik.Ogeler.Count} öğe. Klasörü açmak için çift tıklayın; almak için seçip \"Al\"a basın.", false);
    }

    private void BildirimGeldi(string metin, bool uyari)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            // The handle may be destroyed between the check and the call while the window closes.
            // The notice is then dropped.
            try { BeginInvoke(() => BildirimGeldi(metin, uyari)); } catch (InvalidOperationException) { }
            return;
        }
        Durum(metin, uyari);
    }

    private void Durum(string metin, bool hata)
    {
        _durum.Text = metin;
        _durum.Tur = hata ? YaziTuru.Hata : YaziTuru.Ikincil;
    }

    private void SeciliyiAc()
    {
        // Only a single selected folder opens. Activating a file or several items does nothing.
        if (_liste.SelectedItems.Count == 1 && _liste.SelectedItems[0].Tag is DizinOgesi { Klasor: true } oge)
            Iste(TamYol(oge));
    }

    private void SecilileriIste()
    {
        foreach (ListViewItem satir in _liste.SelectedItems)
            if (satir.Tag is DizinOgesi oge) _ortak.DosyaIste(TamYol(oge));
    }

    /// <summary>Kök listesindeki kısayollar tam yolu taşır; ötekiler bulunulan klasöre eklenir.</summary>
    private string TamYol(DizinOgesi oge)
    {
        // A root-list shortcut returns its own full path and ignores the current folder.
        if (oge.Yol is { } yol) return yol;
        var dizin = _icerik?.Yol ?? "";
        // Ayırıcı karşı bilgisayarın yolundan anlaşılır (Windows'ta \, Mono altında /).
        var ayirici = dizin.Contains('\\') ? '\\' : '/';
        return dizin.TrimEnd(ayirici) + ayirici + oge.Ad;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Unsubscribing stops the shared object from calling into this closed window.
        _ortak.DizinGeldi -= DizinGeldi;
        _ortak.Bildirim -= BildirimGeldi;
        base.OnFormClosed(e);
    }
}
