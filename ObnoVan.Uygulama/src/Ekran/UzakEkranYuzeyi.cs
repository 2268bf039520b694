/*
 * A WinForms control that draws a remote screen and sends local mouse and keyboard input back
 * through the _gonder callback, tagged with a session type byte. Incoming packets patch a
 * persistent bitmap with JPEG tiles. The control then repaints, scaling the picture to fit and
 * drawing the remote cursor as an arrow. PaketUygula may run off the UI thread, so _kilit guards
 * the bitmap against painting and coordinate mapping, and UI work is marshalled with BeginInvoke.
 * Kaynak optionally narrows everything to a sub-rectangle, and drawing, pointer mapping and
 * screenshots all use the same clipped area. Whenever a packet or tile cannot be applied, a key
 * frame is requested from the other side.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using ObnoVan.Ortak.Ekran;
using ObnoVan.Ortak.Girdi;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Uygulama.Gorunum;

namespace ObnoVan.Uygulama.Ekran;

/// <summary>
/// Uzak ekranı çizen yüzey. Kendi klavye/fare girdisini yakalayıp doğrudan ağa
/// yollar.
/// </summary>
internal sealed class UzakEkranYuzeyi : Control
{
    /// <summary>
    /// The horizontal wheel message, handled in WndProc because Control only raises MouseWheel for
    /// the vertical wheel.
    /// </summary>
    private const int WmMouseHWheel = 0x020E;
    /// <summary>
    /// MapVirtualKey mode that translates a virtual key to its unshifted character.
    /// </summary>
    private const uint MapvkVkToChar = 2;

    private readonly object _kilit = new();
    private readonly KlavyeCevirici _klavye = new();
    /// <summary>
    /// Takes a session message type and its payload; it is called from the UI thread and from
    /// whichever thread calls PaketUygula.
    /// </summary>
    private readonly Action<byte, byte[]> _gonder;

    private Bitmap? _goruntu;
    /// <summary>
    /// The button held down, if any; while it is set, pointer positions outside the picture are
    /// still sent, clamped to the edge.
    /// </summary>
    private FareDugmesi _basiliDugme = FareDugmesi.Yok;
    public Rectangle? Kaynak { get; set; }

    public bool YalnizcaIzle { get; set; }
    public bool GirdiKapali { get; set; }
    public event Action? IlkKareGeldi;
    /// <summary>
    /// Remote cursor position in remote pixels, plus whether it should be shown.
    /// </summary>
    private (int X, int Y, bool Goster) _imlec;
    /// <summary>
    /// Counts applied packets; KareSayisiAl returns the count and resets it, giving a per-interval
    /// frame count.
    /// </summary>
    private int _kareSayaci;

    [DllImport("user32.dll", EntryPoint = "GetKeyState")]
    private static extern short GetKeyState(int vk);

    [DllImport("user32.dll", EntryPoint = "MapVirtualKey")]
    private static extern uint MapVirtualKey(uint kod, uint tur);

    public int KareSayisiAl() => Interlocked.Exchange(ref _kareSayaci, 0);

    /// <summary>Görselden bağımsız bir kopya — ekran görüntüsü almak için.</summary>
    public Bitmap? GoruntuKopyasi()
    {
        lock (_kilit)
        {
            if (_goruntu is null) return null;
            var alan = GecerliKaynak(_goruntu.Size);
            // Copies only the visible area, as 24-bit, into a new bitmap, so later disposal of
            // _goruntu does not affect it.
            return _goruntu.Clone(alan, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        }
    }

    /// <summary>Çizildiği ve yakalandığı aralık. Geçici görünüm yoksa tamamı.</summary>
    private Rectangle GecerliKaynak(Size uzak)
    {
        var tam = new Rectangle(Point.Empty, uzak);
        if (Kaynak is not { } k) return tam;
        // Kaynak is clipped to the image, e.g. (1800,0,400,300) on a 1920×1080 image becomes
        // (1800,0,120,300); if nothing overlaps, the whole image is used.
        k.Intersect(tam);
        return k.Width > 0 && k.Height > 0 ? k : tam;
    }

    public bool KareVar
    {
        get { lock (_kilit) return _goruntu is not null; }
    }

    public UzakEkranYuzeyi(Action<byte, byte[]> gonder)
    {
        _gonder = gonder;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.UserPaint, true);
        TabStop = true;
        BackColor = Color.FromArgb(14, 16, 20);
    }

    // ---------- karşıdan gelen paketler ----------

    private Point _sonFare = new(-1, -1);

    public void PaketUygula(byte[] paket)
    {
        // An unreadable packet cannot be patched in, so a fresh key frame is requested.
        if (!EkranPaketi.Oku(paket, out var genislik, out var yukseklik, out var tamMi, out var karolar))
        {
            _gonder(OturumTurleri.AnahtarKareIste, Array.Empty<byte>());
            return;
        }

        var ilk = false;
        lock (_kilit)
        {
            var buyuklukAynidi = _goruntu is not null &&
                                 _goruntu.Width == genislik && _goruntu.Height == yukseklik;
            if (!buyuklukAynidi)
            {
                // A partial update cannot be applied to a missing or differently sized bitmap, so
                // it is dropped and a full frame requested; only a full frame may create the
                // bitmap.
                if (!tamMi)
                {
                    _gonder(OturumTurleri.AnahtarKareIste, Array.Empty<byte>());
                    return;
                }
                // True only for the very first bitmap, not for a later resolution change, so
                // IlkKareGeldi fires once.
                ilk = _goruntu is null;
                _goruntu?.Dispose();
                _goruntu = new Bitmap(genislik, yukseklik, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            }
            using var g = Graphics.FromImage(_goruntu!);
            // SourceCopy makes tile pixels replace the old ones instead of blending.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            foreach (var k in karolar)
            {
                try
                {
                    using var goruntu = Jpeg.Ac(k.Veri);
                    g.DrawImage(goruntu,
                        new Rectangle(k.X, k.Y, k.Genislik, k.Yukseklik),
                        new Rectangle(0, 0, goruntu.Width, goruntu.Height),
                        GraphicsUnit.Pixel);
                }
                catch (ArgumentException)
                {
                    // A tile that fails to decode leaves stale pixels, so a key frame is requested
                    // while the remaining tiles are still drawn.
                    _gonder(OturumTurleri.AnahtarKareIste, Array.Empty<byte>());
                }
            }
        }
        Interlocked.Increment(ref _kareSayaci);

        // BeginInvoke needs a window handle, so before the handle exists the frame is stored but
        // not painted.
        if (IsHandleCreated)
            BeginInvoke(() =>
            {
                Invalidate();
                if (ilk) IlkKareGeldi?.Invoke();
            });
    }

    public void ImlecGeldi(byte[] b)
    {
        // Five bytes: X and Y as big-endian 16-bit values, then 1 if the cursor is visible.
        if (b.Length != 5) return;
        _imlec = (BinaryPrimitives.ReadUInt16BigEndian(b),
                  BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(2)), b[4] == 1);
        if (IsHandleCreated) BeginInvoke((Action)Invalidate);
    }

    // ---------- çizim ----------

    private RectangleF CizimAlani(Size uzak)
    {
        uzak = GecerliKaynak(uzak).Size;
        // One scale for both axes keeps the aspect ratio, and the picture is centered; e.g.
        // 800×600 over 1920×1080 gives scale 0.4167, size 800×450 and top 75.
        var oran = Math.Min((float)ClientSize.Width / uzak.Width, (float)ClientSize.Height / uzak.Height);
        var genislik = uzak.Width * oran;
        var yukseklik = uzak.Height * oran;
        return new RectangleF((ClientSize.Width - genislik) / 2, (ClientSize.Height - yukseklik) / 2, genislik, yukseklik);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);

        lock (_kilit)
        {
            if (_goruntu is null) return;
            var kaynak = GecerliKaynak(_goruntu.Size);
            var hedef = CizimAlani(_goruntu.Size);
            var katsayi = hedef.Width / kaynak.Width;
            // At 1:1 nearest neighbor keeps pixels sharp; any other scale uses bilinear smoothing.
            g.InterpolationMode = Math.Abs(katsayi - 1f) < 0.01f
                ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor
                : System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(_goruntu, hedef, kaynak, GraphicsUnit.Pixel);

            // The cursor is drawn only inside the visible area and is positioned with the same
            // scale as the image.
            if (_imlec.Goster && kaynak.Contains(_imlec.X, _imlec.Y))
            {
                var ix = hedef.X + (_imlec.X - kaynak.X) * katsayi;
                var iy = hedef.Y + (_imlec.Y - kaynak.Y) * katsayi;
                var olcek = TemaYardimci.Olcek(this);
                // Fare imlecine benzer bir ok — uzak tarafın imlecini çiziyoruz, kendi değil.
                PointF[] ok =
                [
                    new PointF(ix, iy), new PointF(ix, iy + 17 * olcek),
                    new PointF(ix + 4.5f * olcek, iy + 12.5f * olcek), new PointF(ix + 7.5f * olcek, iy + 19 * olcek),
                    new PointF(ix + 10 * olcek, iy + 18 * olcek), new PointF(ix + 7 * olcek, iy + 11.5f * olcek),
                    new PointF(ix + 12 * olcek, iy + 11.5f * olcek)
                ];
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillPolygon(Brushes.White, ok);
                using var kalem = new Pen(Color.Black, 1f);
                g.DrawPolygon(kalem, ok);
            }
        }
    }

    // ---------- girdi gönderimi ----------

    private bool UzakNokta(Point p, out int x, out int y)
    {
        x = y = 0;
        lock (_kilit)
        {
            if (_goruntu is null || YalnizcaIzle || GirdiKapali) return false;
            var kaynak = GecerliKaynak(_goruntu.Size);
            var hedef = CizimAlani(_goruntu.Size);
            var katsayi = hedef.Width / kaynak.Width;
            // The inverse of CizimAlani; with the example above, (400,300) maps to (960,540).
            x = kaynak.X + (int)Math.Floor((p.X - hedef.X) / katsayi);
            y = kaynak.Y + (int)Math.Floor((p.Y - hedef.Y) / katsayi);
            var alanda = kaynak.Contains(x, y);
            // Clamping happens after the inside test, so a drag that leaves the picture keeps
            // reporting the nearest edge pixel.
            x = Math.Clamp(x, kaynak.Left, kaynak.Right - 1);
            y = Math.Clamp(y, kaynak.Top, kaynak.Bottom - 1);
            return alanda || _basiliDugme != FareDugmesi.Yok;
        }
    }

    private void Fare(FareOlayi olay, FareDugmesi dugme, Point p, short tekerlek = 0)
    {
        if (!UzakNokta(p, out var x, out var y)) return;
        _gonder(OturumTurleri.Fare, new FareIletisi(olay, dugme, x, y, tekerlek).Yaz());
    }

    private static FareDugmesi Dugme(MouseButtons b) => b switch
    {
        MouseButtons.Left => FareDugmesi.Sol,
        MouseButtons.Right => FareDugmesi.Sag,
        MouseButtons.Middle => FareDugmesi.Orta,
        _ => FareDugmesi.Yok
    };

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Repeated move events at the same point are not resent.
        if (e.Location == _sonFare) return;
        _sonFare = e.Location;
        Fare(FareOlayi.Hareket, FareDugmesi.Yok, e.Location);
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Tıklayınca alanın kendisine geçiyoruz; yoksa tekerlek için önce tıklamak gerekiyordu.
        Focus();
        var dugme = Dugme(e.Button);
        if (dugme == FareDugmesi.Yok) return;
        _basiliDugme = dugme;
        // Tuş basılıyken fare penceremizin dışına çıksa da bırakma bize gelsin.
        Capture = true;
        Fare(FareOlayi.Bas, dugme, e.Location);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        var dugme = Dugme(e.Button);
        if (dugme == FareDugmesi.Yok) return;
        Fare(FareOlayi.Birak, dugme, e.Location);
        _basiliDugme = FareDugmesi.Yok;
        Capture = false;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
        => Fare(FareOlayi.Tekerlek, FareDugmesi.Yok, e.Location, (short)Math.Clamp(e.Delta, short.MinValue, short.MaxValue));

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmMouseHWheel)
        {
            // The high word of wParam is the signed horizontal wheel delta.
            var delta = (short)((m.WParam.ToInt64() >> 16) & 0xFFFF);
            // The current cursor position is converted to client coordinates before mapping.
            Fare(FareOlayi.YatayTekerlek, FareDugmesi.Yok, PointToClient(Cursor.Position), delta);
            // A zero result marks the message as handled.
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
    }

    // ---------- klavye ----------

    protected override bool IsInputKey(Keys keyData) => true;

    /// <summary>
    /// Together with IsInputKey returning true, this lets arrows, Tab and shortcut keys reach
    /// OnKeyDown instead of being used by the form.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) => false;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var vk = (byte)e.KeyCode;
        // The character is masked to 15 bits before the cast and passed lowercased with the live
        // modifier states.
        var harf = (char)(MapVirtualKey(vk, MapvkVkToChar) & 0x7FFF);
        var eylemler = _klavye.Basildi(vk, char.ToLowerInvariant(harf),
            Basili((int)Keys.ControlKey), Basili((int)Keys.Menu), Basili((int)Keys.RMenu),
            Basili((int)Keys.LWin) || Basili((int)Keys.RWin));
        Yolla(eylemler);
        e.Handled = true;
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        // Typed characters go through the same translator, which decides whether a character or
        // key messages are sent.
        Yolla(_klavye.KarakterGeldi(e.KeyChar));
        e.Handled = true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        Yolla(_klavye.Birakildi((byte)e.KeyCode));
        e.Handled = true;
    }

    protected override void OnLostFocus(EventArgs e)
    {
        // Releasing every held key on focus loss keeps keys from staying down on the remote side.
        Yolla(_klavye.HepsiniBirak());
        base.OnLostFocus(e);
    }

    public void HepsiniBirak()
    {
        Yolla(_klavye.HepsiniBirak());
    }

    public void TusGonder(params (byte Vk, bool Basili)[] tuslar)
    {
        // Sends raw key states without the translator; nothing is sent while input is off.
        if (YalnizcaIzle || GirdiKapali) return;
        foreach (var (vk, basili) in tuslar)
            _gonder(OturumTurleri.Tus, new TusIletisi(vk, basili).Yaz());
    }

    private void Yolla(List<KlavyeEylemi> eylemler)
    {
        // Girdi kapalıyken yalnız tuş bırakmaları geçer; basılı kalan tuş olmasın.
        if (YalnizcaIzle || GirdiKapali)
            eylemler = eylemler.Where(e => !e.KarakterMi && !e.Basili).ToList();

        foreach (var e in eylemler)
        {
            if (e.KarakterMi)
            {
                var data = new byte[2];
                // A character is sent as one UTF-16 code unit in two big-endian bytes.
                BinaryPrimitives.WriteUInt16BigEndian(data, (ushort)e.Karakter);
                _gonder(OturumTurleri.Karakter, data);
            }
            else
            {
                _gonder(OturumTurleri.Tus, new TusIletisi(e.Vk, e.Basili).Yaz());
            }
        }
    }

    /// <summary>
    /// The high bit of GetKeyState means the key is currently down.
    /// </summary>
    private static bool Basili(int vk) => (GetKeyState(vk) & 0x8000) != 0;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposed under the lock so it cannot happen while PaketUygula or OnPaint is using
            // the bitmap.
            lock (_kilit)
            {
                _goruntu?.Dispose();
                _goruntu = null;
            }
        }
        base.Dispose(disposing);
    }
}
