/*
 * Builds in code the control tree for one row of the main window's window list: a header with
 * display text, an on/off box, a source picker and sliders for size, X and Y, plus a details panel
 * for cropping. All controls bind by property name to the row's inherited data context, so the
 * tree works for any item offering the bound properties. BaueFensterZeile lays out the header and
 * calls FuegeSchnittZeileHinzu once per crop edge, while SetzeLeiseFarbe and SetzeWert are shared
 * helpers. The service provider is passed down so SatzExtension texts can be resolved.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ATEMcontrol.App.ViewModels;

namespace ATEMcontrol.App.Views
{
    public partial class HauptFenster : Window
    {
        private partial class VorlagenBauer
        {
            /// <summary>
            /// Returns the finished Border as object. No binding names a source, so every path
            /// resolves against whatever data context the row receives when it is placed.
            /// </summary>
            public static object BaueFensterZeile(IServiceProvider serviceProvider)
            {
                var zeile = new Border();
                zeile.Classes.Add("zeile");

                var inhalt = new StackPanel { Spacing = 4.0 };
                zeile.Child = inhalt;

                // Six columns match the indices used below: 0 display text (40 wide), 1 checkbox
                // (56), 2 source picker (takes the remaining width), 3 to 5 the size, X and Y
                // sliders (104 each).
                var kopf = new Grid { ColumnDefinitions = new ColumnDefinitions("40,56,*,104,104,104") };
                inhalt.Children.Add(kopf);

                var anzeige = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Right,
                    Margin = new Thickness(0.0, 0.0, 12.0, 0.0),
                    FontFamily = new FontFamily("Consolas,monospace"),
                    FontSize = 11.0
                };
                // The text is right-aligned with a 12 margin so it ends just before the checkbox
                // column.
                Grid.SetColumn(anzeige, 0);
                anzeige.Bind(TextBlock.TextProperty, new Binding("Anzeige"));
                SetzeLeiseFarbe(anzeige);
                kopf.Children.Add(anzeige);

                var an = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(an, 1);
                an.Bind(CheckBox.IsCheckedProperty, new Binding("An"));
                kopf.Children.Add(an);

                var quelle = new ComboBox
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(0.0, 0.0, 10.0, 0.0),
                    MaxWidth = 240.0
                };
                Grid.SetColumn(quelle, 2);
                quelle.Bind(ComboBox.ItemsSourceProperty, new Binding("MoeglicheQuellen"));
                quelle.Bind(ComboBox.SelectedItemProperty, new Binding("Quelle"));
                // Each entry in the source list is drawn by BaueFensterQuellenName with the same service
                // provider, so entries look the same in the list and in the closed box.
                quelle.ItemTemplate = new FuncDataTemplate<QuellenZeile>((eintrag, namensraum) => (Control)BaueFensterQuellenName(serviceProvider));
                kopf.Children.Add(quelle);

                // Size runs from 0.07 to 1.0, so the slider can never set it to zero.
                var groesse = new Slider
                {
                    Minimum = 0.07,
                    Maximum = 1.0,
                    Margin = new Thickness(0.0, 0.0, 10.0, 0.0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(groesse, 3);
                groesse.Bind(Slider.ValueProperty, new Binding("Groesse"));
                kopf.Children.Add(groesse);

                // X and Y use ranges symmetric around zero; Y has no right margin because it sits
                // in the last column.
                var x = new Slider
                {
                    Minimum = -32.0,
                    Maximum = 32.0,
                    Margin = new Thickness(0.0, 0.0, 10.0, 0.0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(x, 4);
                x.Bind(Slider.ValueProperty, new Binding("X"));
                kopf.Children.Add(x);

                var y = new Slider
                {
                    Minimum = -18.0,
                    Maximum = 18.0,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(y, 5);
                y.Bind(Slider.ValueProperty, new Binding("Y"));
                kopf.Children.Add(y);

                var details = new StackPanel
                {
                    Margin = new Thickness(40.0, 0.0, 0.0, 0.0),
                    Spacing = 4.0
                };
                // The details panel is shown only while An is true, so crop settings are hidden
                // for rows that are off.
                details.Bind(Visual.IsVisibleProperty, new Binding("An"));
                inhalt.Children.Add(details);

                var beschnitt = new CheckBox { FontSize = 11.0 };
                // SatzExtension may yield a binding or a plain value; SetzeWert handles either.
                SetzeWert(beschnitt, ContentControl.ContentProperty, new SatzExtension("Beschnitt").ProvideValue(serviceProvider));
                beschnitt.Bind(CheckBox.IsCheckedProperty, new Binding("Beschnitten"));
                details.Children.Add(beschnitt);

                var schnitt = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("56,*,46"),
                    RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto")
                };
                // Being nested in the details panel, the crop grid appears only when both An and
                // Beschnitten are true.
                schnitt.Bind(Visual.IsVisibleProperty, new Binding("Beschnitten"));
                details.Children.Add(schnitt);

                // Rows 0 to 3 fill the four Auto rows. Left and right allow up to 16, top and
                // bottom up to 9.
                FuegeSchnittZeileHinzu(schnitt, 0, "Links", "SchnittLinks", 16.0, serviceProvider);
                FuegeSchnittZeileHinzu(schnitt, 1, "Rechts", "SchnittRechts", 16.0, serviceProvider);
                FuegeSchnittZeileHinzu(schnitt, 2, "Oben", "SchnittOben", 9.0, serviceProvider);
                FuegeSchnittZeileHinzu(schnitt, 3, "Unten", "SchnittUnten", 9.0, serviceProvider);

                return zeile;
            }

            /// <summary>
            /// Fills one row of the three-column crop grid with a label, a slider and a value
            /// readout. Both slider and readout bind to the same property, so the readout follows
            /// the slider as it moves.
            /// </summary>
            private static void FuegeSchnittZeileHinzu(Grid schnitt, int zeile, string satz, string eigenschaft, double maximum, IServiceProvider serviceProvider)
            {
                var etikett = new TextBlock();
                Grid.SetRow(etikett, zeile);
                Grid.SetColumn(etikett, 0);
                etikett.Classes.Add("etikett");
                SetzeWert(etikett, TextBlock.TextProperty, new SatzExtension(satz).ProvideValue(serviceProvider));
                etikett.VerticalAlignment = VerticalAlignment.Center;
                schnitt.Children.Add(etikett);

                var regler = new Slider
                {
                    Minimum = 0.0,
                    Maximum = maximum,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetRow(regler, zeile);
                Grid.SetColumn(regler, 1);
                regler.Bind(Slider.ValueProperty, new Binding(eigenschaft));
                schnitt.Children.Add(regler);

                var wert = new TextBlock
                {
                    FontSize = 10.0,
                    FontFamily = new FontFamily("Consolas,monospace"),
                    TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetRow(wert, zeile);
                Grid.SetColumn(wert, 2);
                SetzeLeiseFarbe(wert);
                // Shows two decimals, e.g. a value of 3.456 reads "3.46".
                wert.Bind(TextBlock.TextProperty, new Binding(eigenschaft) { StringFormat = "{0:0.00}" });
                schnitt.Children.Add(wert);
            }

            private static void SetzeLeiseFarbe(TextBlock textBlock)
            {
                // GetResourceObservable keeps following the "TextLeise" resource, so the colour
                // updates if that resource changes and takes effect once the text block is in a
                // tree that defines it.
                textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("TextLeise"));
            }

            private static void SetzeWert(AvaloniaObject ziel, AvaloniaProperty eigenschaft, object wert)
            {
                // A binding must be attached with Bind; SetValue would store the binding object
                // itself rather than its result.
                if (wert is IBinding bindung)
                    ziel.Bind(eigenschaft, bindung);
                else
                    ziel.SetValue(eigenschaft, wert);
            }
        }
    }
}
