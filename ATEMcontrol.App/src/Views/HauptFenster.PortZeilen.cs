/*
 * Builds, in code, the controls for the window's port rows and the panel that holds the device
 * list. Each row builder finds the hosting HauptFenster through IRootObjectProvider. It then makes
 * a Border holding a two-column Grid, with a right-aligned monospace label bound to Anzeige and a
 * TextBox in the wide column. The Verkabelung row binds its TextBox to Ziel. The two name rows
 * bind to Name and Abgelehnt and send focus loss and key presses to the window's NameUebernehmen
 * and NameBeiEingabe.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace ATEMcontrol.App.Views
{
    public partial class HauptFenster : Window
    {
        private partial class VorlagenBauer
        {
            /// <summary>
            /// Builds one row with a fixed label column and a name column. BaueEingangsName and BaueAusgangsName
            /// repeat this layout, so a change to it must be made in all three.
            /// </summary>
            public static object BaueVerkabelungsZeile(IServiceProvider serviceProvider)
            {
                // The root comes from the service provider. It is null when the row is not being
                // built for a HauptFenster, and the ?. keeps the brush lookup further down from
                // throwing in that case.
                HauptFenster root = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as HauptFenster;

                Border border = new Border();
                // The "zeile" class goes on both the Border and the TextBox, so style selectors on
                // that class reach the row frame and its input field.
                border.Classes.Add("zeile");

                Grid grid = new Grid();
                border.Child = grid;
                // The label column is fixed at 44 pixels and the star column takes the rest, so a
                // row 300 pixels wide leaves 256 for the text box.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(44.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
                };

                TextBlock textBlock = new TextBlock();
                grid.Children.Add(textBlock);
                Grid.SetColumn(textBlock, 0);
                // Anzeige and Ziel are resolved against the row's data context, which is the item
                // this row was built for.
                textBlock.Bind(TextBlock.TextProperty, new Binding("Anzeige"));
                textBlock.VerticalAlignment = VerticalAlignment.Center;
                textBlock.TextAlignment = TextAlignment.Right;
                textBlock.Margin = new Thickness(0.0, 0.0, 12.0, 0.0);
                textBlock.FontFamily = new FontFamily("Consolas,monospace");
                textBlock.FontSize = 11.0;
                // The brush is looked up through the window's resources. If root is null or the
                // resource is not an IBrush, Foreground is set to null.
                textBlock.Foreground = root?.FindResource("TextLeise") as IBrush;

                TextBox textBox = new TextBox();
                grid.Children.Add(textBox);
                Grid.SetColumn(textBox, 1);
                textBox.Classes.Add("zeile");
                // PropertyChanged is set explicitly, so Ziel is written back on each edit of the
                // text.
                textBox.Bind(TextBox.TextProperty, new Binding("Ziel") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

                return border;
            }

            /// <summary>
            /// Editable name row. Unlike BaueVerkabelungsZeile, the value is committed by the window's handlers
            /// and rejection is shown.
            /// </summary>
            public static object BaueEingangsName(IServiceProvider serviceProvider)
            {
                HauptFenster root = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as HauptFenster;

                Border border = new Border();
                border.Classes.Add("zeile");

                Grid grid = new Grid();
                border.Child = grid;
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(44.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
                };

                TextBlock textBlock = new TextBlock();
                grid.Children.Add(textBlock);
                Grid.SetColumn(textBlock, 0);
                textBlock.Bind(TextBlock.TextProperty, new Binding("Anzeige"));
                textBlock.VerticalAlignment = VerticalAlignment.Center;
                textBlock.TextAlignment = TextAlignment.Right;
                textBlock.Margin = new Thickness(0.0, 0.0, 12.0, 0.0);
                textBlock.FontFamily = new FontFamily("Consolas,monospace");
                textBlock.FontSize = 11.0;
                textBlock.Foreground = root?.FindResource("TextLeise") as IBrush;

                TextBox textBox = new TextBox();
                grid.Children.Add(textBox);
                Grid.SetColumn(textBox, 1);
                textBox.Bind(TextBox.TextProperty, new Binding("Name"));
                textBox.Classes.Add("zeile");
                // The "abgelehnt" class is present only while Abgelehnt is true, which lets a
                // style mark a rejected name.
                textBox.BindClass("abgelehnt", new Binding("Abgelehnt"), null);
                // Here root is dereferenced without a null check, so creating the delegate throws
                // unless the builder runs with a HauptFenster root. With handledEventsToo set to
                // false, the handler is not called for events already marked handled.
                textBox.AddHandler(InputElement.LostFocusEvent, new EventHandler<RoutedEventArgs>(root.NameUebernehmen), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
                // Key presses go to NameBeiEingabe on the window, not to the row's data object, so
                // the key-handling rules live in that window method.
                textBox.AddHandler(InputElement.KeyDownEvent, new EventHandler<KeyEventArgs>(root.NameBeiEingabe), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

                return border;
            }

            /// <summary>
            /// Builds the same layout, bindings and handlers as BaueEingangsName, so
            /// NameUebernehmen and NameBeiEingabe serve both input and output name rows.
            /// </summary>
            public static object BaueAusgangsName(IServiceProvider serviceProvider)
            {
                HauptFenster root = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as HauptFenster;

                Border border = new Border();
                border.Classes.Add("zeile");

                Grid grid = new Grid();
                border.Child = grid;
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(44.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
                };

                TextBlock textBlock = new TextBlock();
                grid.Children.Add(textBlock);
                Grid.SetColumn(textBlock, 0);
                textBlock.Bind(TextBlock.TextProperty, new Binding("Anzeige"));
                textBlock.VerticalAlignment = VerticalAlignment.Center;
                textBlock.TextAlignment = TextAlignment.Right;
                textBlock.Margin = new Thickness(0.0, 0.0, 12.0, 0.0);
                textBlock.FontFamily = new FontFamily("Consolas,monospace");
                textBlock.FontSize = 11.0;
                textBlock.Foreground = root?.FindResource("TextLeise") as IBrush;

                TextBox textBox = new TextBox();
                grid.Children.Add(textBox);
                Grid.SetColumn(textBox, 1);
                textBox.Bind(TextBox.TextProperty, new Binding("Name"));
                textBox.Classes.Add("zeile");
                textBox.BindClass("abgelehnt", new Binding("Abgelehnt"), null);
                // The same rule as in the input row applies here: root must be a HauptFenster, or
                // the delegate creation throws.
                textBox.AddHandler(InputElement.LostFocusEvent, new EventHandler<RoutedEventArgs>(root.NameUebernehmen), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
                textBox.AddHandler(InputElement.KeyDownEvent, new EventHandler<KeyEventArgs>(root.NameBeiEingabe), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

                return border;
            }

            /// <summary>
            /// Returns an empty WrapPanel that places its children in lines and starts a new line
            /// when the width runs out. It needs no root lookup, because nothing here uses window
            /// resources or handlers.
            /// </summary>
            public static object BaueGeraeteUmbruch(IServiceProvider serviceProvider)
            {
                return new WrapPanel();
            }
        }
    }
}
