/*
 * Declares the user32 imports ReleaseCapture and SendMessage for use across the assembly.
 */
using System.Runtime.InteropServices;

namespace ObnoVan.Uygulama;

internal static class Yerel
{
    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    public static extern nint SendMessage(nint hWnd, int msg, int wParam, int lParam);
}
