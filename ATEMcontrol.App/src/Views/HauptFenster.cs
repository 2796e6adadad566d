/*
 * Builds in code the visual tree for one mixer entry in a device list: a wrapping row of controls,
 * then a device line, a button for taking over equipment, and an error box. Every control gets its
 * data through bindings to property names on the inherited DataContext, so the tree holds no
 * reference to the item it shows. Texts go through SatzExtension with the given service provider,
 * and colors come from resources looked up by key. Visibility bindings split the row by state: the
 * address box or the model list depending on IstSimulator, and the connect or disconnect button
 * depending on Verbunden.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace ATEMcontrol.App.Views
{
    /// <summary>
    /// Haupt-UI (Avalonia, XAML + Code-Behind).
    /// </summary>
    public partial class HauptFenster : Window
    {
        private partial class VorlagenBauer
        {
            /// <summary>
            /// Returns the root StackPanel typed as object. The service provider is used only to
            /// evaluate SatzExtension for the texts.
            /// </summary>
            public static object BaueAtemEintrag(System.IServiceProvider dienste)
            {
                // SatzExtension.ProvideValue may yield either a binding or a plain value. A
                // binding is attached with Bind so that its result is tracked, while any other
                // value is set once with SetValue.
                void Setze(AvaloniaObject ziel, AvaloniaProperty eigenschaft, object wert)
                {
                    if (wert is IBinding bindung)
                        ziel.Bind(eigenschaft, bindung);
                    else
                        ziel.SetValue(eigenschaft, wert);
                }

                // GetResourceObservable delivers the resource under this key and later changes to
                // it, so Fill and Foreground follow the resource instead of being fixed when the
                // tree is built.
                void Ressource(StyledElement ziel, AvaloniaProperty eigenschaft, string schluessel)
                {
                    ziel.Bind(eigenschaft, ziel.GetResourceObservable(schluessel));
                }

                // Evaluates the markup extension right away with the given services; its result is
                // meant for Setze.
                object Satz(string text) => new SatzExtension(text).ProvideValue(dienste);

                var eintrag = new StackPanel
                {
                    Spacing = 6,
                    Margin = new Thickness(0, 0, 0, 10)
                };

                // Lets the row's controls flow onto further lines when space is short; the bottom
                // margin of 4 on each child keeps those lines apart.
                var zeile = new WrapPanel();
                eintrag.Children.Add(zeile);

                var punkt = new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                zeile.Children.Add(punkt);
                Ressource(punkt, Shape.FillProperty, "Akzent");
                // The dot shows only while Verbunden is true, like the disconnect button and the
                // device line.
                punkt.Bind(Visual.IsVisibleProperty, new Binding("Verbunden"));

                var waehlen = new Button();
                zeile.Children.Add(waehlen);
                waehlen.Classes.Add("geraet");
                // Adds the class "aktiv" while IstSimulator… no: while IstAusgewaehlt is true and
                // removes it otherwise, so styles can mark the selected device next to the fixed
                // class "geraet".
                waehlen.BindClass("aktiv", new Binding("IstAusgewaehlt"), null);
                waehlen.Bind(ContentControl.ContentProperty, new Binding("Anzeigename"));
                waehlen.Margin = new Thickness(0, 0, 8, 4);
                Setze(waehlen, ToolTip.TipProperty, Satz("Dieses Gerät auswählen"));
                waehlen.Bind(Button.CommandProperty, new Binding("WaehlenCommand"));

                var adresse = new TextBox();
                zeile.Children.Add(adresse);
                adresse.Bind(TextBox.TextProperty, new Binding("Adresse"));
                adresse.Width = 140;
                adresse.FontSize = 12;
                adresse.Margin = new Thickness(0, 0, 8, 4);
                // The "!" path negates the value; together with the model list's binding, exactly
                // one of the two controls is visible for a boolean IstSimulator.
                adresse.Bind(Visual.IsVisibleProperty, new Binding("!IstSimulator"));
                Setze(adresse, TextBox.WatermarkProperty, Satz("Adresse des Mischers"));

                var modell = new ComboBox();
                zeile.Children.Add(modell);
                modell.Bind(ItemsControl.ItemsSourceProperty, new Binding("SimModelle"));
                // Written with the full namespace because Avalonia.Controls.Primitives is not
                // imported.
                modell.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding("SimModell"));
                modell.Width = 210;
                modell.FontSize = 11;
                modell.Margin = new Thickness(0, 0, 8, 4);
                modell.Bind(Visual.IsVisibleProperty, new Binding("IstSimulator"));

                var name = new TextBox();
                zeile.Children.Add(name);
                name.Bind(TextBox.TextProperty, new Binding("EigenerName"));
                name.Width = 150;
                name.FontSize = 12;
                name.Margin = new Thickness(0, 0, 8, 4);
                Setze(name, TextBox.WatermarkProperty, Satz("Name"));

                var verbinden = new Button();
                zeile.Children.Add(verbinden);
                verbinden.Classes.Add("haupt");
                Setze(verbinden, ContentControl.ContentProperty, Satz("Verbinden"));
                verbinden.FontSize = 11;
                verbinden.Padding = new Thickness(9, 3, 9, 3);
                verbinden.Margin = new Thickness(0, 0, 8, 4);
                // Shown only while not connected; the disconnect button below uses the plain
                // Verbunden, so the two swap places.
                verbinden.Bind(Visual.IsVisibleProperty, new Binding("!Verbunden"));
                verbinden.Bind(Button.CommandProperty, new Binding("VerbindenCommand"));

                var trennen = new Button();
                zeile.Children.Add(trennen);
                Setze(trennen, ContentControl.ContentProperty, Satz("Trennen"));
                trennen.FontSize = 11;
                trennen.Padding = new Thickness(9, 3, 9, 3);
                trennen.Margin = new Thickness(0, 0, 8, 4);
                trennen.Bind(Visual.IsVisibleProperty, new Binding("Verbunden"));
                trennen.Bind(Button.CommandProperty, new Binding("TrennenCommand"));

                var zustand = new TextBlock();
                zeile.Children.Add(zustand);
                zustand.Bind(TextBlock.TextProperty, new Binding("Zustand"));
                zustand.VerticalAlignment = VerticalAlignment.Center;
                zustand.Margin = new Thickness(0, 0, 8, 4);
                zustand.FontSize = 11;
                Ressource(zustand, TextBlock.ForegroundProperty, "TextLeise");

                var entfernen = new Button();
                zeile.Children.Add(entfernen);
                // The remove button shows a fixed glyph set directly; only its tooltip goes
                // through Satz.
                entfernen.Content = "✕";
                entfernen.FontSize = 11;
                entfernen.Padding = new Thickness(7, 3, 7, 3);
                entfernen.Margin = new Thickness(0, 0, 0, 4);
                Setze(entfernen, ToolTip.TipProperty, Satz("Dieses Gerät entfernen"));
                entfernen.Bind(Button.CommandProperty, new Binding("EntfernenCommand"));

                var geraet = new TextBlock();
                eintrag.Children.Add(geraet);
                geraet.Bind(TextBlock.TextProperty, new Binding("Geraet"));
                geraet.FontSize = 11;
                // The left indent of 16 matches the dot's width of 8 plus its right margin of 8,
                // so this line starts under the device button.
                geraet.Margin = new Thickness(16, 0, 0, 0);
                Ressource(geraet, TextBlock.ForegroundProperty, "TextLeise");
                geraet.Bind(Visual.IsVisibleProperty, new Binding("Verbunden"));

                var ausstattung = new Button();
                eintrag.Children.Add(ausstattung);
                Setze(ausstattung, ContentControl.ContentProperty, Satz("Ausstattung von einem Gerät übernehmen"));
                ausstattung.FontSize = 11;
                ausstattung.Padding = new Thickness(10, 4, 10, 4);
                ausstattung.Margin = new Thickness(16, 0, 0, 0);
                ausstattung.HorizontalAlignment = HorizontalAlignment.Left;
                // Shown only when KannAusstattungAbnehmen is true; HorizontalAlignment.Left keeps
                // the button at its own width instead of stretching across the panel.
                ausstattung.Bind(Visual.IsVisibleProperty, new Binding("KannAusstattungAbnehmen"));
                ausstattung.Bind(Button.CommandProperty, new Binding("AusstattungUebernehmenCommand"));

                var meldung = new Border();
                eintrag.Children.Add(meldung);
                meldung.Classes.Add("meldung");
                // IsNotNull shows the box for any non-null Fehler, including empty text, and hides
                // it when Fehler is null.
                meldung.Bind(Visual.IsVisibleProperty, new Binding("Fehler") { Converter = ObjectConverters.IsNotNull });

                var fehler = new TextBlock();
                meldung.Child = fehler;
                fehler.Bind(TextBlock.TextProperty, new Binding("Fehler"));
                fehler.FontSize = 12;
                Ressource(fehler, TextBlock.ForegroundProperty, "TextHell");
                // Wrapping lets long messages break across lines inside the border instead of
                // widening the entry.
                fehler.TextWrapping = TextWrapping.Wrap;

                // The panel still needs a DataContext supplying the bound properties; without one
                // the bindings resolve to nothing.
                return eintrag;
            }
        }
    }
}
