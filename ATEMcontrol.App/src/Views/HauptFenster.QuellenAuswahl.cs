/*
 * Builds, in code, a caption-and-dropdown control for choosing a source. Its bindings name no
 * source, so Titel, Auswahl and Gewaehlt resolve against whatever DataContext the returned panel
 * inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ATEMcontrol.App.ViewModels;

namespace ATEMcontrol.App.Views
{
    public partial class HauptFenster : Window
    {
        private static StackPanel ErzeugeWaagerechtesPanel()
        {
            return new StackPanel { Orientation = Orientation.Horizontal };
        }

        private StackPanel ErzeugeQuellenAuswahl()
        {
            var panel = new StackPanel
            {
                Spacing = 3d,
                Margin = new Thickness(0, 0, 10, 0)
            };

            var titel = new TextBlock();
            panel.Children.Add(titel);
            titel.Bind(TextBlock.TextProperty, new Binding("Titel"));
            titel.FontSize = 10d;
            // The as cast gives null when the resource is missing or is not a brush.
            titel.Foreground = this.FindResource("TextLeise") as IBrush;

            var auswahl = new ComboBox();
            panel.Children.Add(auswahl);
            auswahl.Width = 190d;
            auswahl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Auswahl"));
            auswahl.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Gewaehlt"));
            // The template matches only items of type QuellenWahl and ignores both factory
            // arguments, building a fresh entry for each item shown.
            auswahl.ItemTemplate = new FuncDataTemplate<QuellenWahl>((_, _) => ErzeugeNamensEintrag());

            return panel;
        }

        private static TextBlock ErzeugeNamensEintrag()
        {
            var eintrag = new TextBlock();
            // Name resolves against the item that the ComboBox sets as this entry's DataContext.
            eintrag.Bind(TextBlock.TextProperty, new Binding("Name"));
            eintrag.FontSize = 12d;
            return eintrag;
        }
    }
}
