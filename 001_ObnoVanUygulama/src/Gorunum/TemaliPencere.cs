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
}
