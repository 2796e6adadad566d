/*
 * Builds one row of a list as code instead of markup: a styled Border holding a seven-column Grid,
 * with a right-aligned monospace display text, a type dropdown, a trimmed name and four port text
 * boxes. Every control is bound by path only, so the values come from whatever data context the
 * returned row inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ATEMcontrol.App.Views
{
    public partial class HauptFenster : Window
    {
        // ===== Zeilen-Vorlage: Anzeige | Art | Name | Port A–D =====

        private Control BaueZeile()
        {
            var zeile = new Border();
            zeile.Classes.Add("zeile");

            // The first two widths are fixed pixels, "*" gives the name column all remaining
            // width, and the four 52-pixel columns at indices 3 to 6 hold the ports.
            var raster = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("44,110,*,52,52,52,52")
            };
            zeile.Child = raster;

            // The "as" cast leaves Foreground null when the resource is missing or is not a brush.
            var anzeige = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 0, 12, 0),
                FontFamily = new FontFamily("Consolas,monospace"),
                FontSize = 11,
                Foreground = this.FindResource("TextLeise") as IBrush
            };
            Grid.SetColumn(anzeige, 0);
            // No binding here sets a source, so the data context needs properties named Anzeige,
            // Arten, Art, Name and PortA to PortD.
            anzeige.Bind(TextBlock.TextProperty, new Binding("Anzeige"));
            raster.Children.Add(anzeige);

            var art = new ComboBox
            {
                FontSize = 11,
                Margin = new Thickness(0, 0, 10, 0),
                MinHeight = 24
            };
            Grid.SetColumn(art, 1);
            art.Bind(ItemsControl.ItemsSourceProperty, new Binding("Arten"));
            art.Bind(ComboBox.SelectedItemProperty, new Binding("Art"));
            raster.Children.Add(art);

            var name = new TextBlock
            {
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Foreground = this.FindResource("TextHell") as IBrush,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(name, 2);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            raster.Children.Add(name);

            raster.Children.Add(PortFeld(3, "PortA", new Thickness(0, 0, 4, 0)));
            raster.Children.Add(PortFeld(4, "PortB", new Thickness(0, 0, 4, 0)));
            raster.Children.Add(PortFeld(5, "PortC", new Thickness(0, 0, 4, 0)));
            // The last field has no right margin, so the row ends flush, while the others keep a
            // 4-pixel gap.
            raster.Children.Add(PortFeld(6, "PortD", new Thickness(0)));

            return zeile;
        }

        /// <summary>
        /// spalte must be one of the port column indices from BaueZeile, and pfad names the bound
        /// property; TextBox.Text binds two-way by default, so typed text is written back.
        /// </summary>
        private static TextBox PortFeld(int spalte, string pfad, Thickness rand)
        {
            var feld = new TextBox
            {
                FontSize = 11,
                Margin = rand
            };
            feld.Classes.Add("zeile");
            Grid.SetColumn(feld, spalte);
            feld.Bind(TextBox.TextProperty, new Binding(pfad));
            return feld;
        }
    }
}
