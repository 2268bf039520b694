using System.Collections.Generic;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ObnoVan.Uygulama.Ekran;

/// <summary>
/// DXGI "Desktop Duplication" ile ekran yakalama: her monitörün yeni karesi GPU'dan kopyalanıp sanal
/// masaüstü boyutundaki tampona yazılır. Art arda 5 siyah kare gelirse yakalayıcı kendini bırakır.
/// </summary>
internal sealed class DxgiYakalayici : IDisposable
{
    /// <summary>Tek çıkış: bir monitörün çoğaltma arabirimi, D3D11 aygıtı ve ara doku.</summary>
    private sealed class Cikis : IDisposable
    {
        public required ID3D11Device Aygit;
        public required ID3D11DeviceContext Baglam;
        public required IDXGIOutputDuplication Cogaltma;
        public required ID3D11Texture2D Ara;   // kare CPU'dan okunabilsin diye kopyalandığı ara doku.
        public int X, Y, Genislik, Yukseklik;  // monitörün sanal masaüstündeki konumu ve boyutu.
        /// <summary>
        /// The texture and the duplication are released before the context and the device they were
        /// created from.
        /// </summary>
        public void Dispose() { Ara.Dispose(); Cogaltma.Dispose(); Baglam.Dispose(); Aygit.Dispose(); }
    }

    private readonly List<Cikis> _cikislar = [];
    private int _sanalX, _sanalY, _sanalGenislik, _sanalYukseklik;
    private int _siyahSayisi;

    /// <summary>Art arda siyah kareler yüzünden çıkışlar bırakıldıysa true.</summary>
    public bool Birakildi { get; private set; }
    /// <summary>Son Guncelle çağrısında tampona yeni bir kare yazıldıysa true.</summary>
    public bool SonCagridaYeniKare { get; private set; }
    public bool KuruluMu => _cikislar.Count > 0;
    /// <summary>Sanal masaüstünün ekran koordinatları; Guncelle'ye verilen tampon Width*Height*4 bayt (BGRA) olmalı.</summary>
    public Rectangle Alan => new(_sanalX, _sanalY, _sanalGenislik, _sanalYukseklik);

    /// <summary>
    /// Feature levels are tried in this order, highest first.
    /// </summary>
    private static readonly FeatureLevel[] Seviyeler = [FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0];

    /// <summary>Her ekran kartının masaüstüne bağlı her monitörü için çoğaltma ve ara doku kurar. Bir adım
    /// başarısız olursa kurulanları bırakıp false döner; çağıran GDI yakalamaya geçer.</summary>
    public bool Kur()
    {
        try
        {
            DXGI.CreateDXGIFactory1(out IDXGIFactory1? fabrika).CheckError();
            using (fabrika)
                for (uint i = 0; fabrika!.EnumAdapters1(i, out var kart).Success; i++)
                    using (kart) KartiKur(kart);
        }
        catch
        {
            // Any failure during setup, including a rotated monitor, drops every output set up so
            // far, so capture is all DXGI or none.
            Birak();
            return false;
        }
        // No monitor is attached to the desktop: this reports false without an exception.
        if (!KuruluMu) return false;
        // Monitör konumları sanal masaüstünün sol üst köşesine göre tutulur.
        _sanalX = _cikislar.Min(c => c.X);
        _sanalY = _cikislar.Min(c => c.Y);
        _sanalGenislik = _cikislar.Max(c => c.X + c.Genislik) - _sanalX;
        _sanalYukseklik = _cikislar.Max(c => c.Y + c.Yukseklik) - _sanalY;
        // Example: monitors at (-1920,0) 1920x1080 and (0,0) 2560x1440 give X=-1920, width 4480
        // and height 1440. Their offsets become 0 and 1920.
        foreach (var c in _cikislar) { c.X -= _sanalX; c.Y -= _sanalY; }
        return true;
    }

    /// <summary>Kartın masaüstündeki çıkışlarını ekler. Aygıt kart başına bir kez oluşturulur; her çıkış ona
    /// kendi başvurusunu tutar. Hata istisna olarak Kur'a çıkar.</summary>
    private void KartiKur(IDXGIAdapter1 kart)
    {
        ID3D11Device? aygit = null;
        ID3D11DeviceContext? baglam = null;
        try
        {
            for (uint i = 0; kart.EnumOutputs(i, out var cikis).Success; i++)
            {
                using (cikis)
                {
                    var tanim = cikis.Description;
                    if (!tanim.AttachedToDesktop) continue;
                    // Döndürülmüş monitörün karesi dönmemiş yönde gelir; böyle bir masaüstünü GDI yakalar.
                    if (tanim.Rotation is not (ModeRotation.Identity or ModeRotation.Unspecified))
                        throw new NotSupportedException("Döndürülmüş monitör");
                    // The device is created only once an attached output is found, so adapters
                    // without one never get a device.
                    if (aygit is null)
                        D3D11.D3D11CreateDevice(kart, DriverType.Unknown, DeviceCreationFlags.None, Seviyeler,
                            out aygit, out baglam).CheckError();
                    var r = tanim.DesktopCoordinates;
                    int genislik = r.Right - r.Left, yukseklik = r.Bottom - r.Top;
                    IDXGIOutputDuplication? cogaltma = null;
                    ID3D11Texture2D? ara = null;
                    try
                    {
                        using var cikis1 = cikis.QueryInterface<IDXGIOutput1>();
                        cogaltma = cikis1.DuplicateOutput(aygit);
                        ara = aygit.CreateTexture2D(new Texture2DDescription
                        {
                            Width = (uint)genislik,
                            Height = (uint)yukseklik,
                            MipLevels = 1,
                            ArraySize = 1,
                            Format = Format.B8G8R8A8_UNorm,
                            SampleDescription = new SampleDescription(1, 0),
                            Usage = ResourceUsage.Staging,
                            BindFlags = BindFlags.None,
                            CPUAccessFlags = CpuAccessFlags.Read,
                            MiscFlags = ResourceOptionFlags.None,
                        });
                        _cikislar.Add(new Cikis
                        {
                            Aygit = aygit.QueryInterface<ID3D11Device>(),
                            Baglam = baglam!.QueryInterface<ID3D11DeviceContext>(),
                            Cogaltma = cogaltma,
                            Ara = ara,
                            X = r.Left, Y = r.Top, Genislik = genislik, Yukseklik = yukseklik,
                        });
                    }
                    catch
                    {
                        ara?.Dispose();
                        cogaltma?.Dispose();
                        throw;
                    }
                }
            }
        }
        finally
        {
            baglam?.Dispose();
            aygit?.Dispose();
        }
    }

    /// <summary>Her çıkışın yeni karesini tampona kopyalar. Hata ya da art arda 5 siyah karede çıkışları
    /// bırakıp false döner; yeni kare olmayan monitörlerde tampondaki eski pikseller kalır.</summary>
    public unsafe bool Guncelle(byte[] tampon)
    {
        SonCagridaYeniKare = false;
        // The buffer row length follows the virtual desktop width, e.g. 4480 * 4 = 17920 bytes.
        int tamponAdimi = _sanalGenislik * 4;
        foreach (var c in _cikislar)
        {
            // A timeout of 0 polls without waiting.
            var sonuc = c.Cogaltma.AcquireNextFrame(0, out var bilgi, out IDXGIResource? kaynak);
            // On a timeout no frame was acquired, so this continue comes before the try, and
            // ReleaseFrame must not run.
            if (sonuc.Code == ResultCode.WaitTimeout.Code) continue; // bu monitör donuk kaldı; eski pikselleri kullan.
            if (sonuc.Failure)
            {
                // Any other failure releases all outputs, and KuruluMu turns false until Kur runs
                // again.
                Birak();
                return false;
            }
            try
            {
                // A continue inside this try still reaches the finally, so the frame is always
                // released.
                if (bilgi.LastPresentTime == 0) continue; // yalnızca imleç hareketi; yeni görüntü yok.
                using var doku = kaynak!.QueryInterface<ID3D11Texture2D>();
                c.Baglam.CopyResource(c.Ara, doku);
                var kilit = c.Baglam.Map(c.Ara, 0, MapMode.Read);
                try
                {
                    // RowPitch can exceed width * 4 because of padding, so each row copies only
                    // satirBayti bytes.
                    int kareAdimi = (int)kilit.RowPitch;
                    int satirBayti = c.Genislik * 4;
                    var kare = new ReadOnlySpan<byte>((void*)kilit.DataPointer, kareAdimi * c.Yukseklik);
                    if (Siyah(kare, kareAdimi, satirBayti, c.Yukseklik))
                    {
                        // The counter is shared by all monitors and is reset by any non-black
                        // frame from any of them.
                        if (++_siyahSayisi >= 5) { Birakildi = true; return false; } // kısa bir ara değil, kalıcı siyahlık
                        continue;
                    }
                    _siyahSayisi = 0;
                    for (int y = 0; y < c.Yukseklik; y++)
                        kare.Slice(y * kareAdimi, satirBayti).CopyTo(tampon.AsSpan((c.Y + y) * tamponAdimi + c.X * 4, satirBayti));
                    SonCagridaYeniKare = true;
                }
                finally { c.Baglam.Unmap(c.Ara, 0); }
            }
            finally
            {
                kaynak?.Dispose();
                c.Cogaltma.ReleaseFrame();
                if (Birakildi) Birak(); // çıkışlar, kare eşlemesi kaldırılıp bırakıldıktan sonra bırakılır
            }
        }
        return true;
    }

    /// <summary>Her 16 satırdan birini tarar; renk baytları sıfır olmayan piksel yoksa kare siyah sayılır.</summary>
    private static bool Siyah(ReadOnlySpan<byte> kare, int adim, int bayt, int yukseklik)
    {
        // Only every 16th row is checked, e.g. 68 of 1080 rows. The alpha byte is ignored.
        for (int y = 0; y < yukseklik; y += 16)
        {
            var satir = kare.Slice(y * adim, bayt);
            for (int x = 0; x < satir.Length; x += 4)
                if ((satir[x] | satir[x + 1] | satir[x + 2]) != 0) return false;
        }
        return true;
    }

    public void Birak() { foreach (var c in _cikislar) c.Dispose(); _cikislar.Clear(); }
    public void Dispose() => Birak();
}
