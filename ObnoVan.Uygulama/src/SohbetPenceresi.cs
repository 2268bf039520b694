/*
 * Shows a chat history with one peer and sends typed lines through a callback from the caller.
 * Enter and the send button both go through Gonder, which forwards the trimmed text and echoes it
 * locally. Incoming text arrives through Geldi, which appends it, shows a hidden window without
 * taking focus, and flashes an unfocused one. A user close only hides the window; a real close
 * needs the public Close.
 */
using ObnoVan.Ortak.Kimlik;
using ObnoVan.Uygulama.Girdi;
using ObnoVan.Uygulama.Gorunum;

namespace ObnoVan.Uygulama;

/// <summary>
/// Karşı tarafla sohbet penceresi. X tuşu pencereyi kapatmaz, gizler.
/// </summary>
sealed class SohbetPenceresi : TemaliPencere
{
    private readonly RichTextBox _gecmis;
    private readonly MetinKutusu _yazi;
    private readonly Action<string> _gonder;
    private readonly string _karsiAdi;
    /// <summary>
    /// The first flag lets OnFormClosing really close; the second is read by ShowWithoutActivation
    /// and set by Goster just before Show.
    /// </summary>
    private bool _kapatilabilir, _etkinlestirmeden;

    /// <param name="karsiId">Ham hesap numarası — pencere başlığında biçimli gösterilir.</param>
    public SohbetPenceresi(string karsiId, Action<string> gonder)
    {
        _gecmis = new RichTextBox { ReadOnly = true, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill, DetectUrls = false, ScrollBars = RichTextBoxScrollBars.Vertical, TabStop = false };
        _yazi = new MetinKutusu("İleti yazın, Enter ile gönderin", 10.5f);
        _gonder = gonder;
        _karsiAdi = DestekKimligi.Bicimle(karsiId);

        Text = "Sohbet — " + _karsiAdi;
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(380, 460);
        MinimumSize = new Size(300, 320);
        ShowInTaskbar = true;
        TopMost = true;

        var govde = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(12), BackColor = Color.Transparent };
        govde.RowStyles.Add(new(SizeType.Percent, 100));
        govde.RowStyles.Add(new(SizeType.AutoSize));

        var gecmisKart = new Kart { Dock = DockStyle.Fill, Padding = new Padding(12), Margin = new Padding(0, 0, 0, 10) };
        gecmisKart.Controls.Add(_gecmis);
        govde.Controls.Add(gecmisKart, 0, 0);

        var alt = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0), BackColor = Color.Transparent };
        alt.ColumnStyles.Add(new(SizeType.Percent, 100));
        alt.ColumnStyles.Add(new(SizeType.AutoSize));
        _yazi.Dock = DockStyle.Fill;
        _yazi.Margin = new Padding(0, 0, 8, 0);
        // Input is capped at the shared chat length limit, so a sent line never exceeds it.
        _yazi.Kutu.MaxLength = OturumOrtakIsleri.EnUzunSohbet;
        var gonderDugme = new Dugme("Gönder", DugmeTuru.Birincil) { Width = 90, Height = 44, Margin = new Padding(0) };
        alt.Controls.Add(_yazi, 0, 0);
        alt.Controls.Add(gonderDugme, 1, 0);
        govde.Controls.Add(alt, 0, 1);
        Controls.Add(govde);

        gonderDugme.Click += (_, _) => Gonder();
        // SuppressKeyPress keeps Enter from inserting a newline or beeping before the send.
        _yazi.Kutu.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Gonder(); } };
    }

    protected override void TemayiUygula(Tema tema)
    {
        base.TemayiUygula(tema);
        _gecmis.BackColor = tema.Kart;
        _gecmis.ForeColor = tema.Yazi;
    }

    private void Gonder()
    {
        string metin = _yazi.Text.Trim();
        // Whitespace-only input is dropped before the callback, so nothing is sent or echoed.
        if (metin.Length == 0) return;
        _gonder(metin);
        Ekle("Siz", metin, kendim: true);
        _yazi.Text = "";
    }

    public void Geldi(string metin)
    {
        Ekle(_karsiAdi, metin, kendim: false);
        if (!Visible) Goster(onaGetir: false);
        // Flashing happens only when focus is elsewhere, so an active conversation is not
        // interrupted.
        if (!ContainsFocus) FlashWindow(Handle, true);
    }

    private void Ekle(string kim, string metin, bool kendim)
    {
        var t = Tema.Simdiki;
        // Putting the caret at the end makes each Selection style apply only to the next appended
        // run: bold name, small secondary time, normal body.
        _gecmis.SelectionStart = _gecmis.TextLength;
        _gecmis.SelectionFont = Tema.Kalin(9f);
        // Own lines use the accent colour; the peer's lines use the success colour.
        _gecmis.SelectionColor = kendim ? t.Vurgu : t.Basari;
        _gecmis.AppendText(kim + "  ");
        _gecmis.SelectionFont = Tema.YaziTipi(8.5f);
        _gecmis.SelectionColor = t.IkincilYazi;
        _gecmis.AppendText($"{Saat.Simdi:HH:mm}\n");
        _gecmis.SelectionFont = Tema.YaziTipi(10f);
        _gecmis.SelectionColor = t.Yazi;
        _gecmis.AppendText(metin + "\n\n");
        _gecmis.ScrollToCaret();
    }

    /// <summary>Gelen iletiyle açılan pencere (onaGetir false) odağı almaz.</summary>
    protected override bool ShowWithoutActivation => _etkinlestirmeden;

    public void Goster(bool onaGetir = true)
    {
        if (!Visible)
        {
            // Without a primary screen, a 1280x720 area is assumed. The window sits 16 pixels from
            // the bottom-right corner; for a 1920-wide area and a 400-wide window, x is 1504.
            var alan = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
            Location = new Point(alan.Right - Width - 16, alan.Bottom - Height - 16);
            // This is set before Show because ShowWithoutActivation is consulted when the window
            // appears.
            _etkinlestirmeden = !onaGetir;
            Show();
        }
        // An already visible window is also brought forward and its input box focused.
        if (onaGetir) { Activate(); _yazi.Kutu.Focus(); }
    }

    public new void Close() { _kapatilabilir = true; base.Close(); }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only user-initiated closes are turned into a hide; other close reasons proceed normally.
        if (!_kapatilabilir && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Called with true, this flashes the window's caption and taskbar button once.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool FlashWindow(nint h, bool ters);
}
