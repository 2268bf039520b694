using ObnoVan.Ortak.Kimlik;
using ObnoVan.Ortak.Protokol;
using ObnoVan.Uygulama.Ag;

namespace ObnoVan.Uygulama.Gorunum;

/// <summary>
/// Gelen bağlantı isteği: kimin bağlanmak istediği, güvenlik kodu ve verilecek izinler. Pencere
/// kipsiz açılır; sonuç seçilen izinlerdir, ret ya da kapatma null'dur.
/// </summary>
internal sealed class OnayPenceresi : TemaliPencere
{
	private readonly TaskCompletionSource<OturumIzinleri?> _sonuc = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private readonly IzinKutulari _izinler = new(duz: true) { Secili = OturumIzinleri.Varsayilan };

	private OnayPenceresi(string kimden, string guvenlikKodu)
	{
		Text = "Bağlantı isteği";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		StartPosition = FormStartPosition.CenterScreen;
		ShowInTaskbar = true;
		TopMost = true;
		ClientSize = new Size(440, 480);
		Padding = new Padding(16);

		var icerik = KartliGovde();

		var baslik = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 10) };
		baslik.Controls.Add(new SimgeKutusu { Size = new Size(32, 32), Margin = new Padding(0, 0, 10, 0) });
		baslik.Controls.Add(new Yazi("Bağlantı isteği", 14, YaziTuru.Normal, true) { Anchor = AnchorStyles.Left, Margin = new Padding(0, 3, 0, 0) });
		icerik.Controls.Add(baslik);

		icerik.Controls.Add(new Yazi(DestekKimligi.Bicimle(kimden) + " bu bilgisayara bağlanmak istiyor.", 10.5f) { MaximumSize = new Size(350, 0), Margin = new Padding(0, 0, 0, 16) });
		icerik.Controls.Add(new Yazi("Güvenlik kodu", 9.5f, YaziTuru.Ikincil, true));
		icerik.Controls.Add(new Yazi(OturumYoneticisi.Bicimle(guvenlikKodu), 24, YaziTuru.Vurgu, true) { Margin = new Padding(0, 2, 0, 2) });
		icerik.Controls.Add(new Yazi("Karşı tarafın ekranındaki kodla aynı olmalı. Farklıysa ya da bu isteği beklemiyorsanız reddedin.", 9, YaziTuru.Ikincil) { MaximumSize = new Size(350, 0), Margin = new Padding(0, 0, 0, 16) });

		icerik.Controls.Add(new Yazi("İzinler", 9.5f, YaziTuru.Ikincil, true) { Margin = new Padding(0, 0, 0, 4) });
		icerik.Controls.Add(_izinler);

		var kabul = new Dugme("Kabul et", DugmeTuru.Birincil) { Width = 120, Margin = new Padding(8, 0, 0, 0) };
		var reddet = new Dugme("Reddet") { Width = 110, Margin = new Padding(0) };
		kabul.Click += (_, _) => Bitir(_izinler.Secili);
		reddet.Click += (_, _) => Bitir(null);
		// Enter is not bound to accepting, so a keystroke meant for another window cannot grant
		// access; Escape refuses.
		CancelButton = reddet;
		icerik.Controls.Add(DugmeSirasi(18, kabul, reddet));

		Shown += (_, _) => reddet.Focus();
		// Closing in any way other than the buttons counts as a refusal.
		FormClosed += (_, _) => _sonuc.TrySetResult(null);
	}

	/// <summary>Soruyu gösterir; iptal edilince pencere kendini kapatır ve görev null ile biter.</summary>
	public static Task<OturumIzinleri?> SorAsync(IWin32Window sahip, string kimden, string guvenlikKodu, CancellationToken iptal)
	{
		if (iptal.IsCancellationRequested)
		{
			return Task.FromResult<OturumIzinleri?>(null);
		}
		var pencere = new OnayPenceresi(kimden, guvenlikKodu);
		// The token may be cancelled on a timer thread. Post does not wait, so disposing the
		// registration from FormClosed cannot deadlock against a running callback.
		var baglam = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
		var kayit = iptal.Register(() => baglam.Post(_ =>
		{
			if (!pencere.IsDisposed)
			{
				pencere.Close();
			}
		}, null));
		pencere.FormClosed += (_, _) => kayit.Dispose();
		pencere.Show(sahip);
		return pencere._sonuc.Task;
	}

	private void Bitir(OturumIzinleri? izinler)
	{
		_sonuc.TrySetResult(izinler);
		Close();
	}
}
