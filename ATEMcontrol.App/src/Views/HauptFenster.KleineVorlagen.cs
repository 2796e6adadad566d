#pragma warning disable CS0105
using ATEMcontrol.Kern;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using System;
#nullable disable
namespace ATEMcontrol.App.Views
{
    public partial class HauptFenster : global::Avalonia.Controls.Window
    {
        private partial class VorlagenBauer
        {
            /// <summary>
            /// Looks the resource up by key through the given provider, once at build time. Later
            /// changes to that resource do not reach the text.
            /// </summary>
            private static void SetzeVordergrund(TextBlock text, string schluessel, IServiceProvider dienste)
            {
                text.SetValue(TextBlock.ForegroundProperty, new StaticResourceExtension(schluessel).ProvideValue(dienste));
            }

            public static object BaueFensterQuellenName(IServiceProvider dienste)
            {
                var text = new TextBlock { FontSize = 12.5 };
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }

            public static object BaueNamensText(IServiceProvider dienste)
            {
                var text = new TextBlock { FontSize = 12 };
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }

            public static object BaueNamensTextDoppel(IServiceProvider dienste)
            {
                var text = new TextBlock { FontSize = 12 };
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }

            public static object BaueBeschriftungsText(IServiceProvider dienste)
            {
                var text = new TextBlock { FontSize = 12 };
                text.Bind(TextBlock.TextProperty, new Binding("Beschriftung"));
                return text;
            }

            /// <summary>
            /// Leiste calls this for each items control, so every list gets its own new panel; a
            /// shared panel could not have two parents.
            /// </summary>
            public static object BauePlattenLeiste(IServiceProvider dienste)
            {
                return new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
            }

            public static object BauePlattenChip(IServiceProvider dienste)
            {
                var rahmen = new Border();
                rahmen.Classes.Add("chip");

                var text = new TextBlock { FontSize = 11 };
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                SetzeVordergrund(text, "TextLeise", dienste);
                rahmen.Child = text;

                return rahmen;
            }

            /// <summary>
            /// Builds one content row. Check mark and dash share the 16 px column, and the text
            /// wraps in the remaining width.
            /// </summary>
            public static object BaueInhaltsZeile(IServiceProvider dienste)
            {
                var raster = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("16,*"),
                    Margin = new Thickness(0, 0, 0, 4)
                };

                var haken = new TextBlock { Text = "✓", FontSize = 12 };
                Grid.SetColumn(haken, 0);
                SetzeVordergrund(haken, "Gruen", dienste);
                haken.Bind(Visual.IsVisibleProperty, new Binding("Verbunden"));
                raster.Children.Add(haken);

                var strich = new TextBlock { Text = "–", FontSize = 12 };
                Grid.SetColumn(strich, 0);
                SetzeVordergrund(strich, "TextLeise", dienste);
                // "!Verbunden" negates the bound value, so at any time only one of check mark and
                // dash is visible.
                strich.Bind(Visual.IsVisibleProperty, new Binding("!Verbunden"));
                raster.Children.Add(strich);

                var text = new TextBlock
                {
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(text, 1);
                text.Bind(TextBlock.TextProperty, new Binding("Text"));
                SetzeVordergrund(text, "TextLeise", dienste);
                raster.Children.Add(text);

                return raster;
            }

            /// <summary>
            /// Builds a desk row of target, arrow and source. Rows share the target width through
            /// the "VorschauZiel" group, so the arrows line up one below the other.
            /// </summary>
            public static object BaueSchreibtischZeile(IServiceProvider dienste)
            {
                var raster = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                // SharedSizeGroup takes effect only under an ancestor with Grid.IsSharedSizeScope
                // set. Without one, each row sizes its target column on its own.
                raster.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "VorschauZiel" });
                raster.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                raster.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

                var ziel = new TextBlock { FontWeight = FontWeight.Bold };
                Grid.SetColumn(ziel, 0);
                ziel.Bind(TextBlock.TextProperty, new Binding("Ziel"));
                SetzeVordergrund(ziel, "TextHell", dienste);
                raster.Children.Add(ziel);

                var pfeil = new TextBlock
                {
                    Text = "←",
                    FontWeight = FontWeight.Bold,
                    Margin = new Thickness(14, 0, 14, 0)
                };
                Grid.SetColumn(pfeil, 1);
                SetzeVordergrund(pfeil, "Akzent", dienste);
                raster.Children.Add(pfeil);

                var quelle = new TextBlock { FontWeight = FontWeight.SemiBold };
                Grid.SetColumn(quelle, 2);
                quelle.Bind(TextBlock.TextProperty, new Binding("Quelle"));
                SetzeVordergrund(quelle, "TextHell", dienste);
                raster.Children.Add(quelle);

                return raster;
            }
        }
    }
}
