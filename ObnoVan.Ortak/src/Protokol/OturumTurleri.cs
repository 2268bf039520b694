/*
 * Byte type numbers for session messages, grouped by range: control 1–3, screen 16–22, input
 * 32–35, Pano 48, YetkiIste–YetkiDevam 64–66, chat and ping 80–83, file transfer 96–104, directory
 * browsing 112–114, and tunnel 128–132. Declaration order differs from numeric order, so check the
 * whole class before adding a number; every value must stay unique.
 */
namespace ObnoVan.Ortak.Protokol;

/// <summary>
/// Oturum iletilerinin tür numaraları.
/// </summary>
public static class OturumTurleri
{
    // Oturum denetimi.
    public const byte Onay = 1;
    public const byte Red = 2;
    public const byte Kapat = 3;

    // Ekran parçası.
    public const byte Ekran = 16;
    public const byte Imlec = 18;

    public const byte EkranDurumu = 19;
    /// <summary>
    /// KareAlindi is 17, between Ekran and Imlec, although it is declared after them.
    /// </summary>
    public const byte KareAlindi = 17;

    public const byte AnahtarKareIste = 20;
    public const byte Fare = 32;
    public const byte Tus = 33;
    public const byte Karakter = 34;
    public const byte CtrlAltDel = 35;
    public const byte YetkiIste = 64;
    public const byte YetkiDurumu = 65;
    public const byte YetkiDevam = 66;

    public const byte EkranDuzeni = 21;

    public const byte Kalite = 22;

    // Sohbet
    public const byte Sohbet = 80;

    public const byte Ping = 81;
    public const byte Pong = 82;

    public const byte Izinler = 83;

    // Dosya aktarımı
    public const byte DosyaBaslik = 96;
    public const byte DosyaParca = 97;

    public const byte DosyaBitti = 98;
    public const byte DosyaIptal = 99;

    public const byte DizinIste = 112;

    public const byte DizinIcerigi = 113;

    public const byte DosyaIste = 114;

    public const byte PanoGrubu = 104;
    /// <summary>
    /// PanoDosyaBaslik to PanoDosyaIptal (100–103) follow the same order as DosyaBaslik to
    /// DosyaIptal (96–99).
    /// </summary>
    public const byte PanoDosyaBaslik = 100;
    public const byte PanoDosyaParca = 101;
    public const byte PanoDosyaBitti = 102;
    public const byte PanoDosyaIptal = 103;

    // Tünel.
    public const byte TunelAc = 128;
    public const byte TunelSonuc = 129;
    public const byte TunelVeri = 130;

    public const byte TunelKapat = 131;

    public const byte TunelOnay = 132;

    /// <summary>
    /// Declared last but numbered 48, below every group from 64 up.
    /// </summary>
    public const byte Pano = 48;
}
