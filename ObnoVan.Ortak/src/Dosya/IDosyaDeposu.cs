namespace ObnoVan.Ortak.Dosya;

/// <summary>Gelen dosyaların geçici olarak yazıldığı ve sonra kalıcı yerine taşındığı depo.</summary>
public interface IDosyaDeposu
{
    /// <summary>Geçici bir dosya açar. Yazılacak akışı ve geçici dosyanın yolunu döndürür.</summary>
    (Stream Akis, string Gecici) Ac(string guvenliAd);

    /// <summary>Geçici dosyayı kalıcı yerine koyar ve son yolu döndürür.</summary>
    string Tamamla(string gecici, string guvenliAd);

    /// <summary>
    /// Deletes a temp file from Ac after a failed or abandoned transfer.
    /// </summary>
    void Sil(string gecici);
}
