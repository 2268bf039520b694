using System.Buffers.Binary;

namespace ObnoVan.Ortak.Protokol;

/// <summary>
/// Fare iletisi (8 bayt): olay, düğme, uzak ekran pikselinde x ve y (2'şer bayt), işaretli tekerlek değeri (2 bayt).
/// </summary>
public sealed record FareIletisi(FareOlayi Olay, FareDugmesi Dugme, int X, int Y, short Tekerlek)
{
    public const int Boyut = 8;

    public byte[] Yaz()
    {
        var b = new byte[Boyut];
        b[0] = (byte)Olay;
        b[1] = (byte)Dugme;
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(2), (ushort)X);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(4), (ushort)Y);
        BinaryPrimitives.WriteInt16BigEndian(b.AsSpan(6), Tekerlek);
        return b;
    }

    /// <summary>Boyu tutmayan ya da bilinmeyen olay/düğme taşıyan içerikte null.</summary>
    public static FareIletisi? Oku(ReadOnlySpan<byte> b)
    {
        if (b.Length != Boyut || b[0] > (byte)FareOlayi.YatayTekerlek || b[1] > (byte)FareDugmesi.Orta) return null;
        return new FareIletisi((FareOlayi)b[0], (FareDugmesi)b[1],
            BinaryPrimitives.ReadUInt16BigEndian(b.Slice(2)), BinaryPrimitives.ReadUInt16BigEndian(b.Slice(4)),
            BinaryPrimitives.ReadInt16BigEndian(b.Slice(6)));
    }

    /// <summary>Pikseli SendInput'un 0–65535 mutlak ölçeğine çevirir: 0 → 0, boyut-1 → 65535.</summary>
    public static int Mutlak(int deger, int boyut) =>
        boyut <= 1 ? 0 : (int)((long)Math.Max(0, Math.Min(deger, boyut - 1)) * 65535 / (boyut - 1));
}

/// <summary>Tuş iletisi (2 bayt): sanal tuş kodu ve basılı mı.</summary>
public sealed record TusIletisi(byte Vk, bool Basili)
{
    public byte[] Yaz() => [Vk, Basili ? (byte)1 : (byte)0];

    public static TusIletisi? Oku(ReadOnlySpan<byte> b) =>
        b.Length == 2 && b[1] <= 1 ? new TusIletisi(b[0], b[1] == 1) : null;
}
