using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObnoVan.Uygulama.Gorunum;

/// <summary>Temaya uyumlu, koyu kart üzerinde renklenen menü şeridi. Bir menünün
/// kenarı, arka planı, seçimi ve ayraç rengi hepsi aynı palet diliyle boyanır.</summary>
internal sealed class TemaliMenu : ContextMenuStrip
{
    /// <summary>
    /// Menu colours come from the renderer below and from the Opening handler, both of which read
    /// Tema.Simdiki.
    /// </summary>
    public TemaliMenu()
    {
        Renderer = new Cizici();
        Font = Tema.YaziTipi(10f);
        ShowImageMargin = false;
        // The check margin stays on because OnRenderItemCheck draws its own tick there. The image
        // margin is unused, so it is hidden.
        ShowCheckMargin = true;
        Padding = new Padding(4);
        // Colours are read again on every open, so a theme change made after construction shows
        // the next time the menu opens.
        Opening += (_, _) =>
        {
            BackColor = Tema.Simdiki.Kart;
            ForeColor = Tema.Simdiki.Yazi;
        };
    }

    public ToolStripMenuItem Ekle(string metin, Action tikla, string? kisayol = null)
    {
        var oge = new ToolStripMenuItem(metin) { ShortcutKeyDisplayString = kisayol };
        oge.Padding = new Padding(4, 6, 4, 6);
        oge.Click += (_, _) => tikla();
        Items.Add(oge);
        return oge;
    }

    public void Ayirac() => Items.Add(new ToolStripSeparator());

    public ToolStripLabel Baslik(string metin)
    {
        var etiket = new ToolStripLabel(metin) { Font = Tema.Kalin(8.5f), Padding = new Padding(4, 6, 4, 2) };
        Items.Add(etiket);
        return etiket;
    }

    /// <summary>
    /// The point is in the button's client coordinates, so the menu opens just under it with a 2 px
    /// gap.
    /// </summary>
    public void Ac(Control dugme) => Show(dugme, new Point(0, dugme.Height + 2));

    /// <summary>
    /// Each property reads Tema.Simdiki when it is asked for, so the table follows theme switches
    /// without being rebuilt.
    /// </summary>
    private sealed class Renkler : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Tema.Simdiki.Kart;
        public override Color ImageMarginGradientBegin => Tema.Simdiki.Kart;
        public override Color ImageMarginGradientMiddle => Tema.Simdiki.Kart;
        public override Color ImageMarginGradientEnd => Tema.Simdiki.Kart;
        public override Color MenuBorder => Tema.Simdiki.KartKenar;
        /// <summary>
        /// Transparent borders and check backgrounds leave the drawn highlight and tick as the only
        /// visible marks.
        /// </summary>
        public override Color MenuItemBorder => Color.Transparent;
        public override Color CheckBackground => Color.Transparent;
        public override Color CheckSelectedBackground => Color.Transparent;
        public override Color CheckPressedBackground => Color.Transparent;
    }

    private sealed class Cizici : ToolStripProfessionalRenderer
    {
        public Cizici() : base(new Renkler())
        {
            RoundedEdges = false;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Heading labels and disabled items share the secondary text colour.
            e.TextColor = e.Item is ToolStripLabel ? Tema.Simdiki.IkincilYazi
                : e.Item.Enabled ? Tema.Simdiki.Yazi : Tema.Simdiki.IkincilYazi;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Unselected or disabled items draw nothing, so the dropdown background shows through.
            if (!e.Item.Selected || !e.Item.Enabled) return;
            // The item is inset 2 px on each side and drawn with a 6 px corner radius.
            var alan = new Rectangle(2, 0, e.Item.Width - 4, e.Item.Height);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var yol = Tema.YuvarlakDikdortgen(alan, 6);
            using var firca = new SolidBrush(Dugme.Karistir(Tema.Simdiki.Kart, Tema.Simdiki.Vurgu, 0.15f));
            e.Graphics.FillPath(firca, yol);
        }

        /// <summary>Seçili ayar için standart ✓ yerine vurgu renginde düz işaret.</summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            var alan = e.ImageRectangle;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var kalem = new Pen(Tema.Simdiki.Vurgu, 2f)
            { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // The tick is placed by fractions of the check area. In a 16×16 area the points are
            // (3.2, 8.8), (6.72, 12) and (12.8, 4.48).
            e.Graphics.DrawLines(kalem, new[]
            {
                new PointF(alan.Left + alan.Width * 0.2f, alan.Top + alan.Height * 0.55f),
                new PointF(alan.Left + alan.Width * 0.42f, alan.Top + alan.Height * 0.75f),
                new PointF(alan.Left + alan.Width * 0.8f, alan.Top + alan.Height * 0.28f),
            });
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using var kalem = new Pen(Tema.Simdiki.KartKenar);
            var orta = e.Item.Height / 2;
            // The line is inset 8 px at each end and sits at the item's vertical middle.
            e.Graphics.DrawLine(kalem, 8, orta, e.Item.Width - 8, orta);
        }
    }
}
