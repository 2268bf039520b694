namespace ObnoVan.Uygulama.Gorunum;

/// <summary>Temalı pencere tabanı: zemin, yazı rengi, yazı tipi ve simge temadan gelir.</summary>
internal class TemaliPencere : Form, ITemali
{
	public TemaliPencere()
	{
		Font = Tema.YaziTipi(10f);
		Icon = Simge.Uygulama;
		// The virtual TemayiUygula is not called here: a derived window's fields are not set yet.
		BackColor = Tema.Simdiki.Zemin;
		ForeColor = Tema.Simdiki.Yazi;
	}

	protected override void OnLoad(EventArgs e)
	{
		// Controls added after the constructor get the theme here; later changes come through
		// Tema.MarkaRengi.
		TemaYardimci.Uygula(this, Tema.Simdiki);
		base.OnLoad(e);
	}

	void ITemali.TemayiUygula(Tema tema) => TemayiUygula(tema);

	protected virtual void TemayiUygula(Tema tema)
	{
		BackColor = tema.Zemin;
		ForeColor = tema.Yazi;
	}

	/// <summary>İletişim kutusunun gövdesi: pencereyi dolduran kartın içinde tek sütunlu, satır satır büyüyen tablo.</summary>
	protected TableLayoutPanel KartliGovde()
	{
		var kart = new Kart { Dock = DockStyle.Fill, Padding = new Padding(22) };
		var icerik = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			ColumnCount = 1,
			BackColor = Color.Transparent,
			GrowStyle = TableLayoutPanelGrowStyle.AddRows,
			Margin = new Padding(0),
		};
		icerik.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		kart.Controls.Add(icerik);
		Controls.Add(kart);
		return icerik;
	}

	/// <summary>İletişim kutusunun alttaki sağa yaslı düğme sırası; ilk düğme en sağda durur.</summary>
	protected static FlowLayoutPanel DugmeSirasi(int ustBosluk, params Control[] dugmeler)
	{
		var sira = new FlowLayoutPanel
		{
			AutoSize = true,
			WrapContents = false,
			FlowDirection = FlowDirection.RightToLeft,
			Dock = DockStyle.Top,
			BackColor = Color.Transparent,
			Margin = new Padding(0, ustBosluk, 0, 0),
		};
		sira.Controls.AddRange(dugmeler);
		return sira;
	}
}
