/*
 * Builds the visual for one aux output row in code and the text shown for each entry in that row's
 * source dropdown. The row is a Border with the "zeile" class around a four-column grid. The grid
 * holds a right-aligned monospace display text, a trimmed name and a source ComboBox. All bindings
 * resolve against the row's DataContext, which must provide Anzeige, Name, MoeglicheQuellen and
 * GewaehlteQuelle. BaueAuxQuellenName is called once per dropdown item.
 */
namespace ATEMcontrol.App.Views;

using System;
using ATEMcontrol.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

public partial class HauptFenster : Window
{
    private partial class VorlagenBauer
    {
        public static object BaueAuxZeile(IServiceProvider? serviceProvider)
        {
            var zeile = new Border();
            zeile.Classes.Add("zeile");

            var raster = new Grid();
            raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44.0d, GridUnitType.Pixel) });
            raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140.0d, GridUnitType.Pixel) });
            // The third column takes a star share of the width but stays between 180 and 260
            // pixels, so the dropdown neither collapses nor grows too wide.
            raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0d, GridUnitType.Star), MinWidth = 180.0d, MaxWidth = 260.0d });
            // The fourth column takes whatever width remains.
            raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0d, GridUnitType.Star) });
            zeile.Child = raster;

            var anzeige = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0.0d, 0.0d, 12.0d, 0.0d),
                FontFamily = new FontFamily("Consolas,monospace"),
                FontSize = 11.0d
            };
            Grid.SetColumn(anzeige, 0);
            anzeige.Bind(TextBlock.TextProperty, new Binding("Anzeige"));
            // The foreground follows the "TextLeise" resource and updates whenever that resource
            // changes.
            anzeige.Bind(TextBlock.ForegroundProperty, anzeige.GetResourceObservable("TextLeise"));
            raster.Children.Add(anzeige);

            var name = new TextBlock
            {
                FontSize = 12.5d,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextHell"));
            raster.Children.Add(name);

            var quellenAuswahl = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0.0d, 0.0d, 8.0d, 0.0d),
                ItemTemplate = new FuncDataTemplate<QuellenZeile>((quelle, _) => (Control)BaueAuxQuellenName(null))
            };
            Grid.SetColumn(quellenAuswahl, 2);
            quellenAuswahl.Bind(ItemsControl.ItemsSourceProperty, new Binding("MoeglicheQuellen"));
            // SelectedItem binds two-way by default, so picking an entry writes it back to
            // GewaehlteQuelle.
            quellenAuswahl.Bind(ComboBox.SelectedItemProperty, new Binding("GewaehlteQuelle"));
            raster.Children.Add(quellenAuswahl);

            return zeile;
        }

        public static object BaueAuxQuellenName(IServiceProvider? serviceProvider)
        {
            var text = new TextBlock
            {
                FontSize = 12.5d
            };
            // The 12.5 font size matches the row's name column.
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        }
    }
}
