/*
 * Holds a single Base64-encoded string constant, Acik, for assembly-wide use.
 */
namespace ObnoVan.Uygulama.Ag;

internal static class MarkaAnahtari
{
    public const string Acik = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE02+N4nTN2h3beAD5UVfyaikUGh4tqxFc8CQpXE2fROx4cRnwpR7gEVLHifWhF59LVIpH1xWS8Ngpi+CiNMqV2Q==";
}
