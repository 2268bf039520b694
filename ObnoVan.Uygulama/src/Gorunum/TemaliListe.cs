namespace ObnoVan.Uygulama.Gorunum;

/// <summary>Ayrıntı görünümünde, kenarlıksız, renkleri temadan gelen liste (uzak dosyalar, tüneller).</summary>
internal sealed class TemaliListe : ListView, ITemali
{
    public TemaliListe(bool cokluSecim)
    {
        Dock = DockStyle.Fill;
        View = View.Details;
        FullRowSelect = true;
        MultiSelect = cokluSecim;
        // Keeps the selected rows highlighted when the list loses focus.
        HideSelection = false;
        BorderStyle = BorderStyle.None;
        Font = Tema.YaziTipi(10f);
    }

    public void TemayiUygula(Tema tema)
    {
        // The constructor sets no colours, so the list takes its colours only from this method.
        BackColor = tema.Kart;
        ForeColor = tema.Yazi;
    }
}
