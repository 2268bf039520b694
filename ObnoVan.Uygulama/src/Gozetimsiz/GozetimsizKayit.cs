namespace ObnoVan.Uygulama.Gozetimsiz;

/// <summary>
/// Kayıtlı gözetimsiz erişim ayarı. Parolanın kendisi değil, yalnızca <see cref="Id"/> için
/// <see cref="GozetimsizParola.Turet"/> ile türetilmiş değeri tutulur.
/// </summary>
/// <param name="Izinler">Gözetimsiz oturumda verilen <c>OturumIzinleri</c>.</param>
/// <param name="Id">Türetmenin bağlandığı ID: kaydedilirken ekranda görünen ID.</param>
/// <param name="TuretilmisParola">El sıkışmada kullanılan, bu ID'ye bağlı parola.</param>
internal sealed record GozetimsizKayit(byte Izinler, string Id, string TuretilmisParola);
