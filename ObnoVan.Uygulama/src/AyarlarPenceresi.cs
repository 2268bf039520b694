using ObnoVan.Ortak.Guvenlik;
using ObnoVan.Ortak.Kimlik;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Uygulama.Ag;
using ObnoVan.Uygulama.Gorunum;
using ObnoVan.Uygulama.Gozetimsiz;

namespace ObnoVan.Uygulama;

/// <summary>
/// Gözetimsiz erişim ayarı: aç/kapat, en az 10 karakterli parola (iki kez) ve izinler. Parola bu
/// bilgisayarın ekrandaki ID'sine bağlanarak türetilir ve yalnızca türetilmiş hali kaydedilir.
/// </summary>
internal sealed class AyarlarPenceresi : TemaliPencere
{
    /// <summary>
    /// Also used by the length check in KaydetAsync. The prompt text of _parola repeats this
    /// number, so the two must change together.
    /// </summary>
    public const int EnKisaParola = 10;

    private readonly string _id;
    private readonly GozetimsizKayit? _eski;
    private readonly CheckBox _acik;
    private readonly MetinKutusu _parola = new("Parola (en az 10 karakter)", 11f);
    private readonly MetinKutusu _tekrar = new("Parolayı yeniden yazın", 11f);
    private readonly IzinKutulari _izinler = new(duz: false);
    private readonly Yazi _hata = new("", 9.5f, YaziTuru.Hata) { MaximumSize = new Size(390, 0) };
    private readonly Dugme _kaydet = new("Kaydet", DugmeTuru.Birincil) { Width = 110, Margin = new Padding(8, 0, 0, 0) };

    /// <summary>Ayar kayıt her bağlantı isteğinde yeniden okunduğu için hiçbir değişiklik programın
    /// kapanmasını gerektirmez; bu yüzden hep false.</summary>
    public bool ProgramKapanmali => false;

    public AyarlarPenceresi(string id, bool mesgul)
    {
        _id = id;
        // Read once per dialog. Null means no saved record, which sets the checkbox's initial
        // state and the default permissions.
        _eski = GozetimsizAyar.Oku();
        Text = "Ayarlar — gözetimsiz erişim";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(470, 640);
        Padding = new Padding(16);

        var icerik = KartliGovde();

        icerik.Controls.Add(new Yazi("Gözetimsiz erişim", 14, YaziTuru.Normal, true) { Margin = new Padding(0, 0, 0, 6) });
        icerik.Controls.Add(Aciklama(
            $"Açıkken bu parolayı bilen kişi, onay sorulmadan bu bilgisayara ({DestekKimligi.Bicimle(id)}) bağlanır. " +
            "Parolanın kendisi saklanmaz; bu ID'ye bağlı türetilmiş hali saklanır."));
        _acik = new CheckBox
        {
            Text = "Gözetimsiz erişimi aç",
            Checked = _eski is not null,
            AutoSize = true,
            Font = Tema.YaziTipi(10f),
            BackColor = Color.Transparent,
            ForeColor = Tema.Simdiki.Yazi,
            Margin = new Padding(0, 12, 0, 10),
            UseMnemonic = false,
        };
        _acik.CheckedChanged += (_, _) => Etkinlestir();
        icerik.Controls.Add(_acik);

        icerik.Controls.Add(new Yazi("Parola", 9.5f, YaziTuru.Ikincil, true) { Margin = new Padding(0, 0, 0, 6) });
        foreach (var kutu in new[] { _parola, _tekrar })
        {
            kutu.Kutu.UseSystemPasswordChar = true;
            kutu.Kutu.MaxLength = 128;
            kutu.Dock = DockStyle.Top;
            kutu.Margin = new Padding(0, 0, 0, 8);
            icerik.Controls.Add(kutu);
        }
        // A record bound to another ID (saved before the server gave this one) cannot be kept.
        if (_eski is not null)
            icerik.Controls.Add(Aciklama(_eski.Id == id
                ? "Parolayı değiştirmeyecekseniz boş bırakın."
                : $"Kayıtlı parola {DestekKimligi.Bicimle(_eski.Id)} ID'sine bağlı; bu ID için parolayı yeniden yazın."));

        icerik.Controls.Add(new Yazi("İzinler", 9.5f, YaziTuru.Ikincil, true) { Margin = new Padding(0, 12, 0, 4) });
        // The record stores permissions as a byte and they are cast back to flags here. With no
        // record, the default set is shown.
        _izinler.Secili = _eski is null ? OturumIzinleri.Varsayilan : (OturumIzinleri)_eski.Izinler;
        icerik.Controls.Add(_izinler);

        if (mesgul)
            icerik.Controls.Add(Aciklama("Açık oturum bu değişiklikten etkilenmez; yeni ayar sonraki bağlantılarda geçerli olur."));
        if (!GozetimsizAyar.Gelistirme && !Yukseltme.YoneticiMi())
            icerik.Controls.Add(Aciklama("Kaydetmek yönetici yetkisi ister; Windows onay soracak."));
        _hata.Margin = new Padding(0, 10, 0, 0);
        icerik.Controls.Add(_hata);

        var vazgec = new Dugme("Vazgeç") { Width = 100, Margin = new Padding(0), DialogResult = DialogResult.Cancel };
        _kaydet.Click += async (_, _) => await KaydetAsync();
        CancelButton = vazgec;
        icerik.Controls.Add(DugmeSirasi(16, _kaydet, vazgec));

        // Run once here so the password boxes and permissions start disabled when access is off.
        Etkinlestir();
    }

    private static Yazi Aciklama(string metin) =>
        new(metin, 9.5f, YaziTuru.Ikincil) { MaximumSize = new Size(390, 0), Margin = new Padding(0, 0, 0, 4) };

    private void Etkinlestir()
    {
        var acik = _acik.Checked;
        _parola.Enabled = _tekrar.Enabled = acik;
        _izinler.Enabled = acik;
    }

    private async Task KaydetAsync()
    {
        // Stays null when the box is unchecked. Saving null turns unattended access off.
        GozetimsizKayit? kayit = null;
        if (_acik.Checked)
        {
            // Trimmed as AnaPencere trims the password typed on the viewer's side.
            var parola = _parola.Text.Trim();
            string turetilmis;
            // Two blank boxes keep the stored derived password, but only if it was bound to this
            // same ID. In every other case a new password must be typed and checked.
            if (parola.Length == 0 && _tekrar.Text.Trim().Length == 0 && _eski is not null && _eski.Id == _id)
                turetilmis = _eski.TuretilmisParola;
            else if (parola.Length < EnKisaParola)
            {
                Hata($"Parola en az {EnKisaParola} karakter olmalı.");
                return;
            }
            else if (parola != _tekrar.Text.Trim())
            {
                Hata("İki parola aynı değil.");
                return;
            }
            // The viewer takes a password that reads as a 6-digit connection password for an
            // ordinary one, so such a password could never be used for unattended access.
            else if (ParolaUretici.GecerliMi(ParolaUretici.Normallestir(parola)))
            {
                Hata("Bu parola 6 haneli bağlantı parolası gibi okunuyor; harf ya da başka karakterler ekleyin.");
                return;
            }
            else turetilmis = GozetimsizParola.Turet(parola, _id);
            kayit = new GozetimsizKayit((byte)_izinler.Secili, _id, turetilmis);
        }

        // Disabled while saving so a second click cannot start a parallel save. Hata("") clears
        // the previous message.
        _kaydet.Enabled = false;
        Hata("");
        var hata = await GozetimsizAyar.KaydetAsync(kayit);
        // The dialog may be closed while the save is awaited, for example during the Windows
        // consent prompt. Its controls must not be touched after that.
        if (IsDisposed) return;
        _kaydet.Enabled = true;
        if (hata is not null)
        {
            Hata(hata);
            return;
        }
        // Setting DialogResult closes the modal dialog.
        DialogResult = DialogResult.OK;
    }

    private void Hata(string metin) => _hata.Text = metin;

    protected override void TemayiUygula(Tema tema)
    {
        base.TemayiUygula(tema);
        // The checkbox colour was taken from Tema.Simdiki in the constructor, so it is refreshed
        // here when the theme changes.
        _acik.ForeColor = tema.Yazi;
    }
}
