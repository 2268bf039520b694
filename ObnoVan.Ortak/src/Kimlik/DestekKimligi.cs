using System.Buffers.Binary;
using System.Text;

namespace ObnoVan.Ortak.Kimlik;

/// <summary>
/// Destek kimliği: kanıttan türetilen 10 haneli yerel kimlik ya da sunucunun verdiği 9 haneli kısa kimlik.
/// </summary>
public static class DestekKimligi
{
    /// <summary>32 baytlık kanıtın ilk 8 baytından, sıfırla başlamayan 10 haneli kimlik.</summary>
    public static string IdUret(byte[] kanit)
    {
        var sayi = BinaryPrimitives.ReadUInt64BigEndian(kanit);
        return (1_000_000_000UL + sayi % 9_000_000_000UL).ToString();
    }

    /// <summary>9 ya da 10 ASCII rakam.</summary>
    public static bool GecerliMi(string? id) =>
        id is { Length: 9 or 10 } && id.All(c => c is >= '0' and <= '9');

    /// <summary>Yalnızca ASCII rakamları bırakır.</summary>
    public static string Temizle(string? metin) =>
        new((metin ?? "").Where(c => c is >= '0' and <= '9').ToArray());

    /// <summary>Rakamları soldan üçerli gruplar: "123456789" → "123 456 789".</summary>
    public static string Grupla(string rakamlar)
    {
        var s = new StringBuilder();
        for (var i = 0; i < rakamlar.Length; i++)
        {
            if (i > 0 && i % 3 == 0) s.Append(' ');
            s.Append(rakamlar[i]);
        }
        return s.ToString();
    }

    public static string Bicimle(string id) => Grupla(Temizle(id));
}
