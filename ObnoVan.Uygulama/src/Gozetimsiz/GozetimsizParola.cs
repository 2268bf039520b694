using System.Security.Cryptography;
using System.Text;
using ObnoVan.Ortak.Kimlik;

namespace ObnoVan.Uygulama.Gozetimsiz;

/// <summary>
/// Gözetimsiz erişim parolasından, tek bir bilgisayarın ID'sine bağlı el sıkışma parolasını türetir.
/// İzleyen yazılan uzun parolayı hedefin ID'siyle türetir; izlenen taraf kendi ID'siyle türetilmiş
/// değeri saklar (parolanın kendisini değil). ID, izlenen tarafın ekranında görünen ID'dir: sunucuya
/// kayıtlıyken sunucunun verdiği 9 haneli kısa ID, değilse 10 haneli yerel ID.
/// </summary>
internal static class GozetimsizParola
{
    /// <summary>PBKDF2-SHA256 tur sayısı: her bağlantı denemesinde izleyende bir kez çalışır.</summary>
    private const int Tur = 100_000;

    public static string Turet(string parola, string hedefId)
    {
        // The ID is part of the salt, so a stored value is useless for any other computer.
        var tuz = Encoding.UTF8.GetBytes("ObnoVan gözetimsiz erişim|" + DestekKimligi.Temizle(hedefId));
        using var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(parola), tuz, Tur, HashAlgorithmName.SHA256);
        return Convert.ToBase64String(kdf.GetBytes(32));
    }
}
