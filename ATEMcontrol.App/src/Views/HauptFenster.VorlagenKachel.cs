/*
 * Builds a tile whose content comes entirely from bindings to the inherited DataContext and from
 * named resources. A padded Border holds a clipped Canvas with four child boxes. Each box reads
 * its position, size, visibility and number from one entry of the bound Kaesten list, and its
 * color from a resource.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ATEMcontrol.App.Views
{
    public partial class HauptFenster : Window
    {
        private partial class VorlagenBauer
        {
            /// <summary>
            /// Returns the outer Border as object. None of the bindings has an explicit Source, so
            /// the tile shows data only once a DataContext is set on it or on an ancestor.
            /// </summary>
            public static object BaueVorlagenKachel(IServiceProvider serviceProvider)
            {
                var tafel = new Border
                {
                    Padding = new Thickness(8.0, 8.0, 8.0, 8.0),
                    Margin = new Thickness(0.0, 0.0, 10.0, 10.0)
                };
                tafel.Classes.Add("tafel");

                // Clipping cuts off any box whose bound Links, Oben, Breite or Hoehe place it
                // partly outside the FlaecheBreite by FlaecheHoehe area.
                var flaeche = new Canvas
                {
                    ClipToBounds = true
                };
                flaeche.Bind(Layoutable.WidthProperty, new Binding("FlaecheBreite"));
                flaeche.Bind(Layoutable.HeightProperty, new Binding("FlaecheHoehe"));
                // The background comes from the resource observable rather than a fixed brush, so
                // it follows the Grund resource wherever the Canvas finds it.
                flaeche.Bind(Panel.BackgroundProperty, flaeche.GetResourceObservable("Grund"));
                tafel.Child = flaeche;

                // Children are added in index order and share the default z-index, so where boxes
                // overlap, a higher index is drawn on top.
                flaeche.Children.Add(ErzeugeKasten(0, "Tuerkis"));
                flaeche.Children.Add(ErzeugeKasten(1, "Bernstein"));
                flaeche.Children.Add(ErzeugeKasten(2, "Schiefer"));
                flaeche.Children.Add(ErzeugeKasten(3, "Kupfer"));

                return tafel;
            }

            private static Border ErzeugeKasten(int index, string farbe)
            {
                // For index 2 the path is "Kaesten[2]", so Canvas.Left binds to
                // "Kaesten[2].Links".
                string pfad = "Kaesten[" + index + "]";

                var kasten = new Border();
                kasten.Bind(Canvas.LeftProperty, new Binding(pfad + ".Links"));
                kasten.Bind(Canvas.TopProperty, new Binding(pfad + ".Oben"));
                kasten.Bind(Layoutable.WidthProperty, new Binding(pfad + ".Breite"));
                kasten.Bind(Layoutable.HeightProperty, new Binding(pfad + ".Hoehe"));
                kasten.Bind(Visual.IsVisibleProperty, new Binding(pfad + ".An"));
                kasten.Bind(Border.BackgroundProperty, kasten.GetResourceObservable(farbe));

                var nummer = new TextBlock
                {
                    FontSize = 10.0,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Brushes.White
                };
                nummer.Bind(TextBlock.TextProperty, new Binding(pfad + ".Nummer"));
                // The label has its own visibility, so a visible box can be shown without its
                // number.
                nummer.Bind(Visual.IsVisibleProperty, new Binding(pfad + ".ZeigtNummer"));
                kasten.Child = nummer;

                return kasten;
            }
        }
    }
}
