/*
 * Builds the device block of the main window in code. It stacks a horizontal header row of
 * controls above the device text, the USB-C checkbox and an error box. Every control binds by
 * property name against the DataContext it inherits. Localized texts come from calling
 * ProvideValue on SatzExtension with the passed service provider, and colours come from this
 * window's resources. Both go through Setzen, which binds the value when it is an IBinding and
 * sets it directly otherwise. Paired bindings on Verbunden and IstSimulator swap which controls of
 * a pair are visible.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

// Geräteblock im Hauptfenster: eine Kopfzeile je Gerät, darunter Gerätetext,
// USB-C-Haken und Fehlermeldung:
//
//   [●] [Adresse | Simulator-Modell] [Name] [Kürzel] [Verbinden | Trennen] Zustand [✕]
//   Gerätetext
//   [ ] Platte am USB-C
//   Fehlermeldung
//
// Der Punkt und der Gerätetext erscheinen nur bei bestehender Verbindung, das
// Adressfeld nur an einem echten Gerät, die Modellwahl nur am Simulator.
namespace ATEMcontrol.App.Views;

public partial class HauptFenster : Window
{
    /// <summary>
    /// Baut den Geräteblock; Texte kommen über die Satz-Erweiterung, Farben aus
    /// den Ressourcen des Fensters.
    /// </summary>
    private Control GeraeteBlockBauen(IServiceProvider dienste)
    {
        // The outer stack keeps its children in the order they are added: header row, device text,
        // checkbox, then error box. The bottom margin of 10 separates the block from whatever
        // follows.
        var block = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 10)
        };

        var kopf = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        block.Children.Add(kopf);

        var punkt = new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The fill is looked up once, while the block is built. A plain brush is therefore set as
        // a fixed value and does not follow later changes to the resource.
        Setzen(punkt, Shape.FillProperty, this.FindResource("Akzent"));
        punkt.Bind(Visual.IsVisibleProperty, new Binding("Verbunden"));
        kopf.Children.Add(punkt);

        var adresse = new TextBox();
        // TextBox.Text binds two-way by default, so typing writes straight back to Adresse.
        adresse.Bind(TextBox.TextProperty, new Binding("Adresse"));
        adresse.Width = 140;
        adresse.FontSize = 12;
        // The leading "!" negates the bound value. The address box and the model list bound at 68
        // therefore never show together: IstSimulator true shows only the list, false only the
        // box.
        adresse.Bind(Visual.IsVisibleProperty, new Binding("!IstSimulator"));
        // ProvideValue may return a binding or a plain value. Setzen accepts either, so the
        // watermark updates when a binding comes back.
        Setzen(adresse, TextBox.WatermarkProperty, new SatzExtension("Adresse des HyperDecks").ProvideValue(dienste));
        kopf.Children.Add(adresse);

        var modell = new ComboBox();
        modell.Bind(ItemsControl.ItemsSourceProperty, new Binding("SimModelle"));
        // SelectedItem binds two-way by default, so choosing a model writes to SimModellWahl.
        modell.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SimModellWahl"));
        modell.Width = 210;
        modell.FontSize = 11;
        modell.Bind(Visual.IsVisibleProperty, new Binding("IstSimulator"));
        kopf.Children.Add(modell);

        var name = new TextBox();
        name.Bind(TextBox.TextProperty, new Binding("EigenerName"));
        name.Width = 150;
        name.FontSize = 12;
        Setzen(name, TextBox.WatermarkProperty, new SatzExtension("Name").ProvideValue(dienste));
        kopf.Children.Add(name);

        var kuerzel = new TextBox();
        kuerzel.Bind(TextBox.TextProperty, new Binding("Kuerzel"));
        kuerzel.Width = 80;
        kuerzel.FontSize = 12;
        Setzen(kuerzel, TextBox.WatermarkProperty, new SatzExtension("Kürzel").ProvideValue(dienste));
        kopf.Children.Add(kuerzel);

        var verbinden = new Button();
        verbinden.Classes.Add("haupt");
        Setzen(verbinden, ContentControl.ContentProperty, new SatzExtension("Verbinden").ProvideValue(dienste));
        verbinden.FontSize = 11;
        verbinden.Padding = new Thickness(9, 3, 9, 3);
        // This button and the disconnect button bound at 98 use opposite conditions on Verbunden,
        // so exactly one of them is visible at any time.
        verbinden.Bind(Visual.IsVisibleProperty, new Binding("!Verbunden"));
        verbinden.Bind(Button.CommandProperty, new Binding("VerbindenCommand"));
        kopf.Children.Add(verbinden);

        var trennen = new Button();
        Setzen(trennen, ContentControl.ContentProperty, new SatzExtension("Trennen").ProvideValue(dienste));
        trennen.FontSize = 11;
        trennen.Padding = new Thickness(9, 3, 9, 3);
        trennen.Bind(Visual.IsVisibleProperty, new Binding("Verbunden"));
        trennen.Bind(Button.CommandProperty, new Binding("TrennenCommand"));
        kopf.Children.Add(trennen);

        var zustand = new TextBlock();
        zustand.Bind(TextBlock.TextProperty, new Binding("Zustand"));
        zustand.VerticalAlignment = VerticalAlignment.Center;
        zustand.FontSize = 11;
        Setzen(zustand, TextBlock.ForegroundProperty, this.FindResource("TextLeise"));
        kopf.Children.Add(zustand);

        // The cross is a fixed literal that is never localized; only its tooltip goes through
        // SatzExtension.
        var entfernen = new Button
        {
            Content = "✕",
            FontSize = 11,
            Padding = new Thickness(7, 3, 7, 3)
        };
        Setzen(entfernen, ToolTip.TipProperty, new SatzExtension("Dieses Gerät entfernen").ProvideValue(dienste));
        entfernen.Bind(Button.CommandProperty, new Binding("EntferneCommand"));
        kopf.Children.Add(entfernen);

        var geraetetext = new TextBlock();
        geraetetext.Bind(TextBlock.TextProperty, new Binding("Geraetetext"));
        geraetetext.FontSize = 11;
        geraetetext.Margin = new Thickness(16, 0, 0, 0);
        Setzen(geraetetext, TextBlock.ForegroundProperty, this.FindResource("TextLeise"));
        // This text shares its visibility condition with the dot at 52.
        geraetetext.Bind(Visual.IsVisibleProperty, new Binding("Verbunden"));
        block.Children.Add(geraetetext);

        var usbC = new CheckBox();
        usbC.Bind(ToggleButton.IsCheckedProperty, new Binding("UsbCPlatte"));
        usbC.Margin = new Thickness(16, 0, 0, 0);
        Setzen(usbC, ContentControl.ContentProperty, new SatzExtension("Platte am USB-C").ProvideValue(dienste));
        usbC.FontSize = 11;
        Setzen(usbC, TemplatedControl.ForegroundProperty, this.FindResource("TextLeise"));
        // The checkbox appears only while KannUsbC is true.
        usbC.Bind(Visual.IsVisibleProperty, new Binding("KannUsbC"));
        block.Children.Add(usbC);

        var meldung = new Border();
        meldung.Classes.Add("meldung");
        // IsNotNull hides the box only while Fehler is null. An empty string still makes it
        // visible, showing an empty message.
        meldung.Bind(Visual.IsVisibleProperty, new Binding("Fehler") { Converter = ObjectConverters.IsNotNull });

        var fehler = new TextBlock();
        fehler.Bind(TextBlock.TextProperty, new Binding("Fehler"));
        fehler.FontSize = 12;
        Setzen(fehler, TextBlock.ForegroundProperty, this.FindResource("TextHell"));
        // Wrapping lets long messages break across lines instead of widening the block.
        fehler.TextWrapping = TextWrapping.Wrap;
        meldung.Child = fehler;
        block.Children.Add(meldung);

        return block;
    }

    /// <summary>Bindet eine Bindung oder setzt einen festen Wert.</summary>
    private static void Setzen(AvaloniaObject ziel, AvaloniaProperty eigenschaft, object? wert)
    {
        // Binding results keep the property in step with their source, while anything else is
        // stored once. For example, a SatzExtension result that is an IBinding stays live, whereas
        // a brush from FindResource is set a single time.
        if (wert is IBinding bindung)
            ziel.Bind(eigenschaft, bindung);
        else
            ziel.SetValue(eigenschaft, wert);
    }
}
