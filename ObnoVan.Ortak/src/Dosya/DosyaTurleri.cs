using ObnoVan.Ortak.Protokol;

namespace ObnoVan.Ortak.Dosya;

/// <summary>
/// Bir dosya akışının dört ileti türü. Normal dosyalar 96–99, pano dosyaları 100–103 numaralarını kullanır.
/// </summary>
public sealed class DosyaTurleri
{
    public byte Baslik { get; }
    public byte Parca { get; }
    public byte Bitti { get; }
    public byte Iptal { get; }

    private DosyaTurleri(byte baslik)
    {
        Baslik = baslik;
        Parca = (byte)(baslik + 1);
        Bitti = (byte)(baslik + 2);
        Iptal = (byte)(baslik + 3);
    }

    public static DosyaTurleri Normal { get; } = new(OturumTurleri.DosyaBaslik);
    public static DosyaTurleri Pano { get; } = new(OturumTurleri.PanoDosyaBaslik);

    /// <summary>Tür bu akışın dört türünden biriyse true.</summary>
    public bool Icerir(byte tur) => tur >= Baslik && tur <= Iptal;
}
