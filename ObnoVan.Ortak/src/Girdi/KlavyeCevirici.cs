namespace ObnoVan.Ortak.Girdi;

/// <summary>Tuş ya da karakter iletisiyle giden tek bir klavye olayı: Vk=0 ise yalın Unicode karakter.</summary>
public readonly record struct KlavyeEylemi(byte Vk, bool Basili, char Karakter)
{
    /// <summary>
    /// Vk 0 marks a character event, so Karakter is ignored for key events.
    /// </summary>
    public bool KarakterMi => Vk == 0;
    public static KlavyeEylemi Tus(byte vk, bool basili) => new(vk, basili, '\0');
    public static KlavyeEylemi Yaz(char c) => new(0, false, c);
    public override string ToString() =>
        KarakterMi ? $"'{Karakter}'" : $"{Vk:X2}{(Basili ? "↓" : "↑")}";
}

/// <summary>
/// Yerel klavye olaylarını uzak tarafa düzen bağımsız olarak çevirir.
///
/// Yazılabilir tuşlar yerel düzenin ürettiği Unicode karakter olarak gider;
/// yazılamayan tuşlar ve kısayollar sanal tuş kodu olarak gider. Ctrl+Alt ile
/// basılan yazılabilir bir tuş için yerel karakter beklenir: tuşun kendi
/// karakteriyse kısayol olarak, başka bir karakterse (AltGr benzeri) karakter
/// olarak gönderilir. Değiştirici tuşlar bir sonraki tuşa kadar bekletilir;
/// araya tuş girmeden bırakılırsa tek dokunuş olarak gönderilir.
/// </summary>
public sealed class KlavyeCevirici
{
    public const byte VkShift = 0x10;
    public const byte VkCtrl = 0x11;
    public const byte VkAlt = 0x12;
    public const byte VkLWin = 0x5B;
    public const byte VkRWin = 0x5C;

    public static bool DegistiriciMi(byte vk) =>
        vk is >= VkShift and <= VkAlt || vk is VkLWin or VkRWin;

    /// <summary>
    /// Uzağa basılı olarak gönderilmiş tuşlar.
    /// </summary>
    private readonly HashSet<byte> _gonderilen = [];
    /// <summary>
    /// Modifiers are held here until a non-modifier key decides whether they are sent as keys.
    /// </summary>
    private readonly List<byte> _bekleyenDegistirici = [];
    /// <summary>
    /// Keys that went as characters; their release must send nothing because no key-down was sent.
    /// </summary>
    private readonly HashSet<byte> _karakterYolu = [];
    /// <summary>
    /// Set by any non-modifier press, so a later modifier release is not treated as a single tap.
    /// </summary>
    private bool _araTus;
    private bool _karakterBekleniyor;
    /// <summary>
    /// A Ctrl+Alt key waiting for WM_CHAR to show whether it was a shortcut or an AltGr-style
    /// character.
    /// </summary>
    private (byte Vk, char Harf)? _karar;

    public List<KlavyeEylemi> Basildi(byte vk, char kendiKarakteri,
                                      bool ctrl, bool alt, bool sagAlt, bool win)
    {
        var sonuc = new List<KlavyeEylemi>();
        if (DegistiriciMi(vk)) {
            // Auto-repeat of a modifier already held or sent is ignored and does not reset
            // _araTus.
            if (!_gonderilen.Contains(vk) && !_bekleyenDegistirici.Contains(vk)) {
                _bekleyenDegistirici.Add(vk);
                _araTus = false;
            }
            return sonuc;
        }
        _araTus = true;
        // A new key cancels any unresolved wait from the previous key.
        _karakterBekleniyor = false;
        _karar = null;
        // Control characters and DEL count as not printable, so Enter, Tab and similar keys go as
        // virtual key codes.
        var yazilabilir = kendiKarakteri >= 0x20 && kendiKarakteri != 0x7F;
        if (yazilabilir && sagAlt) {
            // AltGr ile üretilen karakter her zaman karakter olarak gider.
            _karakterYolu.Add(vk);
            _karakterBekleniyor = true;
        } else if (yazilabilir && ctrl && alt) {
            _karar = (vk, kendiKarakteri);
            _karakterBekleniyor = true;
        } else if (yazilabilir && !ctrl && !alt && !win) {
            // Yalın yazılabilir tuş her düzende kendi karakteri olarak gider.
            _karakterYolu.Add(vk);
            _karakterBekleniyor = true;
        } else {
            // Pending modifiers go before the key so the remote side sees them held.
            DegistiricileriGonder(sonuc);
            _gonderilen.Add(vk);
            sonuc.Add(KlavyeEylemi.Tus(vk, true));
        }
        return sonuc;
    }

    /// <summary>Yerel düzenin son basılan tuş için ürettiği karakter (WM_CHAR).</summary>
    public List<KlavyeEylemi> KarakterGeldi(char c)
    {
        var sonuc = new List<KlavyeEylemi>();
        if (!_karakterBekleniyor || c < 0x20 || c == 0x7F)
            return sonuc; // tek seferlik; beklenmeyen WM_CHAR sessizce atlanır
        _karakterBekleniyor = false;
        // If the character matches the key's own character (ignoring case), Ctrl+Alt was a
        // shortcut; otherwise the layout produced a different character.
        if (_karar is var (vk, harf)) {
            _karar = null;
            if (char.ToLowerInvariant(c) == char.ToLowerInvariant(harf)) {
                DegistiricileriGonder(sonuc);
                _gonderilen.Add(vk);
                sonuc.Add(KlavyeEylemi.Tus(vk, true));
                return sonuc;
            }
            // The key goes on the character path so its later release sends nothing.
            _karakterYolu.Add(vk);
        }
        sonuc.Add(KlavyeEylemi.Yaz(c));
        return sonuc;
    }

    public List<KlavyeEylemi> Birakildi(byte vk)
    {
        var sonuc = new List<KlavyeEylemi>();
        if (DegistiriciMi(vk)) {
            // A modifier that was sent is released; a pending one is dropped unless it was the
            // only pending one and no key came between.
            if (_gonderilen.Remove(vk))
                sonuc.Add(KlavyeEylemi.Tus(vk, false));
            else if (_bekleyenDegistirici.Remove(vk) && !_araTus
                     && _bekleyenDegistirici.Count == 0) {
                // Araya tuş girmeden yalnız basılıp bırakılan değiştirici
                // tek dokunuş olarak gönderilir.
                sonuc.Add(KlavyeEylemi.Tus(vk, true));
                sonuc.Add(KlavyeEylemi.Tus(vk, false));
            }
            return sonuc;
        }
        // If no WM_CHAR arrived before release, the Ctrl+Alt key is sent as a complete shortcut
        // press and release.
        if (_karar is var (cvk, harf) && cvk == vk) {
            _karar = null;
            _karakterBekleniyor = false;
            DegistiricileriGonder(sonuc);
            sonuc.Add(KlavyeEylemi.Tus(vk, true));
            sonuc.Add(KlavyeEylemi.Tus(vk, false));
            return sonuc;
        }
        if (_karakterYolu.Remove(vk))
            return sonuc;
        if (_gonderilen.Remove(vk))
            sonuc.Add(KlavyeEylemi.Tus(vk, false));
        return sonuc;
    }

    /// <summary>Bağlantı koparken gönderilmiş her şeyi bırakır.</summary>
    public List<KlavyeEylemi> HepsiniBirak()
    {
        // Only keys sent as pressed get releases; characters and pending modifiers need none.
        var sonuc = _gonderilen.Select(vk => KlavyeEylemi.Tus(vk, false)).ToList();
        _gonderilen.Clear();
        _bekleyenDegistirici.Clear();
        _karakterYolu.Clear();
        _karar = null;
        _karakterBekleniyor = false;
        return sonuc;
    }

    private void DegistiricileriGonder(List<KlavyeEylemi> sonuc)
    {
        // The order of pending modifiers is kept; Add skips any already sent.
        foreach (var vk in _bekleyenDegistirici)
            if (_gonderilen.Add(vk))
                sonuc.Add(KlavyeEylemi.Tus(vk, true));
        _bekleyenDegistirici.Clear();
    }
}
