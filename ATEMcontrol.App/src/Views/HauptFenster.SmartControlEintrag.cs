using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ATEMcontrol.Kern;
using ATEMcontrol.App.ViewModels;

namespace ATEMcontrol.App.Views;

public partial class HauptFenster : Window
{
#if false // Gehört zu einem anderen Programm (Ziehen und Ablegen); gebaut wird HauptFenster.axaml.cs.
    public HauptFenster()
    {
        InitializeComponent();
    }

    private void Alles_DragOver(object? sender, DragEventArgs e)
    {
        // Copy is offered only for file drags. Returning None for other data makes the window
        // refuse the drop.
        e.DragEffects = e.Data.Contains(DataFormats.Files)
            ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void Alles_Drop(object? sender, DragEventArgs e)
    {
        // Files are forwarded only when the window's DataContext is HauptFensterAnsicht. Otherwise
        // the drop is silently ignored.
        if (e.Data.Contains(DataFormats.Files) &&
            DataContext is HauptFensterAnsicht ansicht)
            ansicht.DateienAnnehmen(e.Data.GetFiles());
    }

#endif

    /// <summary>
    /// GeraetZeileBauen builds one device row in code. Every binding path, such as Verbunden,
    /// Adresse or WaehlenCommand, resolves against the row's inherited DataContext. The row only
    /// works when that DataContext is the device item, not the window's view model.
    /// </summary>
    private Control GeraetZeileBauen()
    {
        var zeile = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 10)
        };

        var kopf = new WrapPanel();
        zeile.Children.Add(kopf);

        var punkt = new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Fill = Ressource("Akzent") as IBrush
        };
        // The accent dot marks a live connection and follows the same Verbunden flag as the
        // Trennen button.
        punkt.Bind(Visual.IsVisibleProperty, new Binding("Verbunden"));
        kopf.Children.Add(punkt);

        var waehlen = new Button
        {
            Margin = new Thickness(0, 0, 8, 4)
        };
        waehlen.Classes.Add("geraet");
        // The "aktiv" style class is switched on and off by IstAusgewaehlt, so the selected
        // device's button can be styled differently.
        waehlen.BindClass("aktiv", new Binding("IstAusgewaehlt"), null!);
        waehlen.Bind(ContentControl.ContentProperty, new Binding("Anzeigename"));
        Setzen(waehlen, ToolTip.TipProperty, Satz("Dieses Gerät auswählen"));
        waehlen.Bind(Button.CommandProperty, new Binding("WaehlenCommand"));
        kopf.Children.Add(waehlen);

        var adresse = new TextBox
        {
            Width = 140,
            FontSize = 12,
            Margin = new Thickness(0, 0, 8, 4)
        };
        adresse.Bind(TextBox.TextProperty, new Binding("Adresse"));
        // The "!" prefix negates the bound flag, so the address box is hidden for simulated
        // panels.
        adresse.Bind(Visual.IsVisibleProperty, new Binding("!IstSimulator"));
        Setzen(adresse, TextBox.WatermarkProperty, Satz("Adresse des Panels"));
        kopf.Children.Add(adresse);

        var modell = new ComboBox
        {
            Width = 210,
            FontSize = 11,
            Margin = new Thickness(0, 0, 8, 4)
        };
        modell.Bind(ItemsControl.ItemsSourceProperty, new Binding("SimModelle"));
        modell.Bind(ComboBox.SelectedItemProperty, new Binding("SimModell") { Converter = OhneLeereWahl.Immer });
        modell.Bind(Visual.IsVisibleProperty, new Binding("ZeigtModellwahl"));
        kopf.Children.Add(modell);

        var raster = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 0, 8, 4)
        };
        raster.Bind(Visual.IsVisibleProperty, new Binding("ZeigtFreiesRaster"));
        kopf.Children.Add(raster);

        var querBeschriftung = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Ressource("TextLeise") as IBrush
        };
        Setzen(querBeschriftung, TextBlock.TextProperty, Satz("Tasten quer"));
        raster.Children.Add(querBeschriftung);

        var quer = new TextBox
        {
            Width = 56,
            FontSize = 12
        };
        quer.Bind(TextBox.TextProperty, new Binding("QuerText"));
        raster.Children.Add(quer);

        var hochBeschriftung = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Ressource("TextLeise") as IBrush
        };
        Setzen(hochBeschriftung, TextBlock.TextProperty, Satz("Tasten hoch"));
        raster.Children.Add(hochBeschriftung);

        var hoch = new TextBox
        {
            Width = 56,
            FontSize = 12
        };
        hoch.Bind(TextBox.TextProperty, new Binding("HochText"));
        raster.Children.Add(hoch);

        var uebernehmen = new Button
        {
            FontSize = 11,
            Padding = new Thickness(9, 3, 9, 3)
        };
        Setzen(uebernehmen, ContentControl.ContentProperty, Satz("Raster übernehmen"));
        uebernehmen.Bind(Button.CommandProperty, new Binding("RasterUebernehmenCommand"));
        raster.Children.Add(uebernehmen);

        var eigenesRaster = new CheckBox
        {
            FontSize = 11,
            Margin = new Thickness(0, 0, 8, 4),
            Padding = new Thickness(4, 0, 0, 0)
        };
        Setzen(eigenesRaster, ContentControl.ContentProperty, Satz("Raster selbst eintragen"));
        // The custom-grid checkbox appears only for simulators. The grid inputs themselves follow
        // ZeigtFreiesRaster, a separate flag.
        eigenesRaster.Bind(Visual.IsVisibleProperty, new Binding("IstSimulator"));
        eigenesRaster.Bind(CheckBox.IsCheckedProperty, new Binding("EigenesRaster"));
        kopf.Children.Add(eigenesRaster);

        var name = new TextBox
        {
            Width = 150,
            FontSize = 12,
            Margin = new Thickness(0, 0, 8, 4)
        };
        name.Bind(TextBox.TextProperty, new Binding("EigenerName"));
        Setzen(name, TextBox.WatermarkProperty, Satz("Name"));
        kopf.Children.Add(name);

        var verbinden = new Button
        {
            FontSize = 11,
            Padding = new Thickness(9, 3, 9, 3),
            Margin = new Thickness(0, 0, 8, 4)
        };
        verbinden.Classes.Add("haupt");
        Setzen(verbinden, ContentControl.ContentProperty, Satz("Verbinden"));
        // Verbinden and Trennen are bound to opposite values of Verbunden, so exactly one of them
        // is visible at a time.
        verbinden.Bind(Visual.IsVisibleProperty, new Binding("!Verbunden"));
        verbinden.Bind(Button.CommandProperty, new Binding("VerbindenCommand"));
        kopf.Children.Add(verbinden);

        var trennen = new Button
        {
            FontSize = 11,
            Padding = new Thickness(9, 3, 9, 3),
            Margin = new Thickness(0, 0, 8, 4)
        };
        Setzen(trennen, ContentControl.ContentProperty, Satz("Trennen"));
        trennen.Bind(Visual.IsVisibleProperty, new Binding("Verbunden"));
        trennen.Bind(Button.CommandProperty, new Binding("TrennenCommand"));
        kopf.Children.Add(trennen);

        var zustand = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 4),
            FontSize = 11,
            Foreground = Ressource("TextLeise") as IBrush
        };
        zustand.Bind(TextBlock.TextProperty, new Binding("Zustand"));
        kopf.Children.Add(zustand);

        // The ✕ glyph is literal content, not a Satz text. Its meaning comes only from the
        // tooltip.
        var entfernen = new Button
        {
            Content = "✕",
            FontSize = 11,
            Padding = new Thickness(7, 3, 7, 3),
            Margin = new Thickness(0, 0, 0, 4)
        };
        Setzen(entfernen, ToolTip.TipProperty, Satz("Dieses Gerät entfernen"));
        entfernen.Bind(Button.CommandProperty, new Binding("EntfernenCommand"));
        kopf.Children.Add(entfernen);

        var info = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(16, 0, 0, 0)
        };
        // Device and router details are shown only while connected.
        info.Bind(Visual.IsVisibleProperty, new Binding("Verbunden"));
        zeile.Children.Add(info);

        var geraet = new TextBlock
        {
            FontSize = 11,
            Foreground = Ressource("TextLeise") as IBrush
        };
        geraet.Bind(TextBlock.TextProperty, new Binding("Geraet"));
        info.Children.Add(geraet);

        var router = new TextBlock
        {
            FontSize = 11,
            Foreground = Ressource("TextLeise") as IBrush
        };
        router.Bind(TextBlock.TextProperty, new Binding("Router"));
        info.Children.Add(router);

        var meldung = new Border();
        meldung.Classes.Add("meldung");
        // The error box shows whenever Fehler is not null. An empty string still shows an empty
        // box, so clearing an error needs null.
        meldung.Bind(Visual.IsVisibleProperty, new Binding("Fehler") { Converter = ObjectConverters.IsNotNull });
        zeile.Children.Add(meldung);

        var fehler = new TextBlock
        {
            FontSize = 12,
            Foreground = Ressource("TextHell") as IBrush,
            TextWrapping = TextWrapping.Wrap
        };
        fehler.Bind(TextBlock.TextProperty, new Binding("Fehler"));
        meldung.Child = fehler;

        return zeile;
    }

#if false // Steht auch in HauptFenster.MacrosUndReiter.cs.
    /// <summary>
    /// FindResource returns null for an unknown key. The "as IBrush" casts then leave Fill or
    /// Foreground unset instead of throwing.
    /// </summary>
    private object? Ressource(string schluessel) => this.FindResource(schluessel);

#endif

    /// <summary>
    /// Satz passes the text to SatzExtension and returns whatever ProvideValue gives back. That can
    /// be a binding or a plain value, so always apply it through Setzen, never through SetValue
    /// directly.
    /// </summary>
    private static object? Satz(string text) => new SatzExtension(text).ProvideValue(null!);

#if false // Steht auch in HauptFenster.HyperDeckBlock.cs.
    /// <summary>
    /// Setzen binds the property when the value is an IBinding and sets it once otherwise. This
    /// lets the Satz results work either way.
    /// </summary>
    private static void Setzen(AvaloniaObject ziel, AvaloniaProperty eigenschaft, object? wert)
    {
        if (wert is IBinding bindung)
            ziel.Bind(eigenschaft, bindung);
        else
            ziel.SetValue(eigenschaft, wert);
    }
#endif
}

/// <summary>
/// The model list holds only the known models. A free grid is none of them, so the list finds
/// no item and writes null back; that null must not replace the grid on the page.
/// </summary>
internal sealed class OhneLeereWahl : IValueConverter
{
    public static OhneLeereWahl Immer { get; } = new();

    public object? Convert(object? wert, Type ziel, object? parameter, CultureInfo kultur) => wert;

    public object? ConvertBack(object? wert, Type ziel, object? parameter, CultureInfo kultur) =>
        wert ?? BindingOperations.DoNothing;
}
