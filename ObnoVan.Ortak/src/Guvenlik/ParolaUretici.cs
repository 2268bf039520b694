using System.Security.Cryptography;

namespace ObnoVan.Ortak.Guvenlik;

/// <summary>
/// Bağlantı parolasını üretir: kriptografik olarak güvenli, 6 basamaklı rakam.
/// </summary>
public static class ParolaUretici
{
    /// <summary>Parolanın alfabesi: yalnız rakamlar.</summary>
    public const string Alfabe = "0123456789";
    /// <summary>Parolanın uzunluğu (basamak).</summary>
    public const int Uzunluk = 6;

    /// <summary>Kriptografik olarak güvenli 6 basamaklı rakam.</summary>
    public static string Uret()
    {
        // GetInt32 has no modulo bias, so each digit is uniform over 0..9, giving 10^6 possible
        // passwords.
        Span<char> s = stackalloc char[Uzunluk];
        for (var i = 0; i < Uzunluk; i++)
            s[i] = Alfabe[RandomNumberGenerator.GetInt32(Alfabe.Length)];
        return s.ToString();
    }

    /// <summary>
    /// Okuma formatı: iki grup (XXX XXX). 6 karakter değilse olduğu gibi döner.
    /// </summary>
    public static string Bicimle(string parola) => parola.Length != Uzunluk
        ? parola
        : parola[..3] + " " + parola[3..];

    /// <summary>
    /// Kullanıcının girdisini formattan bağımsız olarak karşılaştırmaya hazırlar:
    /// boşlukları ve '-' karakterlerini atar, büyük harfe çevirir.
    /// </summary>
    public static string Normallestir(string girdi)
        => new string((girdi ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray())
            .ToUpperInvariant();

    /// <summary>
    /// Geçerli parola mı: tam 6 ASCII rakamı.
    /// </summary>
    public static bool GecerliMi(string parola)
        => parola is { Length: Uzunluk } && parola.All(char.IsAsciiDigit);
}
