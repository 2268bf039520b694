/*
 * Byte-sized codes for mouse buttons and mouse event kinds, including a horizontal wheel.
 */
namespace ObnoVan.Ortak.Protokol;

/// <summary>Fare tuşu.</summary>
public enum FareDugmesi : byte
{
    Yok = 0,
    Sol = 1,
    Sag = 2,
    Orta = 3,
}

/// <summary>Fare olayı türü.</summary>
public enum FareOlayi : byte
{
    Hareket = 0,
    Bas = 1,
    Birak = 2,
    Tekerlek = 3,
    YatayTekerlek = 4,
}
