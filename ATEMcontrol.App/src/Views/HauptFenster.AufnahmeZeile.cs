/*
 * Builds one recording row for the main window in code: two overlapping status lights, a name, a
 * text box, a timecode, a second text, two command buttons, and an error line below them. Every
 * changing value comes from a binding by property name against the row's inherited data context,
 * so the row only shows data once its context has those properties. Colours come from window
 * resources, and captions come from SatzExtension resolved through the given service provider.
 * Each of these values passes through SetzeWert, which either binds it or sets it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ATEMcontrol.App.Views;

public partial class HauptFenster : Window
{
    /// <summary>
    /// The service provider is used only to resolve the SatzExtension captions and the watermark.
    /// The method returns the outer Border, which has the "zeile" style class.
    /// </summary>
    private Control BaueAufnahmeZeile(IServiceProvider dienste)
    {
        var zeile = new Border();
        zeile.Classes.Add("zeile");

        var stapel = new StackPanel { Spacing = 4.0 };
        zeile.Child = stapel;

        var raster = new Grid();
        stapel.Children.Add(raster);
        // Column widths: 16 for the lights, then fixed 160, 90 and 110. The star column gives all
        // the leftover width to EinschubText, and the Auto column sizes to fit the buttons.
        raster.ColumnDefinitions = new ColumnDefinitions("16,160,90,110,*,Auto");

        // This ellipse and ruheLicht share column 0. NimmtAuf and ZeigtRuheLicht decide which one
        // shows. If both are true, ruheLicht is drawn on top because it was added later. If both
        // are false, the column is blank.
        var aufnahmeLicht = new Ellipse();
        raster.Children.Add(aufnahmeLicht);
        Grid.SetColumn(aufnahmeLicht, 0);
        aufnahmeLicht.Width = 8.0;
        aufnahmeLicht.Height = 8.0;
        aufnahmeLicht.VerticalAlignment = VerticalAlignment.Center;
        // The resource goes through SetzeWert, so it takes effect whether the lookup yields a
        // binding or a plain value.
        SetzeWert(aufnahmeLicht, Shape.FillProperty, this.FindResource("Program"));
        aufnahmeLicht.Bind(Visual.IsVisibleProperty, new Binding("NimmtAuf"));

        var ruheLicht = new Ellipse();
        raster.Children.Add(ruheLicht);
        Grid.SetColumn(ruheLicht, 0);
        ruheLicht.Width = 8.0;
        ruheLicht.Height = 8.0;
        ruheLicht.VerticalAlignment = VerticalAlignment.Center;
        SetzeWert(ruheLicht, Shape.FillProperty, this.FindResource("Akzent"));
        ruheLicht.Bind(Visual.IsVisibleProperty, new Binding("ZeigtRuheLicht"));

        var anzeigename = new TextBlock();
        raster.Children.Add(anzeigename);
        Grid.SetColumn(anzeigename, 1);
        anzeigename.Bind(TextBlock.TextProperty, new Binding("Anzeigename"));
        anzeigename.FontSize = 12.5;
        anzeigename.VerticalAlignment = VerticalAlignment.Center;
        anzeigename.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
        anzeigename.TextTrimming = TextTrimming.CharacterEllipsis;
        SetzeWert(anzeigename, TextBlock.ForegroundProperty, this.FindResource("TextHell"));

        var kuerzel = new TextBox();
        raster.Children.Add(kuerzel);
        Grid.SetColumn(kuerzel, 2);
        // TextBox.Text binds two-way by default in Avalonia, so edits here are written back to
        // Kuerzel.
        kuerzel.Bind(TextBox.TextProperty, new Binding("Kuerzel"));
        kuerzel.FontSize = 11.0;
        kuerzel.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
        SetzeWert(kuerzel, TextBox.WatermarkProperty, new SatzExtension("Kürzel").ProvideValue(dienste));

        var zeitcode = new TextBlock();
        raster.Children.Add(zeitcode);
        Grid.SetColumn(zeitcode, 3);
        zeitcode.Bind(TextBlock.TextProperty, new Binding("Zeitcode"));
        zeitcode.FontSize = 12.0;
        zeitcode.VerticalAlignment = VerticalAlignment.Center;
        // A monospaced font gives every digit the same width, so a running timecode does not
        // jitter.
        zeitcode.FontFamily = new FontFamily("Consolas,monospace");
        SetzeWert(zeitcode, TextBlock.ForegroundProperty, this.FindResource("TextLeise"));

        var einschub = new TextBlock();
        raster.Children.Add(einschub);
        Grid.SetColumn(einschub, 4);
        einschub.Bind(TextBlock.TextProperty, new Binding("EinschubText"));
        einschub.FontSize = 11.0;
        einschub.VerticalAlignment = VerticalAlignment.Center;
        einschub.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
        einschub.TextTrimming = TextTrimming.CharacterEllipsis;
        SetzeWert(einschub, TextBlock.ForegroundProperty, this.FindResource("TextLeise"));

        var knoepfe = new StackPanel();
        raster.Children.Add(knoepfe);
        Grid.SetColumn(knoepfe, 5);
        knoepfe.Orientation = Orientation.Horizontal;
        knoepfe.Spacing = 6.0;

        var aufnehmen = new Button();
        knoepfe.Children.Add(aufnehmen);
        SetzeWert(aufnehmen, ContentControl.ContentProperty, new SatzExtension("Aufnehmen").ProvideValue(dienste));
        aufnehmen.FontSize = 11.0;
        aufnehmen.Padding = new Thickness(9.0, 3.0, 9.0, 3.0);
        // Visibility and enabled state come from separate properties. When KannAufnehmen is true
        // and Verbunden is false, the button stays visible but greyed out.
        aufnehmen.Bind(Visual.IsVisibleProperty, new Binding("KannAufnehmen"));
        aufnehmen.Bind(InputElement.IsEnabledProperty, new Binding("Verbunden"));
        aufnehmen.Bind(Button.CommandProperty, new Binding("AufnehmenCommand"));

        var beenden = new Button();
        knoepfe.Children.Add(beenden);
        SetzeWert(beenden, ContentControl.ContentProperty, new SatzExtension("Beenden").ProvideValue(dienste));
        beenden.FontSize = 11.0;
        beenden.Padding = new Thickness(9.0, 3.0, 9.0, 3.0);
        // The stop button shares NimmtAuf with the recording light, so they appear and disappear
        // together.
        beenden.Bind(Visual.IsVisibleProperty, new Binding("NimmtAuf"));
        beenden.Bind(Button.CommandProperty, new Binding("AnhaltenCommand"));

        var fehler = new TextBlock();
        stapel.Children.Add(fehler);
        fehler.Bind(TextBlock.TextProperty, new Binding("Fehler"));
        fehler.FontSize = 11.0;
        fehler.Margin = new Thickness(16.0, 0.0, 0.0, 0.0);
        fehler.TextWrapping = TextWrapping.Wrap;
        SetzeWert(fehler, TextBlock.ForegroundProperty, this.FindResource("Program"));
        // IsNotNull hides the line only when Fehler is null. An empty string still makes it
        // visible and takes up a line.
        fehler.Bind(Visual.IsVisibleProperty, new Binding("Fehler")
        {
            Converter = ObjectConverters.IsNotNull
        });

        return zeile;
    }

    /// <summary>
    /// An IBinding is attached so the property follows later changes. Any other value, including
    /// null, is stored once as a local value.
    /// </summary>
    private static void SetzeWert(AvaloniaObject ziel, AvaloniaProperty eigenschaft, object? wert)
    {
        if (wert is IBinding bindung)
        {
            ziel.Bind(eigenschaft, bindung);
        }
        else
        {
            ziel.SetValue(eigenschaft, wert);
        }
    }
}
