/*
 * Converts a screen update (frame size, key-frame flag and data tiles) to and from a big-endian
 * byte packet. The packet starts with a 7-byte header: a flag byte, then width, height and tile
 * count as 16-bit values. Each tile follows as a 12-byte header (x, y, width and height as 16-bit
 * values, data length as a signed 32-bit value) and then its data bytes. Oku reads that layout
 * back and accepts only a packet that matches it exactly.
 */
using System.Buffers.Binary;

namespace ObnoVan.Ortak.Ekran;

/// <summary>Ekranın bir dikdörtgen bölgesi ve o bölgenin verisi.</summary>
public sealed record Karo(int X, int Y, int Genislik, int Yukseklik, byte[] Veri);

/// <summary>EKRAN paketinin yazılması ve okunması.</summary>
public static class EkranPaketi
{
    /// <summary>Kabul edilen en büyük ekran kenarı (piksel); dışındaki paketler reddedilir.</summary>
    public const int EnBuyukKenar = 16384;

    /// <param name="anahtar">Paketin ilk baytına yazılan anahtar kare bayrağı.</param>
    public static byte[] Yaz(int genislik, int yukseklik, bool anahtar,
                             IReadOnlyList<Karo> karolar)
    {
        // The size is 7 header bytes plus 12 bytes and the data for each tile; two tiles of 100
        // and 50 bytes give 7+112+62=181.
        var b = new byte[7 + karolar.Sum(k => 12 + k.Veri.Length)];
        b[0] = anahtar ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(1), (ushort)genislik);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(3), (ushort)yukseklik);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(5), (ushort)karolar.Count);
        var i = 7;
        foreach (var k in karolar) {
            BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(i), (ushort)k.X);
            BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(i + 2), (ushort)k.Y);
            BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(i + 4), (ushort)k.Genislik);
            BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(i + 6), (ushort)k.Yukseklik);
            BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(i + 8), k.Veri.Length);
            k.Veri.CopyTo(b, i + 12);
            i += 12 + k.Veri.Length;
        }
        return b;
    }

    public static bool Oku(ReadOnlySpan<byte> b, out int genislik, out int yukseklik,
                           out bool anahtar, out List<Karo> karolar)
    {
        genislik = yukseklik = 0;
        anahtar = false;
        karolar = new List<Karo>();
        // A buffer shorter than 7 bytes cannot hold the header, so false is returned with zeroed
        // outs and an empty list.
        if (b.Length < 7) return false;
        // Only the lowest bit of the first byte counts as the key-frame flag.
        anahtar = (b[0] & 1) != 0;
        genislik = BinaryPrimitives.ReadUInt16BigEndian(b[1..]);
        yukseklik = BinaryPrimitives.ReadUInt16BigEndian(b[3..]);
        var sayi = BinaryPrimitives.ReadUInt16BigEndian(b[5..]);
        if (genislik > EnBuyukKenar || yukseklik > EnBuyukKenar
                || genislik == 0 || yukseklik == 0)
            return false;
        var i = 7;
        for (var n = 0; n < sayi; n++) {
            // Every tile needs its whole 12-byte header left in the buffer.
            if (b.Length - i < 12) return false;
            var x = BinaryPrimitives.ReadUInt16BigEndian(b[i..]);
            var y = BinaryPrimitives.ReadUInt16BigEndian(b[(i + 2)..]);
            var karoGenislik = BinaryPrimitives.ReadUInt16BigEndian(b[(i + 4)..]);
            var karoYukseklik = BinaryPrimitives.ReadUInt16BigEndian(b[(i + 6)..]);
            var len = BinaryPrimitives.ReadInt32BigEndian(b[(i + 8)..]);
            i += 12;
            // The length is checked against the bytes left after the tile header, so a negative or
            // oversized value cannot slice past the end.
            if (len < 0 || len > b.Length - i) return false;
            // A tile must be non-empty and lie inside the screen; on a 128-wide screen, x=100 with
            // width 28 passes, and width 29 fails.
            if (karoGenislik == 0 || karoYukseklik == 0 || x + karoGenislik > genislik || y + karoYukseklik > yukseklik)
                return false;
            karolar.Add(new Karo(x, y, karoGenislik, karoYukseklik, b.Slice(i, len).ToArray()));
            i += len;
        }
        // Leftover bytes after the last tile make the packet invalid.
        return i == b.Length;
    }
}
