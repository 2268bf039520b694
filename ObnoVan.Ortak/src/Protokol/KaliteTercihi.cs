/*
 * Byte-sized quality choice; Otomatik is 0, the default value.
 */
namespace ObnoVan.Ortak.Protokol;

/// <summary>Görüntü kalitesi tercihi.</summary>
public enum KaliteTercihi : byte
{
    Otomatik = 0,
    EnIyiGoruntu = 1,
    EnHizli = 2,
}
