using System.Buffers.Binary;
using System.Text;

namespace ObnoVan.Ortak.Dosya;

/// <summary>
/// Dosya aktarım iletilerinin içerikleri. Her ileti 4 baytlık büyük sonlu dosya numarasıyla başlar.
/// </summary>
public static class DosyaIletisi
{
    /// <summary>Numara, 8 baytlık boyut, sonra UTF-8 ad.</summary>
    public static byte[] Baslik(uint no, long boyut, string ad)
    {
        var adBayt = Encoding.UTF8.GetBytes(ad);
        var b = new byte[12 + adBayt.Length];
        BinaryPrimitives.WriteUInt32BigEndian(b, no);
        BinaryPrimitives.WriteInt64BigEndian(b.AsSpan(4), boyut);
        adBayt.CopyTo(b, 12);
        return b;
    }

    public static byte[] Parca(uint no, ReadOnlySpan<byte> veri) => Ekle(no, veri);

    /// <summary>Numara ve 32 baytlık SHA-256 özeti.</summary>
    public static byte[] Bitti(uint no, byte[] ozet) => Ekle(no, ozet);

    /// <summary>Numara ve UTF-8 sebep.</summary>
    public static byte[] Iptal(uint no, string sebep) => Ekle(no, Encoding.UTF8.GetBytes(sebep));

    /// <summary>İçeriğin ilk 4 baytındaki numarayı okur; kısa içerikte false.</summary>
    public static bool No(ReadOnlySpan<byte> icerik, out uint no)
    {
        no = 0;
        if (icerik.Length < 4) return false;
        no = BinaryPrimitives.ReadUInt32BigEndian(icerik);
        return true;
    }

    /// <summary>Gelen addan yalnızca dosya adını bırakır: klasör, kök, ".." ve geçersiz karakterler atılır.</summary>
    public static string GuvenliAd(string ad)
    {
        var son = ad.Replace('\\', '/').Split('/').LastOrDefault() ?? "";
        return Temizle(son) ?? "dosya";
    }

    /// <summary>Göreli yolu parça parça temizler; kök, "." ve ".." parçaları atılır, sonuç hedef klasörün dışına çıkamaz.</summary>
    public static string GuvenliGoreliYol(string yol)
    {
        var parcalar = yol.Replace('\\', '/').Split('/')
            .Select(Temizle).Where(p => p is not null).ToArray();
        return parcalar.Length == 0 ? "dosya" : string.Join("/", parcalar!);
    }

    private static string? Temizle(string parca)
    {
        var gecersiz = Path.GetInvalidFileNameChars();
        var temiz = new string(parca.Where(c => c >= ' ' && !gecersiz.Contains(c) && c != ':' && c != '/' && c != '\\').ToArray()).Trim();
        return temiz.Length == 0 || temiz.Trim('.').Length == 0 ? null : temiz;
    }

    private static byte[] Ekle(uint no, ReadOnlySpan<byte> veri)
    {
        var b = new byte[4 + veri.Length];
        BinaryPrimitives.WriteUInt32BigEndian(b, no);
        veri.CopyTo(b.AsSpan(4));
        return b;
    }
}
