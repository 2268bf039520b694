using ObnoVan.Ortak.Protokol;

namespace ObnoVan.Uygulama.Ag;

/// <summary>
/// Bir oturuma devam etmek için taşınan bağlantı ve kimlik bilgileri.
/// </summary>
internal sealed record DevamBilgisi(
    string Sunucu,
    string KimlikEk,
    string Tema,
    string Parola,
    string IzleyenId,
    string Sir,
    byte Izinler = (byte)OturumIzinleri.Varsayilan);
