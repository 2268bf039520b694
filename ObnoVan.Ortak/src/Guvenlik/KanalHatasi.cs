namespace ObnoVan.Ortak.Guvenlik;

/// <summary>
/// Güvenli kanal kurulamadı ya da bozuldu. İleti kullanıcıya gösterilir.
/// </summary>
public class KanalHatasi(string mesaj, Exception? ic = null) : Exception(mesaj, ic);

/// <summary>
/// El sıkışmada anahtar onayı tutmadı: iki tarafın parolası aynı değil.
/// </summary>
public sealed class ParolaHatasi() : KanalHatasi("Parola yanlış.");
