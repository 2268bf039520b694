using System.Text;

namespace ObnoVan.Ortak.Dosya;

/// <summary>Uzak dizindeki bir öğe. Yol, kök listesindeki kısayolların tam yoludur.</summary>
public sealed record DizinOgesi(string Ad, bool Klasor, long Boyut, DateTime? Degisme, string? Yol = null);

/// <summary>
/// Uzak dizin listesi: istek numarası, dizinin yolu, üst dizin (kökte null), öğeler ve hata.
/// </summary>
public sealed record DizinIcerigi(uint No, string Yol, string? Ust, IReadOnlyList<DizinOgesi> Ogeler, string? Hata = null)
{
    /// <summary>Dizin ya da dosya isteği: numara ve UTF-8 yol.</summary>
    public static byte[] Istek(uint no, string yol) => DosyaIletisi.Iptal(no, yol);

    public static bool IstekOku(ReadOnlySpan<byte> icerik, out uint no, out string yol)
    {
        yol = "";
        if (!DosyaIletisi.No(icerik, out no)) return false;
        yol = Encoding.UTF8.GetString(icerik.Slice(4).ToArray());
        return true;
    }

    public byte[] Yaz()
    {
        using var akis = new MemoryStream();
        using var y = new BinaryWriter(akis, Encoding.UTF8);
        y.Write(No);
        y.Write(Yol);
        Metin(y, Ust);
        Metin(y, Hata);
        y.Write(Ogeler.Count);
        foreach (var o in Ogeler)
        {
            y.Write(o.Ad);
            y.Write(o.Klasor);
            y.Write(o.Boyut);
            y.Write(o.Degisme?.ToBinary() ?? 0L);
            Metin(y, o.Yol);
        }
        return akis.ToArray();
    }

    /// <summary>Yaz'ın çıktısını okur; kısa ya da bozuk içerikte null döner.</summary>
    public static DizinIcerigi? Oku(byte[] icerik)
    {
        try
        {
            using var o = new BinaryReader(new MemoryStream(icerik), Encoding.UTF8);
            var no = o.ReadUInt32();
            var yol = o.ReadString();
            var ust = Metin(o);
            var hata = Metin(o);
            var sayi = o.ReadInt32();
            // Her öğe en az 19 bayt tutar; bundan fazlasını bildiren sayı bozuktur.
            if (sayi < 0 || sayi > icerik.Length / 19) return null;
            var ogeler = new List<DizinOgesi>(sayi);
            for (var i = 0; i < sayi; i++)
            {
                var ad = o.ReadString();
                var klasor = o.ReadBoolean();
                var boyut = o.ReadInt64();
                var zaman = o.ReadInt64();
                ogeler.Add(new DizinOgesi(ad, klasor, boyut, zaman == 0 ? null : DateTime.FromBinary(zaman), Metin(o)));
            }
            return o.BaseStream.Position == icerik.Length ? new DizinIcerigi(no, yol, ust, ogeler, hata) : null;
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or ArgumentException or FormatException)
        {
            return null;
        }
    }

    private static void Metin(BinaryWriter y, string? s)
    {
        y.Write(s is not null);
        if (s is not null) y.Write(s);
    }

    private static string? Metin(BinaryReader o) => o.ReadBoolean() ? o.ReadString() : null;
}
