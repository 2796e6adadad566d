#nullable enable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace ATEMcontrol.App.Views;

public partial class HauptFenster : global::Avalonia.Controls.Window
{
    private partial class VorlagenBauer
    {
        /// <summary>
        /// Builds one deck tab. Its bindings expect a data item with IstAusgewaehlt, WaehleCommand,
        /// ZeigtRuheLicht, NimmtAuf and Anzeigename.
        /// </summary>
        public static object BaueDeckReiter(System.IServiceProvider param)
        {
            var reiter = new Button();
            reiter.Classes.Add("reiter");
            // The "aktiv" class follows IstAusgewaehlt, so the look of the selected tab comes from
            // the styles, not from this code.
            reiter.BindClass("aktiv", new Binding("IstAusgewaehlt"), null);
            reiter.Bind(Button.CommandProperty, new Binding("WaehleCommand"));
            reiter.Margin = new Thickness(0d, 0d, 2d, 0d);

            var inhalt = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6d
            };
            reiter.Content = inhalt;

            // Both lights have the same size and place. Which one shows depends only on
            // ZeigtRuheLicht and NimmtAuf; if both are true, both dots appear side by side.
            var ruheLicht = new Ellipse
            {
                Width = 7d,
                Height = 7d,
                VerticalAlignment = VerticalAlignment.Center
            };
            inhalt.Children.Add(ruheLicht);
            // The brush is looked up once, when the tab is built. A resource under "Akzent" that
            // is not an IBrush leaves Fill null, and the dot stays invisible.
            ruheLicht.Fill = new StaticResourceExtension("Akzent").ProvideValue(param) as IBrush;
            ruheLicht.Bind(Visual.IsVisibleProperty, new Binding("ZeigtRuheLicht"));

            var aufnahmeLicht = new Ellipse
            {
                Width = 7d,
                Height = 7d,
                VerticalAlignment = VerticalAlignment.Center
            };
            inhalt.Children.Add(aufnahmeLicht);
            aufnahmeLicht.Fill = new StaticResourceExtension("Program").ProvideValue(param) as IBrush;
            aufnahmeLicht.Bind(Visual.IsVisibleProperty, new Binding("NimmtAuf"));

            var anzeigename = new TextBlock();
            inhalt.Children.Add(anzeigename);
            anzeigename.Bind(TextBlock.TextProperty, new Binding("Anzeigename"));
            anzeigename.VerticalAlignment = VerticalAlignment.Center;

            return reiter;
        }

        /// <summary>
        /// Builds one clip row in five columns: a 34 px number, the name taking the rest, a 100 px
        /// duration, then the two buttons at their own width.
        /// </summary>
        public static object BaueClipZeile(System.IServiceProvider param)
        {
            var zeile = new Border();
            zeile.Classes.Add("zeile");

            var raster = new Grid();
            zeile.Child = raster;
            // The name column is the only star column, so a long name is cut with an ellipsis and
            // does not push the buttons out of the row.
            raster.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(34d, GridUnitType.Pixel),
                new ColumnDefinition(1d, GridUnitType.Star),
                new ColumnDefinition(100d, GridUnitType.Pixel),
                new ColumnDefinition(0d, GridUnitType.Auto),
                new ColumnDefinition(0d, GridUnitType.Auto),
            };

            var anzeige = new TextBlock();
            raster.Children.Add(anzeige);
            Grid.SetColumn(anzeige, 0);
            anzeige.Bind(TextBlock.TextProperty, new Binding("Anzeige"));
            anzeige.VerticalAlignment = VerticalAlignment.Center;
            anzeige.TextAlignment = TextAlignment.Right;
            anzeige.Margin = new Thickness(0d, 0d, 10d, 0d);
            // Consolas falls back to the generic monospace font where it is missing, so digits
            // stay aligned from row to row.
            anzeige.FontFamily = new FontFamily("Consolas,monospace");
            anzeige.FontSize = 11d;
            anzeige.Foreground = new StaticResourceExtension("TextLeise").ProvideValue(param) as IBrush;

            var name = new TextBlock();
            raster.Children.Add(name);
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.FontSize = 12.5d;
            name.VerticalAlignment = VerticalAlignment.Center;
            name.Margin = new Thickness(0d, 0d, 10d, 0d);
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.Foreground = new StaticResourceExtension("TextHell").ProvideValue(param) as IBrush;

            var dauer = new TextBlock();
            raster.Children.Add(dauer);
            Grid.SetColumn(dauer, 2);
            dauer.Bind(TextBlock.TextProperty, new Binding("Dauer"));
            dauer.FontSize = 11d;
            dauer.VerticalAlignment = VerticalAlignment.Center;
            dauer.FontFamily = new FontFamily("Consolas,monospace");
            dauer.Foreground = new StaticResourceExtension("TextLeise").ProvideValue(param) as IBrush;

            var bereitstellen = new Button();
            raster.Children.Add(bereitstellen);
            Grid.SetColumn(bereitstellen, 3);
            // The label comes as a binding from SatzExtension. The cast throws if ProvideValue
            // returns anything that is not an IBinding.
            bereitstellen.Bind(ContentControl.ContentProperty, (IBinding)new SatzExtension("Bereitstellen").ProvideValue(param));
            bereitstellen.FontSize = 11d;
            bereitstellen.Padding = new Thickness(9d, 3d, 9d, 3d);
            bereitstellen.Margin = new Thickness(0d, 0d, 6d, 0d);
            bereitstellen.Bind(ToolTip.TipProperty, (IBinding)new SatzExtension("Setzt den Anfang dieses Clips bereit, ohne abzuspielen.").ProvideValue(param));
            bereitstellen.Bind(Button.CommandProperty, new Binding("StelleBereitCommand"));

            var spielen = new Button();
            raster.Children.Add(spielen);
            Grid.SetColumn(spielen, 4);
            // The play button shows only the symbol; the tooltip carries its meaning.
            spielen.Content = "\u25B6";
            spielen.FontSize = 11d;
            spielen.Padding = new Thickness(9d, 3d, 9d, 3d);
            spielen.Bind(ToolTip.TipProperty, (IBinding)new SatzExtension("Diesen Clip abspielen.").ProvideValue(param));
            spielen.Bind(Button.CommandProperty, new Binding("SpieleCommand"));

            return zeile;
        }
    }
}
