using System.Security.Cryptography;
using System.Text;
using ObnoVan.Ortak.Kimlik;
using Microsoft.Win32;

namespace ObnoVan.Uygulama.Ag;

/// <summary>
/// Bu makineye ozgu DestekKimligi: Windows'taki makine kimliginden SHA-256 ile
/// turetilir.
/// </summary>
internal sealed class MakineKimligi
{
    public string Id { get; private set; }

    /// <summary>
    /// Makine kimliginden turetilen, hicbir zaman degismeyen kendi kimligi.
    /// </summary>
    public string YerelId { get; }
    public byte[] Kanit { get; }

    /// <summary>Sunucudan gelen gecerli kisaltilmis kimligi kabul eder.</summary>
    public bool SunucudanAl(string id)
    {
        // Reject invalid IDs and the current one, so a false return means Id was left unchanged.
        if (!DestekKimligi.GecerliMi(id) || id == Id) return false;
        Id = id;
        return true;
    }

    private MakineKimligi(byte[] kanit)
    {
        Kanit = kanit;
        // YerelId keeps the hash-derived value even after the server replaces Id.
        Id = YerelId = DestekKimligi.IdUret(kanit);
    }

    /// <summary>Gelistirme ortami icin ek (ornek: "OBNOVAN_KIMLIK_EK"); uretimde bos kalmali.</summary>
    public static string GelistirmeEki => Environment.GetEnvironmentVariable("OBNOVAN_KIMLIK_EK");

    public static MakineKimligi Oku(string ek = null)
    {
        // Prefer the registry MachineGuid; if it cannot be read, fall back to machine and user
        // name, so the ID then changes when another user runs the app.
        var kaynak = MachineGuid() ?? Environment.MachineName + "|" + Environment.UserName;
        // An explicit suffix wins over the environment variable; an empty suffix adds nothing.
        ek ??= GelistirmeEki;
        if (!string.IsNullOrEmpty(ek)) kaynak += "|" + ek;
        var kanit = SHA256.HashData(Encoding.UTF8.GetBytes("ObnoVan kimlik kaniti|" + kaynak));
        return new MakineKimligi(kanit);
    }

    private static string MachineGuid()
    {
        try
        {
            // Read the 64-bit view so a 32-bit process still finds MachineGuid.
            using var anahtar = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var alt = anahtar.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return alt?.GetValue("MachineGuid") as string;
        }
        catch { return null; }
    }
}
