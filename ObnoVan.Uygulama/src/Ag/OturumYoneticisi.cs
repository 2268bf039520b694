/*
 * Sets up one remote-control session at a time over a server-relayed socket, either as the side
 * being watched (incoming requests) or as the watching side (outgoing connections). IstekGeldi
 * takes one of three paths for a request: the unattended path, a resume path that uses a stored
 * secret, or a password path that asks the local user to approve once the handshake is done.
 * BaglanAsync runs the outgoing side and waits for the peer's approve or reject message. Each path
 * sets _kuruluyor while it builds the session and disposes the socket and channel unless they were
 * handed to an AktifOturum through Basla. Wrong passwords are counted per caller by two separate
 * limiters, one for ordinary access and one for unattended access.
 */
using ObnoVan.Ortak.Guvenlik;
using ObnoVan.Ortak.Kimlik;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Uygulama.Gozetimsiz;

namespace ObnoVan.Uygulama.Ag;

/// <summary>
/// Sunucudan gelen bağlantı isteklerini karşılar: parolayı denetler, karşı tarafın
/// güvenlik kodunu alıp kullanıcının onayını ister; onaylanırsa uçtan uca şifreli
/// oturumu başlatır. Karşı makineye bağlanmayı da yürütür. Aynı anda yalnızca bir
/// oturum olabilir.
/// </summary>
internal sealed class OturumYoneticisi
{
    private AraciIstemcisi _araci;
    private MakineKimligi _kimlik;
    private Func<string> _parola;
    private Action _parolaYenile;
    private YanlisParolaSiniri _sinir;
    /// <summary>
    /// Asks the local user, given the caller ID and the security code. A null result means
    /// rejected, and a value gives the granted permissions. The token ends the prompt early.
    /// </summary>
    private Func<string, string, CancellationToken, Task<OturumIzinleri?>> _onaySor;

    public OturumYoneticisi(AraciIstemcisi araci, MakineKimligi kimlik, Func<string> parola,
        Action parolaYenile, YanlisParolaSiniri sinir,
        Func<string, string, CancellationToken, Task<OturumIzinleri?>> onaySor)
    {
        _araci = araci;
        _kimlik = kimlik;
        _parola = parola;
        _parolaYenile = parolaYenile;
        _sinir = sinir;
        _onaySor = onaySor;
        // Unattended attempts are counted by their own limiter, so failures there never add to the
        // ordinary password counts in _sinir.
        _gozetimsizSinir = YanlisParolaSiniri.Gozetimsiz(TimeProvider.System);
        GozetimsizAyari = GozetimsizAyar.Oku;
    }

    /// <summary>Gözetimsiz erişim ayarını okur; erişim kapalıysa null döner.</summary>
    public Func<GozetimsizKayit?> GozetimsizAyari { get; set; }

    /// <summary>
    /// When set, only requests in unattended mode are answered, and every other incoming request is
    /// dropped without any notice.
    /// </summary>
    public bool YalnizGozetimsiz { get; init; }

    public bool Kapaniyor { get; set; }

    public void DevamBekle(string izleyenId, string sir, TimeSpan sure, OturumIzinleri izinler)
    {
        // Holds one pending resume, which expires at now plus sure. A later call replaces the
        // earlier entry.
        _devam = (izleyenId, sir, Saat.Simdi + sure, izinler);
    }

    public AktifOturum? Aktif { get; private set; }
    private bool _kuruluyor;
    private readonly YanlisParolaSiniri _gozetimsizSinir;
    private (string IzleyenId, string Sir, DateTimeOffset Gecerli, OturumIzinleri Izinler)? _devam;

    /// <summary>Denemeye açık bir bağlantı bu bayrağı (veya bir Aktif oturum) taşır.</summary>
    public bool Mesgul => _kuruluyor || Aktif != null;

    /// <summary>
    /// The second argument is true for refusals, failures, wrong passwords and unattended
    /// connections, and false for withdrawals, rejections and resumed sessions.
    /// </summary>
    public event Action<string, bool>? Bildirim;
    public event Action<AktifOturum>? OturumBasladi;

    /// <summary>Sunucudan gelen bağlantı isteği.</summary>
    public async void IstekGeldi(string anahtar, string kimden, string kip)
    {
        // Requests that arrive while busy, while closing, or with an invalid caller ID are ignored
        // without any notice.
        if (Mesgul || Kapaniyor || !DestekKimligi.GecerliMi(kimden)) return;
        // Unattended mode is checked before YalnizGozetimsiz and the ordinary limiter, so neither
        // of them applies to it.
        if (kip == "gozetimsiz") { await GozetimsizIstekAsync(anahtar, kimden); return; }
        if (YalnizGozetimsiz) return;
        // The stored resume is used only for the same caller and only before it expires. Otherwise
        // the tuple carries a null secret, and a null devamSir selects the normal password path.
        var devam = _devam is { } d && d.IzleyenId == kimden && Saat.Simdi < d.Gecerli
            ? d : ((string?)null, null, default, default);
        var devamSir = devam.Sir;
        // These permissions are applied only on the resume path further down.
        var izinler = _devam is { } k ? k.Izinler : OturumIzinleri.Varsayilan;
        // A matched resume is consumed here, so its secret works for one connection only.
        if (devamSir != null) _devam = null;
        // A resume skips the wrong-password limiter, because the secret stands in for the
        // password.
        if (devamSir == null && !_sinir.KabulEdilirMi(kimden, out var neden))
        {
            Bildirim?.Invoke($"{DestekKimligi.Bicimle(kimden)} bağlanmak istedi, geri çevrildi: {neden}", true);
            return;
        }

        // From here on Mesgul is true, so concurrent calls to IstekGeldi or BaglanAsync return
        // early.
        _kuruluyor = true;
        SoketKanali? ham = null;
        GuvenliKanal? kanal = null;
        var devredildi = false;
        // This source is cancelled when setup fails or the requester withdraws. On success the
        // AktifOturum takes ownership of it.
        var basarisiz = new CancellationTokenSource();
        try
        {
            // A single timeout covers both opening the socket and the handshake.
            using var el = new CancellationTokenSource(OturumSureleri.ElSikisma);
            ham = await SoketKanali.AcAsync(_araci.Sunucu, anahtar, _kimlik.Id, el.Token);
            try
            {
                kanal = await GuvenliKanal.IzlenenOlarakKurAsync(
                    ham, kimden, _kimlik.Id, anahtar, devamSir ?? _parola(), el.Token);
            }
            catch (ParolaHatasi) when (devamSir != null)
            {
                Bildirim?.Invoke("Yönetici yetkisiyle yeniden bağlantı doğrulanamadı.", true);
                return;
            }
            catch (ParolaHatasi)
            {
                // YanlisKaydet returns true once the caller is locked out. The password is then
                // regenerated, so the one being guessed stops working.
                var kilitlendi = _sinir.YanlisKaydet(kimden);
                if (kilitlendi) _parolaYenile();
                Bildirim?.Invoke(kilitlendi
                    ? $"{DestekKimligi.Bicimle(kimden)} yanlış parola ile bağlanmayı denedi. Çok fazla yanlış deneme olduğu için parolanız yenilendi."
                    : $"{DestekKimligi.Bicimle(kimden)} yanlış parola ile bağlanmayı denedi.", true);
                return;
            }

            // Yönetici yetkisiyle sürdürülen oturum yeniden onay sorulmadan başlar.
            if (devamSir != null)
            {
                // On the resume path no prompt is shown: approval is sent at once and the session
                // starts without a watcher task.
                await kanal.GonderAsync(OturumTurleri.Onay);
                devredildi = true;
                Basla(new AktifOturum(ham, kanal, kimden, false, null, basarisiz) { Izinler = izinler });
                Bildirim?.Invoke($"{DestekKimligi.Bicimle(kimden)} ile bağlantı yönetici yetkisiyle sürüyor.", false);
                return;
            }

            // Reads the peer's next message while the user is being asked. If it completes before
            // the prompt does, the peer has withdrawn or closed. On success the same task is
            // handed to the session.
            var basariBekcisi = kanal.AlAsync(basarisiz.Token);
            using var onayEl = new CancellationTokenSource(OturumSureleri.OnayBekleme);
            // The prompt is cancelled either by its own timeout or by basarisiz.
            using var onayBag = CancellationTokenSource.CreateLinkedTokenSource(onayEl.Token, basarisiz.Token);
            var makineOnayi = _onaySor(kimden, kanal.GuvenlikKodu, onayBag.Token);
            if (await Task.WhenAny(basariBekcisi, makineOnayi) == basariBekcisi)
            {
                // Cancelling basarisiz also cancels the prompt through onayBag. The prompt is then
                // awaited so that its outcome is observed, and any exception it throws is
                // swallowed.
                basarisiz.Cancel();
                try { await makineOnayi; } catch { }
                Bildirim?.Invoke($"{DestekKimligi.Bicimle(kimden)} bağlanmaktan vazgeçti.", false);
                return;
            }
            OturumIzinleri? izinSonucu;
            try { izinSonucu = await makineOnayi; }
            catch (OperationCanceledException) { izinSonucu = null; }
            if (izinSonucu is null)
            {
                // onayEl tells a timeout apart from an explicit refusal. The reason is sent as
                // UTF-8 so that the watcher's BaglanAsync can show it.
                var redNedeni = onayEl.IsCancellationRequested
                    ? "Karşı taraf zamanında yanıt vermedi." : "Karşı taraf bağlantıyı reddetti.";
                try
                {
                    await kanal.GonderAsync(OturumTurleri.Red,
                        System.Text.Encoding.UTF8.GetBytes(redNedeni));
                }
                catch { }
                // Stops the pending read in basariBekcisi. A failure to send the rejection is
                // ignored just above.
                basarisiz.Cancel();
                Bildirim?.Invoke($"{DestekKimligi.Bicimle(kimden)} bağlantı isteği reddedildi.", false);
                return;
            }
            await kanal.GonderAsync(OturumTurleri.Onay);

            // Set just before Basla, so the finally block leaves alone the resources the session
            // now owns.
            devredildi = true;
            Basla(new AktifOturum(ham, kanal, kimden, false, basariBekcisi, basarisiz)
            { Izinler = izinSonucu.Value });
        }
        catch (KanalHatasi ex)
        {
            Bildirim?.Invoke($"{DestekKimligi.Bicimle(kimden)} ile bağlantı kurulamadı: {ex.Message}", true);
        }
        catch (OperationCanceledException)
        {
            Bildirim?.Invoke($"{DestekKimligi.Bicimle(kimden)} ile bağlantı zaman aşımına uğradı.", true);
        }
        finally
        {
            // Runs on every exit. Resources are released only when they were not handed to a
            // session.
            _kuruluyor = false;
            if (!devredildi)
            {
                basarisiz.Cancel();
                kanal?.Dispose();
                ham?.Dispose();
                basarisiz.Dispose();
            }
        }
    }

    /// <summary>Karşı makineye bağlanır. Oturum başlarsa null, başlamazsa kullanıcıya
    /// gösterilecek iletiyi döndürür.</summary>
    public async Task<string?> BaglanAsync(string hedef, string girilenParola, IProgress<string> ilerleme,
        CancellationToken iptal, bool devam = false)
    {
        // Returned when the handshake times out or fails for any reason other than a wrong
        // password.
        const string yanitYok = "Karşı taraf yanıt vermedi. Karşıdaki program meşgul olabilir ya da çok fazla yanlış parola denendiği için kısa süreliğine bağlantı kabul etmiyor olabilir.";
        if (Mesgul) return "Zaten açık bir bağlantı var.";
        _kuruluyor = true;
        SoketKanali? ham = null;
        GuvenliKanal? kanal = null;
        var devredildi = false;
        try
        {
            ilerleme.Report("Sunucuya soruluyor…");
            // Input that is not a valid generated password is treated as an unattended-access
            // secret. It is turned into a password bound to the target ID before the handshake.
            // A resume secret (devam) is used as it is, through the normal request path.
            var gozetimsiz = !devam && !ParolaUretici.GecerliMi(ParolaUretici.Normallestir(girilenParola));
            if (gozetimsiz) girilenParola = GozetimsizParola.Turet(girilenParola, hedef);
            // The mode string matches the check on kip in IstekGeldi on the remote side.
            var yanit = await _araci.BaglanAsync(hedef, gozetimsiz ? "gozetimsiz" : null, iptal);
            // Any reply other than a session ends here, with the server's message if it sent one.
            if (yanit.Tur != KontrolTurleri.Oturum || yanit.Oturum == null)
                return yanit.Mesaj ?? "Bağlantı kurulamadı.";

            ilerleme.Report("Şifreli bağlantı kuruluyor…");
            // This token ends on user cancellation or when the handshake timeout expires.
            using var zaman = CancellationTokenSource.CreateLinkedTokenSource(iptal);
            zaman.CancelAfter(OturumSureleri.ElSikisma);
            ham = await SoketKanali.AcAsync(_araci.Sunucu, yanit.Oturum, _kimlik.Id, zaman.Token);
            try
            {
                kanal = await GuvenliKanal.IzleyenOlarakKurAsync(
                    ham, _kimlik.Id, hedef, yanit.Oturum, girilenParola, zaman.Token);
            }
            catch (OperationCanceledException) when (!iptal.IsCancellationRequested)
            {
                return yanitYok;
            }
            catch (KanalHatasi ex) when (ex is not ParolaHatasi)
            {
                return yanitYok;
            }

            // The code is shown so that both users can compare it with what the other side
            // displays.
            ilerleme.Report("Parola doğru. Karşı tarafın onayı bekleniyor… Güvenlik kodu: " + Bicimle(kanal.GuvenlikKodu));
            using var onayZamani = CancellationTokenSource.CreateLinkedTokenSource(iptal);
            // Waits 10 seconds longer than the remote prompt's OnayBekleme, so the remote side's
            // timeout rejection normally arrives first.
            onayZamani.CancelAfter(OturumSureleri.OnayBekleme + TimeSpan.FromSeconds(10));
            (byte Tur, byte[] Veri)? cevap;
            try
            {
                cevap = await kanal.AlAsync(onayZamani.Token);
            }
            catch (OperationCanceledException) when (!iptal.IsCancellationRequested)
            {
                return "Karşı taraf zamanında yanıt vermedi.";
            }
            // A null message means the channel was closed.
            if (cevap is null) return "Karşı taraf bağlantıyı kapattı.";
            var (tur, veri) = cevap.Value;
            if (tur == OturumTurleri.Red)
                return veri.Length != 0 ? System.Text.Encoding.UTF8.GetString(veri) : "Karşı taraf bağlantıyı reddetti.";
            if (tur != OturumTurleri.Onay) return "Karşı taraftan beklenmeyen bir yanıt geldi.";

            devredildi = true;
            // The true flag marks the watching side. There is no watcher task, and a new token
            // source is created.
            Basla(new AktifOturum(ham, kanal, hedef, true, null, new CancellationTokenSource()));
            return null;
        }
        catch (ParolaHatasi)
        {
            // A wrong password reaches this point only from the handshake, because the inner catch
            // excludes ParolaHatasi.
            return "Parola yanlış. Karşı taraftaki parolayı yeniden sorun.";
        }
        catch (KanalHatasi ex)
        {
            return ex.Message;
        }
        catch (OperationCanceledException)
        {
            return "Bağlantı iptal edildi.";
        }
        finally
        {
            _kuruluyor = false;
            // No basarisiz source is created on this path, so only the channel and socket need
            // disposing.
            if (!devredildi) { kanal?.Dispose(); ham?.Dispose(); }
        }
    }

    /// <summary>
    /// Gözetimsiz erişim isteği: kullanıcıya sorulmaz; karşı taraf kayıtlı ayardan
    /// türetilen parolayla doğrulanır, yanlış denemeler ayrı bir sınırla sayılır.
    /// </summary>
    private async Task GozetimsizIstekAsync(string anahtar, string kimden)
    {
        var ayar = GozetimsizAyari();
        var turetilmis = ayar is null ? null : GozetimsizAyar.Turetilmis(ayar);
        // When unattended access is off or no derived password exists, the request is ignored
        // without any notice.
        if (ayar is null || turetilmis is null) return; // kapalı: istek yok sayılır

        if (!_gozetimsizSinir.KabulEdilirMi(kimden, out var neden))
        {
            Bildirim?.Invoke($"{DestekKimligi.Bicimle(kimden)} gözetimsiz erişim denedi, geri çevrildi: {neden}", true);
            return;
        }
        // Busy is set only after the setting and limiter checks pass.
        _kuruluyor = true;
        SoketKanali? ham = null;
        GuvenliKanal? kanal = null;

        using var el = new CancellationTokenSource(OturumSureleri.ElSikisma);
        var devredildi = false;
        try
        {
            ham = await SoketKanali.AcAsync(_araci.Sunucu, anahtar, _kimlik.Id, el.Token);
            try
            {
                kanal = await GuvenliKanal.IzlenenOlarakKurAsync(
                    ham, kimden, _kimlik.Id, anahtar, turetilmis, el.Token);
            }
            catch (ParolaHatasi)
            {
                // The lockout result is not used here, so no password is regenerated on this path.
                _gozetimsizSinir.YanlisKaydet(kimden);
                GozetimsizAyar.GunlugeYaz($"YANLIŞ parola: {DestekKimligi.Bicimle(kimden)}");
                Bildirim?.Invoke($"{DestekKimligi.Bicimle(kimden)} yanlış gözetimsiz erişim parolası denedi.", true);
                return;
            }

            // Approval is sent without asking the user. The permissions below come from the stored
            // setting.
            await kanal.GonderAsync(OturumTurleri.Onay);
            devredildi = true;
            var oturum = new AktifOturum(ham, kanal, kimden, false, null, new CancellationTokenSource())
            {
                Izinler = (OturumIzinleri)ayar.Izinler,
                Gozetimsiz = true,
            };
            GozetimsizAyar.GunlugeYaz($"Bağlandı: {DestekKimligi.Bicimle(kimden)}");
            // Logs the duration in whole minutes, truncated: for example, a session of 95 seconds
            // is logged as 1.
            oturum.Bitti += s => GozetimsizAyar.GunlugeYaz($"Bitti: {DestekKimligi.Bicimle(kimden)} ({(int)(Saat.Simdi - oturum.Baslangic).TotalMinutes} dk) — {s}");
            Basla(oturum);
            Bildirim?.Invoke($"{DestekKimligi.Bicimle(kimden)} gözetimsiz erişimle bağlandı.", true);
        }
        catch (KanalHatasi ex)
        {
            Bildirim?.Invoke("Gözetimsiz bağlantı kurulamadı: " + ex.Message, true);
        }
        catch (OperationCanceledException)
        {
            Bildirim?.Invoke("Gözetimsiz bağlantı zaman aşımına uğradı.", true);
        }
        finally
        {
            _kuruluyor = false;
            if (!devredildi) { kanal?.Dispose(); ham?.Dispose(); }
        }
    }

    private void Basla(AktifOturum oturum)
    {
        // Aktif is published before subscribers are notified, so that they see the new session.
        Aktif = oturum;
        // Clears Aktif only if it still refers to this session, so a late Bitti from an old
        // session cannot clear a newer one.
        oturum.Bitti += _ => { if (Aktif == oturum) Aktif = null; };
        OturumBasladi?.Invoke(oturum);
        // Reading starts only after the subscribers have run, so their handlers are attached
        // before any messages flow.
        oturum.OkumayaBasla();
    }

    /// <summary>Doğrulama kodu iki kullanıcı tarafından karşılaştırıldığı için,
    /// 6 haneli kodu okunması kolay olsun diye üçer haneli iki gruba ayırır.</summary>
    public static string Bicimle(string kod) =>
        kod.Length == 6 ? kod[..3] + " " + kod[3..] : kod;
}
