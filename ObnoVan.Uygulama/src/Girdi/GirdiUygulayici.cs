using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ObnoVan.Ortak.Girdi;
using ObnoVan.Ortak.Protokol;

namespace ObnoVan.Uygulama.Girdi;

/// <summary>Görüntüleyiciden gelen fare ve tuş olaylarının bu makinede SendInput ile
/// uygulanması. Windows girdiyi reddederse sebebi <see cref="SonHata"/>'da kalır.</summary>
internal sealed class GirdiUygulayici
{
    /// <summary>
    /// Keys reported as down and not yet released, so that HepsiniBirak can release them.
    /// </summary>
    private readonly HashSet<byte> _basili = [];

    // Genişletilmiş tuş bayrağıyla gönderilmesi gereken sanal tuşlar
    // (gezinme ve ok tuşları, Win, menü, sağ Ctrl/Alt gibi).
    private static readonly HashSet<byte> GenisTuslar =
    [
        0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2C, 0x2D, 0x2E, KlavyeCevirici.VkLWin,
        KlavyeCevirici.VkRWin, 0x5D, 0x6F, 0x90, 0xA3, 0xA5,
    ];

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint n, INPUT[] girdiler, int boyut);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint kod, uint tur);

    public string? SonHata { get; private set; }

    public void Fare(FareIletisi f, int ekranX, int ekranY, int genislik, int yukseklik)
    {
        var x = FareIletisi.Mutlak(f.X, genislik);
        var y = FareIletisi.Mutlak(f.Y, yukseklik);
        // This is an absolute move on the virtual desktop (MOVE | VIRTUALDESK | ABSOLUTE). It
        // comes first so the button or wheel event below lands at the new position.
        FareGonder(0x0001 | 0x4000 | 0x8000, x, y, 0);
        // An unknown button or event gives 0. In that case only the move is sent.
        uint olay = f.Olay switch
        {
            FareOlayi.Bas => f.Dugme switch { FareDugmesi.Sol => 0x0002, FareDugmesi.Sag => 0x0008, FareDugmesi.Orta => 0x0020, _ => 0 },
            FareOlayi.Birak => f.Dugme switch { FareDugmesi.Sol => 0x0004, FareDugmesi.Sag => 0x0010, FareDugmesi.Orta => 0x0040, _ => 0 },
            FareOlayi.Tekerlek => 0x0800,
            FareOlayi.YatayTekerlek => 0x1000,
            _ => 0
        };
        if (olay != 0) FareGonder(olay, 0, 0, f.Tekerlek);
    }

    public void Tus(TusIletisi t)
    {
        uint bayrak = t.Basili ? 0u : 0x0002;
        if (GenisTuslar.Contains(t.Vk)) bayrak |= 0x0001; // genişletilmiş
        // MapVirtualKey type 0 turns the virtual key into a scan code. Both are sent for programs
        // that read either one.
        var tarama = (ushort)MapVirtualKey(t.Vk, 0);
        Gonder([new INPUT
        {
            type = 1, // INPUT_KEYBOARD
            u = new INPUTUNION { ki = new KEYBDINPUT { wVk = t.Vk, wScan = tarama, dwFlags = bayrak } },
        }]);
        // Tracking changes even when SendInput fails, so a later release is still attempted.
        if (t.Basili) _basili.Add(t.Vk);
        else _basili.Remove(t.Vk);
    }

    /// <summary>Klavye düzenine bağlı kalmamak için karakter Unicode olarak,
    /// basma ve bırakma çifti hâlinde gönderilir.</summary>
    public void Karakter(char c) => Gonder([
        new INPUT { type = 1, u = new INPUTUNION { ki = new KEYBDINPUT { wScan = c, dwFlags = 0x0004 } } },
        new INPUT { type = 1, u = new INPUTUNION { ki = new KEYBDINPUT { wScan = c, dwFlags = 0x0004 | 0x0002 } } },
    ]);

    /// <summary>Bağlantı kesilince hedefte takılı kalan basılı tuş kalmasın.</summary>
    public void HepsiniBirak()
    {
        // The generic and left/right Shift, Ctrl, Alt and Win keys are always released, even if
        // they were never tracked.
        byte[] mod = [KlavyeCevirici.VkShift, KlavyeCevirici.VkCtrl, KlavyeCevirici.VkAlt, KlavyeCevirici.VkLWin, KlavyeCevirici.VkRWin, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5];
        // ToArray takes a snapshot because Tus removes entries from _basili while the loop runs.
        // Distinct avoids sending the same key-up twice.
        foreach (var vk in _basili.Concat(mod).Distinct().ToArray())
            Tus(new TusIletisi(vk, false));
        // A single event releases the left, right and middle buttons.
        FareGonder(0x0004 | 0x0010 | 0x0040, 0, 0, 0);
        _basili.Clear();
    }

    private void FareGonder(uint bayrak, int dx, int dy, int veri) =>
        Gonder([new INPUT
        {
            type = 0,
            u = new INPUTUNION { mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = (uint)veri, dwFlags = bayrak } },
        }]);

    private void Gonder(params INPUT[] girdiler)
    {
        // SendInput returns how many events it inserted, and anything fewer counts as a failure. A
        // success clears SonHata, so SonHata describes only the last call.
        if (SendInput((uint)girdiler.Length, girdiler, Marshal.SizeOf<INPUT>()) == girdiler.Length)
        {
            SonHata = null;
            return;
        }
        SonHata = "Windows girdiyi kabul etmedi. Ön plandaki pencere yönetici olarak çalışıyor "
                + "olabilir; ObnoVan'i \"yönetici olarak çalıştır\" ile yeniden açın.";
    }

    // Yerleşimi Windows'un gerçek INPUT birleşimiyle birebir aynı olmalı; yanlış
    // boyut girdilerin tamamını sessizce reddettirirdi.
    private struct INPUT
    {
        public uint type;
        public INPUTUNION u;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct INPUTUNION
    {
        /// <summary>
        /// MOUSEINPUT is the largest member, so the union has the size Windows expects. INPUT comes
        /// to 40 bytes on 64-bit and 28 on 32-bit.
        /// </summary>
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    private struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public nint dwExtraInfo;
    }

    private struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public nint dwExtraInfo;
    }
}
