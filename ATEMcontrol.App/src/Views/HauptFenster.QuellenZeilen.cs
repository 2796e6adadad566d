/*
 * Builds, in code, the two row layouts for the window's source list, one with program and preview
 * indicators and one without, both wrapped in a Border with class "zeile". Each part binds to
 * properties of the row's data context (Anzeige, Art, Name, KurzName, AufProgramm, AufVorschau).
 * The shared helpers place the number, name and short name cells, so both layouts use the same
 * widths for them and their columns line up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
namespace ATEMcontrol.App.Views;

public partial class HauptFenster : Window
{
    // Zeile mit Nummer, Art, Name, Kurzname und Anzeige für Programm und Vorschau
    private Control ZeileMitStatusBauen()
    {
        // Columns: 44 number, 96 type, name (star, 170 to 300), 84 short name, 40 program, 40
        // preview, then a trailing star column. The two star columns split spare width, and once
        // the name hits 300 the rest goes to the last column.
        var vRaster = new Grid();
        vRaster.ColumnDefinitions.Add(new ColumnDefinition(44, GridUnitType.Pixel));
        vRaster.ColumnDefinitions.Add(new ColumnDefinition(96, GridUnitType.Pixel));
        vRaster.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 170, MaxWidth = 300 });
        vRaster.ColumnDefinitions.Add(new ColumnDefinition(84, GridUnitType.Pixel));
        vRaster.ColumnDefinitions.Add(new ColumnDefinition(40, GridUnitType.Pixel));
        vRaster.ColumnDefinitions.Add(new ColumnDefinition(40, GridUnitType.Pixel));
        vRaster.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

        vRaster.Children.Add(NummerSpalteBauen());

        var vArt = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(vArt, 1);
        vArt.Bind(TextBlock.TextProperty, new Binding("Art"));
        // If the resource is not found, the default foreground stays and no error is raised.
        if (this.FindResource("TextLeise") is IBrush vLeise)
            vArt.Foreground = vLeise;
        vRaster.Children.Add(vArt);

        vRaster.Children.Add(NameFeldBauen(2));
        // The right margin of 8 keeps the short name off the program indicator. The row without
        // status passes 0 because nothing follows it.
        vRaster.Children.Add(KurzNameFeldBauen(3, new Thickness(0, 0, 8, 0)));

        // A filled square (corner radius 3) in the Program brush. The AufProgramm binding shows it
        // only while that value is true.
        var vProgramm = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(vProgramm, 4);
        if (this.FindResource("Program") is IBrush vProgrammFarbe)
            vProgramm.Background = vProgrammFarbe;
        vProgramm.Bind(Visual.IsVisibleProperty, new Binding("AufProgramm"));
        vRaster.Children.Add(vProgramm);

        // Corner radius 9 is half of 18, so this is a circle. The fill has alpha 0, so only the
        // 2.5 ring in the Preview brush shows, and AufVorschau controls whether it is visible.
        var vVorschau = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(2.5)
        };
        Grid.SetColumn(vVorschau, 5);
        if (this.FindResource("Preview") is IBrush vVorschauFarbe)
            vVorschau.BorderBrush = vVorschauFarbe;
        vVorschau.Bind(Visual.IsVisibleProperty, new Binding("AufVorschau"));
        vRaster.Children.Add(vVorschau);

        // The "zeile" class on the outer Border lets window styles target a whole row.
        var vZeile = new Border { Child = vRaster };
        vZeile.Classes.Add("zeile");
        return vZeile;
    }

    // Zeile mit Nummer, Name und Kurzname
    private Control ZeileOhneStatusBauen()
    {
        // The same widths as the status row, minus the type and indicator columns, so the name
        // moves to column 1 and the short name to column 2.
        var vRaster = new Grid();
        vRaster.ColumnDefinitions.Add(new ColumnDefinition(44, GridUnitType.Pixel));
        vRaster.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 170, MaxWidth = 300 });
        vRaster.ColumnDefinitions.Add(new ColumnDefinition(84, GridUnitType.Pixel));
        vRaster.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

        vRaster.Children.Add(NummerSpalteBauen());
        vRaster.Children.Add(NameFeldBauen(1));
        vRaster.Children.Add(KurzNameFeldBauen(2, new Thickness(0)));

        var vZeile = new Border { Child = vRaster };
        vZeile.Classes.Add("zeile");
        return vZeile;
    }

    /// <summary>
    /// Shared by both layouts and always in column 0. It is right-aligned in a monospace font, so
    /// numbers of different lengths line up.
    /// </summary>
    private TextBlock NummerSpalteBauen()
    {
        var vNummer = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 0, 12, 0),
            FontFamily = new FontFamily("Consolas,monospace"),
            FontSize = 11
        };
        Grid.SetColumn(vNummer, 0);
        vNummer.Bind(TextBlock.TextProperty, new Binding("Anzeige"));
        if (this.FindResource("TextLeise") is IBrush vLeise)
            vNummer.Foreground = vLeise;
        return vNummer;
    }

    /// <summary>
    /// aSpalte sets the column because the two layouts put the name in different places. MaxLength
    /// 20 limits typed input. Each built row attaches its own LostFocus and KeyDown handlers.
    /// </summary>
    private TextBox NameFeldBauen(int aSpalte)
    {
        var vName = new TextBox
        {
            MaxLength = 20,
            Margin = new Thickness(0, 0, 8, 0)
        };
        vName.Classes.Add("zeile");
        Grid.SetColumn(vName, aSpalte);
        vName.Bind(TextBox.TextProperty, new Binding("Name"));
        vName.LostFocus += NameUebernehmen;
        vName.KeyDown += NameBeiEingabe;
        return vName;
    }

    /// <summary>
    /// MaxLength 4 limits typed input. The caller sets the margin, since the spacing depends on
    /// whether indicators follow.
    /// </summary>
    private TextBox KurzNameFeldBauen(int aSpalte, Thickness aRand)
    {
        var vKurzName = new TextBox
        {
            MaxLength = 4,
            Margin = aRand
        };
        vKurzName.Classes.Add("zeile");
        Grid.SetColumn(vKurzName, aSpalte);
        vKurzName.Bind(TextBox.TextProperty, new Binding("KurzName"));
        vKurzName.LostFocus += KurzNameUebernehmen;
        vKurzName.KeyDown += KurzNameBeiEingabe;
        return vKurzName;
    }
}
