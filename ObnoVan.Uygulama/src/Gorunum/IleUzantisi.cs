namespace ObnoVan.Uygulama.Gorunum;

internal static class IleUzantisi
{
	/// <summary>Nesneye bir işlem uygular ve nesneyi döndürür: <c>Dugme.Ikon(...).Ile(d => d.Click += ...)</c>.</summary>
	public static T Ile<T>(this T nesne, Action<T> islem)
	{
		islem(nesne);
		return nesne;
	}
}
