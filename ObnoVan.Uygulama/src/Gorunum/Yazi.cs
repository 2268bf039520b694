/*
 * Provides a transparent-background label whose text color follows its Tur. The constructor and
 * the Tur setter both call TemayiUygula with Tema.Simdiki, and TemayiUygula maps the kind to a
 * theme color.
 */
namespace ObnoVan.Uygulama.Gorunum;

/// <summary>
/// Etiket: yazı türüne göre temadan renk alan, saydam zeminli Label.
/// </summary>
internal sealed class Yazi : Label, ITemali
{
	private YaziTuru _tur;

	public Yazi(string metin = "", float punto = 10, YaziTuru tur = YaziTuru.Normal, bool kalin = false)
	{
		Text = metin;
		Font = kalin ? Tema.Kalin(punto) : Tema.YaziTipi(punto);
		AutoSize = true;
		BackColor = Color.Transparent;
		Margin = new Padding(0);
		UseMnemonic = false;
		_tur = tur;
		TemayiUygula(Tema.Simdiki);
	}

	public YaziTuru Tur
	{
		get => _tur;
		set
		{
			_tur = value;
			TemayiUygula(Tema.Simdiki);
		}
	}

	/// <summary>
	/// Any kind not listed, including Normal, falls back to the main text color.
	/// </summary>
	public void TemayiUygula(Tema tema) => ForeColor = _tur switch
	{
		YaziTuru.Ikincil => tema.IkincilYazi,
		YaziTuru.Vurgu => tema.Vurgu,
		YaziTuru.Hata => tema.Hata,
		YaziTuru.Basari => tema.Basari,
		YaziTuru.Uyari => tema.UyariYazi,
		_ => tema.Yazi,
	};
}
