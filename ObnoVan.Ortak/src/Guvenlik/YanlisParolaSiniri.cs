namespace ObnoVan.Ortak.Guvenlik;

/// <summary>
/// Yanlış parola denemesi sınırı. 10 dakikalık pencerede aynı izleyenden
/// 3 yanlış gelirse o izleyen reddedilir; pencerede toplam 5 yanlışta parola
/// yenilenmeli ve her seferinde uzayan bir kilit başlar.
/// </summary>
public sealed class YanlisParolaSiniri(TimeProvider saat)
{
    /// <summary>
    /// Calls the same constructor; no additional behavior is attached.
    /// </summary>
    public static YanlisParolaSiniri Gozetimsiz(TimeProvider saat) => new(saat);

    /// <summary>Yanlışların sayıldığı pencere (10 dk).</summary>
    public static readonly TimeSpan Pencere = TimeSpan.FromMinutes(10);

    /// <summary>Pencere içinde bir izleyen için yanlış sınırı.</summary>
    public const int IdBasinaYanlis = 3;

    /// <summary>Pencere içinde toplam yanlış sınırı; aşılınca kilit başlar.</summary>
    public const int ToplamYanlis = 5;
    /// <summary>İlk kilit süresi (1 dk).</summary>
    public static readonly TimeSpan Kilit = TimeSpan.FromMinutes(1);
    /// <summary>Kilit süresinin üst sınırı (30 dk).</summary>
    public static readonly TimeSpan EnUzunKilit = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Each entry holds a time and a viewer ID; entries older than Pencere are removed before every
    /// count.
    /// </summary>
    private readonly List<(DateTimeOffset Zaman, string Izleyen)> _yanlislar = [];
    private DateTimeOffset _kilitBitis = DateTimeOffset.MinValue;
    /// <summary>
    /// Counts lockouts since the last Sifirla and drives the doubling lockout length; a correct
    /// password does not clear it.
    /// </summary>
    private int _yenilemeSayisi;
    private readonly object _kilit = new();

    /// <summary>
    /// Yeni bağlantı kabul edilir mi.
    /// </summary>
    public bool KabulEdilirMi(string izleyenId, out string sebep)
    {
        lock (_kilit) {
            var simdi = saat.GetUtcNow();
            // The global lockout is checked before the per-ID limit, so while it is active every
            // viewer gets the lockout message.
            if (simdi < _kilitBitis) {
                // The remaining time is rounded up with a minimum of 1; for example, 10 seconds
                // left shows as 1 minute.
                var kalan = (int)Math.Max(
                    1, Math.Ceiling((_kilitBitis - simdi).TotalMinutes));
                sebep = $"Çok fazla yanlış parola denendi. Parola yenilendi; " +
                        $"{kalan} dakika boyunca yeni bağlantı kabul edilmiyor.";
                return false;
            }
            Temizle(simdi);
            // A third wrong attempt from one ID blocks only that ID until its oldest entry leaves
            // the 10-minute window.
            if (_yanlislar.Count(y => y.Izleyen == izleyenId) >= IdBasinaYanlis) {
                sebep = "Bu ID'den çok fazla yanlış parola denendi. " +
                        "Bir süre sonra tekrar deneyin.";
                return false;
            }
            sebep = null;
            return true;
        }
    }

    /// <summary>
    /// Yanlış parola cevabı kaydedilir. Eşik aşılırsa kilit başlar ve true
    /// döner: parolayı yenileyip sayacı sıfırlayın.
    /// </summary>
    public bool YanlisKaydet(string izleyenId)
    {
        lock (_kilit) {
            var simdi = saat.GetUtcNow();
            Temizle(simdi);
            _yanlislar.Add((simdi, izleyenId));
            // The fifth wrong attempt in the window from any mix of IDs clears the list, so per-ID
            // blocks end with the lockout.
            if (_yanlislar.Count < ToplamYanlis) return false;
            _yanlislar.Clear();
            _yenilemeSayisi++;
            _kilitBitis = simdi + KilitSuresi(_yenilemeSayisi);
            return true;
        }
    }

    public void Sifirla()
    {
        lock (_kilit) {
            _yanlislar.Clear();
            _yenilemeSayisi = 0;
            _kilitBitis = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// 1. kilit 1 dk, 2. kilit 2 dk, 3. kilit 4 dk, ... her seferinde iki
    /// katına çıkarak üst sınıra kadar.
    /// </summary>
    public static TimeSpan KilitSuresi(int yenileme)
    {
        // The exponent is clamped to 0..10 so Math.Pow cannot overflow; for example, yenileme = 6
        // gives 32 minutes, capped at 30.
        var kat = Math.Pow(2, Math.Min(Math.Max(yenileme, 1) - 1, 10));
        return TimeSpan.FromTicks(Math.Min(
            EnUzunKilit.Ticks, (long)(Kilit.Ticks * kat)));
    }

    /// <summary>
    /// An entry exactly Pencere old is kept; removal needs a strictly greater age.
    /// </summary>
    private void Temizle(DateTimeOffset simdi)
        => _yanlislar.RemoveAll(y => simdi - y.Zaman > Pencere);
}
