/*
 * Builds in code the Avalonia templates for this window's lists: a program row, a horizontal tab
 * strip with one button per view, and a two-by-two tile panel. Every template property creates new
 * controls on each use. Those controls bind by name to properties of the item set as data context,
 * so the items must expose those names. Colors come from window resources through Ressource, and
 * fixed texts go through SetzeSatz, which either binds or sets what SatzExtension yields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace ATEMcontrol.App.Views;

public partial class HauptFenster : Window
{
    /// <summary>Listenzeile: Anzeige, Name, Beschreibung, Lauf-Punkt und Start-Knopf.</summary>
    private IDataTemplate ProgrammZeilenVorlage => new FuncDataTemplate<object>((_, _) => ProgrammZeile());

    /// <summary>Die Kopfzeile mit den Ansichts-Reitern nebeneinander.</summary>
    private static ITemplate<Panel?> ReiterLeistenVorlage =>
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>Ein Knopf je Ansicht.</summary>
    private static IDataTemplate ReiterVorlage => new FuncDataTemplate<object>((_, _) => Reiter());

    /// <summary>
    /// Each use yields a fresh panel with a fixed two-row, two-column grid whose cells are all the
    /// same size.
    /// </summary>
    private static ITemplate<Panel?> KachelVorlage =>
        new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 2, Columns = 2 });

    private Border ProgrammZeile()
    {
        // Docked right and shown only while Unvollstaendig is true. It is the DockPanel's first
        // child and takes its width first, and the description added after it fills whatever space
        // is left.
        var hinweis = new TextBlock
        {
            [DockPanel.DockProperty] = Dock.Right,
            Margin = new Thickness(10, 0, 0, 0),
            FontSize = 11,
            Foreground = Ressource("Akzent"),
            [!Visual.IsVisibleProperty] = new Binding("Unvollstaendig"),
        };
        SetzeSatz(hinweis, TextBlock.TextProperty, "Enthält nicht unterstützte Schritte – nicht abspielbar.");

        // Sits in the 90-pixel fourth column and runs the item's StartenCommand. When that command
        // reports it cannot run, Avalonia disables the button, and the local style fades it to 0.4
        // opacity.
        var starten = new Button
        {
            [Grid.ColumnProperty] = 3,
            FontSize = 11,
            Padding = new Thickness(11, 3),
            MinHeight = 24,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            BorderBrush = Ressource("Akzent"),
            Foreground = Ressource("Akzent"),
            [!Button.CommandProperty] = new Binding("StartenCommand"),
            Styles =
            {
                new Style(s => s.OfType<Button>().Class(":disabled"))
                {
                    Setters = { new Setter(Visual.OpacityProperty, 0.4) },
                },
            },
        };
        SetzeSatz(starten, ContentControl.ContentProperty, "Starten");

        // The column widths 44, 200, *, 90 hold the number, name, description and start button.
        // The six-pixel running dot shares the name column and uses a -10 left margin, so it sits
        // in the 12-pixel right margin left by the number column.
        return new Border
        {
            Classes = { "zeile" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("44,200,*,90"),
                Children =
                {
                    new TextBlock
                    {
                        // Right-aligned monospace keeps numbers of different lengths flush against
                        // the name column.
                        [Grid.ColumnProperty] = 0,
                        [!TextBlock.TextProperty] = new Binding("Anzeige"),
                        VerticalAlignment = VerticalAlignment.Center,
                        TextAlignment = TextAlignment.Right,
                        Margin = new Thickness(0, 0, 12, 0),
                        FontFamily = new FontFamily("Consolas,monospace"),
                        FontSize = 11,
                        Foreground = Ressource("TextLeise"),
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        [!TextBlock.TextProperty] = new Binding("AnzeigeName"),
                        FontSize = 12.5,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Ressource("TextHell"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                    new DockPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Margin = new Thickness(0, 0, 12, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            hinweis,
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Beschreibung"),
                                FontSize = 11,
                                Foreground = Ressource("TextLeise"),
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                        },
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 1,
                        Width = 6,
                        Height = 6,
                        CornerRadius = new CornerRadius(3),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(-10, 0, 0, 0),
                        Background = Ressource("Akzent"),
                        [!Visual.IsVisibleProperty] = new Binding("Laeuft"),
                    },
                    starten,
                },
            },
        };
    }

    /// <summary>
    /// Every tab runs the same Waehlen command and passes its own Nummer as the parameter, so the
    /// command can tell which tab was clicked.
    /// </summary>
    private static Button Reiter()
    {
        var reiter = new Button
        {
            [!ContentControl.ContentProperty] = new Binding("Name"),
            [!Button.CommandProperty] = new Binding("Waehlen"),
            [!Button.CommandParameterProperty] = new Binding("Nummer"),
        };
        reiter.Classes.Add("reiter");
        // The "aktiv" class is added or removed as IstGewaehlt changes, so styles can mark the
        // selected tab.
        reiter.BindClass("aktiv", new Binding("IstGewaehlt"), null!);
        return reiter;
    }

    /// <summary>
    /// Returns null when the key is missing or the resource is not a brush, so the target property
    /// is then set to null.
    /// </summary>
    private IBrush? Ressource(string schluessel) =>
        this.TryFindResource(schluessel, out var wert) ? wert as IBrush : null;

    private static void SetzeSatz(AvaloniaObject ziel, AvaloniaProperty eigenschaft, string text)
    {
        // The extension gets no service provider here. If it returns a binding, the text follows
        // that binding; any other value is set once.
        object? wert = new SatzExtension(text).ProvideValue(null!);
        if (wert is IBinding bindung)
            ziel.Bind(eigenschaft, bindung);
        else
            ziel.SetValue(eigenschaft, wert);
    }
}
