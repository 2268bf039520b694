// Vortice'in RawRect türü yerine geçen yer tutucu (bkz. SharpGen.cs).
namespace Vortice;

public struct RawRect(int left, int top, int right, int bottom)
{
    public int Left = left, Top = top, Right = right, Bottom = bottom;
}
