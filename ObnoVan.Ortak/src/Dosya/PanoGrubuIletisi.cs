using System.Buffers.Binary;
using System.Text;

namespace ObnoVan.Ortak.Dosya;

/// <summary>
/// Panodan gönderilen dosya grubunun duyurusu: grup numarası, gelecek dosya sayısı ve kök adlar
/// (klasörler "/" ile biter). Kök adlar satır sonuyla ayrılır.
/// </summary>
public static class PanoGrubuIletisi
{
    public static byte[] Yaz(uint grup, int adet, IReadOnlyList<string> kokler)
    {
        var adlar = Encoding.UTF8.GetBytes(string.Join("\n", kokler));
        var b = new byte[8 + adlar.Length];
        BinaryPrimitives.WriteUInt32BigEndian(b, grup);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(4), adet);
        adlar.CopyTo(b, 8);
        return b;
    }

    /// <summary>Kök adlar tek parçalı güvenli adlara indirgenir; kısa içerik ya da eksi sayı reddedilir.</summary>
    public static bool Oku(byte[] icerik, out uint grup, out int adet, out List<string> kokler)
    {
        grup = 0;
        adet = 0;
        kokler = [];
        if (icerik.Length < 8) return false;
        grup = BinaryPrimitives.ReadUInt32BigEndian(icerik);
        adet = BinaryPrimitives.ReadInt32BigEndian(icerik.AsSpan(4));
        if (adet < 0) return false;
        foreach (var ad in Encoding.UTF8.GetString(icerik, 8, icerik.Length - 8).Split('\n'))
        {
            if (ad.Length == 0) continue;
            var klasor = ad.EndsWith("/");
            kokler.Add(DosyaIletisi.GuvenliAd(ad.TrimEnd('/')) + (klasor ? "/" : ""));
        }
        return true;
    }
}
