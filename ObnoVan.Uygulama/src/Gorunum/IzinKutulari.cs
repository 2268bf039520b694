using ObnoVan.Ortak.Protokol;

namespace ObnoVan.Uygulama.Gorunum;

/// <summary>Oturum izinlerinin alt alta onay kutuları; seçim <see cref="Secili"/> ile okunur ve yazılır.</summary>
internal sealed class IzinKutulari : FlowLayoutPanel, ITemali
{
	/// <summary>İzinlerin kullanıcıya gösterilen adları, gösterildikleri sırayla.</summary>
	public static readonly (string Ad, OturumIzinleri Izin)[] Adlar =
	[
		("Fare ve klavye", OturumIzinleri.Girdi), ("Pano", OturumIzinleri.Pano), ("Dosya alma", OturumIzinleri.DosyaAl),
		("Dosyalarıma erişim", OturumIzinleri.DosyaErisim), ("Tünel", OturumIzinleri.Tunel),
	];

	/// <param name="duz">Kutular düz (FlatStyle.Flat) çizilir; değilse sistemin kutusu.</param>
	public IzinKutulari(bool duz)
	{
		FlowDirection = FlowDirection.TopDown;
		WrapContents = false;
		AutoSize = true;
		BackColor = Color.Transparent;
		Margin = new Padding(0);
		foreach (var (ad, izin) in Adlar)
		{
			Controls.Add(new CheckBox
			{
				Text = ad,
				Tag = izin,
				AutoSize = true,
				Font = Tema.YaziTipi(10f),
				BackColor = Color.Transparent,
				Margin = new Padding(0, 2, 0, 2),
				UseMnemonic = false,
				FlatStyle = duz ? FlatStyle.Flat : FlatStyle.Standard,
			});
		}
		// Applied once here because the boxes only exist from this point on.
		TemayiUygula(Tema.Simdiki);
	}

	public OturumIzinleri Secili
	{
		// ORs together the flags of the checked boxes. With none checked the result is Yok.
		get => Kutular.Where(k => k.Checked).Aggregate(OturumIzinleri.Yok, (izinler, k) => izinler | (OturumIzinleri)k.Tag!);
		set
		{
			foreach (var k in Kutular)
			{
				// Each box shows whether its flag is in the value. A flag with no box in Adlar is
				// lost when Secili is read back.
				k.Checked = value.HasFlag((OturumIzinleri)k.Tag!);
			}
		}
	}

	private IEnumerable<CheckBox> Kutular => Controls.OfType<CheckBox>();

	public void TemayiUygula(Tema tema)
	{
		foreach (var k in Kutular)
		{
			k.ForeColor = tema.Yazi;
			k.FlatAppearance.BorderColor = tema.KutuKenar;
			k.FlatAppearance.CheckedBackColor = tema.Kutu;
		}
	}
}
