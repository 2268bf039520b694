namespace ObnoVan.Ortak.Ekran;

/// <summary>
/// Piksel tamponundaki bir dikdörtgeni verilen kaliteyle kodlayan işlev.
/// </summary>
public delegate byte[] KaroKodlayici(byte[] pikseller, int satirBayt, int x, int y, int genislik, int yukseklik, int kalite);
