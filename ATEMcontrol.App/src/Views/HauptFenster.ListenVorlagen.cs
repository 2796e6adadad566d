/*
 * Builds in code the Avalonia item templates and items-panel templates that the window's lists
 * use. Each data template is a FuncDataTemplate<object>, so it accepts any item and binds
 * properties only by name against that item's data context. The instance methods look up brushes
 * with FindResource on the window each time a control is built, so the keys TextLeise, TextHell,
 * Program and Preview must be reachable from the window; a missing key gives null after the cast.
 * The static panel templates supply either a horizontal row or a wrapping layout for a list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ATEMcontrol.App.Views;

public partial class HauptFenster : Window
{
    // ---------------- Mischer-Zeilen (Browser) ------------------------

    /// <summary>Zeile je Mischer: Anzeige, Name, Programm- und Vorschau-Punkt.</summary>
    private IDataTemplate MischerZeileVorlage() => new FuncDataTemplate<object>((_, _) => new Border
    {
        Classes = { "zeile" },
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("44,*,40,40,*"),
            Children =
            {
                new TextBlock
                {
                    // The grid columns "44,*,40,40,*" give a fixed 44 px to this right-aligned
                    // monospace Anzeige text and 40 px each to the program square and the preview
                    // ring. The two star columns split what remains equally: a 400 px row leaves
                    // 400 - 124 = 276 px, so 138 px each. The square shows only while AufProgramm
                    // is true and the ring only while AufVorschau is true. The ring's fill has
                    // zero alpha, so only its 2.5 px Preview-coloured border is visible.
                    [Grid.ColumnProperty] = 0,
                    [!TextBlock.TextProperty] = new Binding("Anzeige"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Right,
                    Margin = new Thickness(0, 0, 12, 0),
                    FontFamily = new FontFamily("Consolas,monospace"),
                    FontSize = 11,
                    Foreground = (IBrush?)this.FindResource("TextLeise"),
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("Name"),
                    FontSize = 12.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0),
                    Foreground = (IBrush?)this.FindResource("TextHell"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
                new Border
                {
                    [Grid.ColumnProperty] = 2,
                    Width = 18,
                    Height = 18,
                    CornerRadius = new CornerRadius(3),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = (IBrush?)this.FindResource("Program"),
                    [!Visual.IsVisibleProperty] = new Binding("AufProgramm"),
                },
                new Border
                {
                    [Grid.ColumnProperty] = 3,
                    Width = 18,
                    Height = 18,
                    CornerRadius = new CornerRadius(9),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    BorderBrush = (IBrush?)this.FindResource("Preview"),
                    BorderThickness = new Thickness(2.5),
                    [!Visual.IsVisibleProperty] = new Binding("AufVorschau"),
                },
            },
        },
    });

    /// <summary>Waagrechtes Panel fuer Listen.</summary>
    private static ITemplate<Panel?> WaagrechtesPanel() =>
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>Eintrag, der nur den Namen zeigt.</summary>
    private static IDataTemplate NamenVorlage() => new FuncDataTemplate<object>((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Name"),
        FontSize = 12.5,
        VerticalAlignment = VerticalAlignment.Center,
    });

    /// <summary>Eintrag mit Titel und Anzahl.</summary>
    private IDataTemplate TitelAnzahlVorlage() => new FuncDataTemplate<object>((_, _) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children =
        {
            new TextBlock
            {
                // Titel and Anzahl sit side by side, 6 px apart, with Anzahl smaller and in the
                // muted TextLeise brush so the count reads as secondary.
                [!TextBlock.TextProperty] = new Binding("Titel"),
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Anzahl"),
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (IBrush?)this.FindResource("TextLeise"),
            },
        },
    });

    /// <summary>Umbrechendes Panel fuer Listen.</summary>
    private static ITemplate<Panel?> UmbruchPanel() =>
        new FuncTemplate<Panel?>(() => new WrapPanel());
}
