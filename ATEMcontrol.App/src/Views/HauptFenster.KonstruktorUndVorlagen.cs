/*
 * Builds the main window and code-made row templates. The constructor loads the markup, sets the
 * title and, on Linux, a fixed size. It then applies the active language, reports updates and sets
 * the initial visibility state. Last, it hooks the closing event. The nested template class builds
 * rows whose texts are bound by property name to each item's data context, with colours taken from
 * named resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ATEMcontrol.App.Dialoge;

namespace ATEMcontrol.App.Views;

public partial class HauptFenster : Window
{
    public HauptFenster()
    {
        AXXml.LadeXaml(this);
        // Only on Linux is the window size overridden, to 1280 by 900.
        if (OperatingSystem.IsLinux())
        {
            Width  = 1280;
            Height = 900;
        }
        Title   = $"{App.Anwendungsname}    {App.VollständigerVersionsname}";
        CanResize = true;
        _ = Logo.LogoLaden();

        App.Sprachkern.SpracheDerOberflächeÄndertSich += SpracheÄndertSich;
        // The handler is called once right away, so the current language is shown before any
        // change event arrives.
        SpracheÄndertSich(App.Sprachkern.AktiveSprache);
        UpdateMelden();

        // Called with null sender and arguments to set the starting visibility without a real
        // event.
        SichtbarkeitÄndert(null, null);

        Closing += OnClosing;
    }

    private static class Vorlagen
    {
        public static Control ErstelleGeräteZeile()
        {
            var zeile = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing     = 8d
            };

            var anzeigename = new TextBlock();
            // The bindings name properties only, so any item with Anzeigename and Adresse
            // properties can fill this row.
            anzeigename.Bind(TextBlock.TextProperty, new Binding("Anzeigename"));
            zeile.Children.Add(anzeigename);

            var adresse = new TextBlock();
            adresse.Bind(TextBlock.TextProperty, new Binding("Adresse"));
            // A dynamic resource follows later changes to the TextLeise resource, which a fixed
            // brush would not.
            adresse[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextLeise");
            zeile.Children.Add(adresse);

            return zeile;
        }

        public static Control ErstelleMeldungsZeile()
        {
            // The fixed 16-pixel column holds the sign, and the star column gives the text all
            // remaining width, so wrapping happens there.
            var zeile = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(16d, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star))
                }
            };

            var zeichen = new TextBlock { FontSize = 11d };
            Grid.SetColumn(zeichen, 0);
            zeichen.Bind(TextBlock.TextProperty, new Binding("Zeichen"));
            zeichen[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextLeise");
            zeile.Children.Add(zeichen);

            var text = new TextBlock
            {
                FontSize     = 11d,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(text, 1);
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            text[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextHell");
            zeile.Children.Add(text);

            return zeile;
        }
    }
}
