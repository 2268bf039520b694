namespace ObnoVan.Ortak.Guvenlik;

/// <summary>
/// İletileri olduğu gibi gönderip alan kanal.
/// </summary>
public interface IHamKanal
{
    /// <summary>Bir iletiyi gönder.</summary>
    Task GonderAsync(ReadOnlyMemory<byte> ileti, CancellationToken iptal);

    /// <summary>Tam bir iletiyi oku.</summary>
    Task<byte[]> AlAsync(CancellationToken iptal);
}
