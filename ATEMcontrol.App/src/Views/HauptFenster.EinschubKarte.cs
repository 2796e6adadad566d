using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ATEMcontrol.App.ViewModels;

namespace ATEMcontrol.App.Views;

public partial class HauptFenster : Window
{
#if false // Gehört zu einem anderen Programm (MischerViewModel gibt es hier nicht).
        private void VorschauMausBewegt(object? sender, PointerEventArgs e)
        {
            // Without a control there are no bounds to scale against, so the move is ignored.
            var ziel = sender as Control;
            if (ziel is null) return;
            if (DataContext is not MischerViewModel vm) return;
            var punkt = e.GetPosition(ziel);
            // The column splits nearly the full width into 2 halves, so it is 0 on the left and 1
            // on the right; the row splits the height into 16
            // bands, e.g. height 162 gives bands of 10, so Y 45 yields row 4. Math.Max(1, …) keeps
            // the divisor at least 1 when the control is 2 pixels or smaller, avoiding division by
            // zero.
            vm.VorschauHoverMuSetzen((int)(punkt.X / (Math.Max(1, ziel.Bounds.Width - 2) / 2.0)),
                (int)(punkt.Y / (Math.Max(1, ziel.Bounds.Height - 2) / 16.0)));
        }


        private void VorschauMausAus(object? sender, PointerEventArgs e)
        {
            // Clears the hover position when the pointer leaves, so no stale cell stays marked.
            if (DataContext is MischerViewModel vm) vm.VorschauHoverLoeschen();
        }

#endif

        /// <summary>
        /// Builds the card for one recording slot entirely in code; every binding uses a relative
        /// path, so the card shows whatever slot object is its DataContext and needs no reference
        /// to a particular slot.
        /// </summary>
        private Control BaueEinschubKarte(IServiceProvider dienste)
        {
            var karte = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 8),
            };
            SetzeRessource(karte, Border.BackgroundProperty, "TafelHoch");

            var stapel = new StackPanel { Spacing = 8 };
            karte.Child = stapel;

            var kopf = new Grid { ColumnDefinitions = new ColumnDefinitions("90,*,Auto") };
            stapel.Children.Add(kopf);

            var titel = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(titel, 0);
            titel.Bind(TextBlock.TextProperty, new Binding("Titel"));
            SetzeRessource(titel, TextBlock.ForegroundProperty, "TextHell");
            kopf.Children.Add(titel);

            var zustand = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(zustand, 1);
            zustand.Bind(TextBlock.TextProperty, new Binding("Zustand"));
            SetzeRessource(zustand, TextBlock.ForegroundProperty, "TextLeise");
            kopf.Children.Add(zustand);

            var waehlen = new Button
            {
                FontSize = 11,
                Padding = new Thickness(9, 3, 9, 3),
            };
            Grid.SetColumn(waehlen, 2);
            SetzeSatz(waehlen, ContentControl.ContentProperty, "Auswählen", dienste);
            // The button is hidden, not disabled, when the slot cannot be selected.
            waehlen.Bind(Visual.IsVisibleProperty, new Binding("KannAuswaehlen"));
            SetzeSatz(waehlen, ToolTip.TipProperty, "Aufnahme und Wiedergabe gehen danach auf diesen Einschub.", dienste);
            waehlen.Bind(Button.CommandProperty, new Binding("WaehleCommand"));
            kopf.Children.Add(waehlen);

            var balken = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
            };
            balken.Classes.Add("platte");
            // The "voll" class follows the FastVoll binding, so styles can recolour the bar when
            // it is close to full; the bar itself always carries "platte".
            balken.BindClass("voll", new Binding("FastVoll"), null!);
            balken.Bind(RangeBase.ValueProperty, new Binding("Fuellstand"));
            balken.Bind(Visual.IsVisibleProperty, new Binding("ZeigtFuellstand"));
            stapel.Children.Add(balken);

            var angaben = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 16,
            };
            // The whole row of entries is hidden unless the slot is ready, regardless of the
            // individual flags below.
            angaben.Bind(Visual.IsVisibleProperty, new Binding("Bereit"));
            stapel.Children.Add(angaben);

            // Each entry stays hidden on its own flag, so on a ready slot missing items drop out
            // of the row rather than showing empty values.
            StackPanel Angabe(string sichtbar, string bezeichnung, string wert)
            {
                var block = new StackPanel { Spacing = 1 };
                block.Bind(Visual.IsVisibleProperty, new Binding(sichtbar));

                var kopfzeile = new TextBlock { FontSize = 10 };
                SetzeSatz(kopfzeile, TextBlock.TextProperty, bezeichnung, dienste);
                SetzeRessource(kopfzeile, TextBlock.ForegroundProperty, "TextLeise");
                block.Children.Add(kopfzeile);

                var inhalt = new TextBlock { FontSize = 11 };
                inhalt.Bind(TextBlock.TextProperty, new Binding(wert));
                SetzeRessource(inhalt, TextBlock.ForegroundProperty, "TextHell");
                block.Children.Add(inhalt);

                return block;
            }

            angaben.Children.Add(Angabe("HatDatentraeger", "Datenträger", "Datentraeger"));
            angaben.Children.Add(Angabe("HatRestzeit", "Noch aufnehmbar", "Restzeit"));
            angaben.Children.Add(Angabe("HatVideoformat", "Format", "Videoformat"));

            var schreibschutz = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            SetzeSatz(schreibschutz, TextBlock.TextProperty, "Schreibgeschützt", dienste);
            SetzeRessource(schreibschutz, TextBlock.ForegroundProperty, "Program");
            schreibschutz.Bind(Visual.IsVisibleProperty, new Binding("Schreibgeschuetzt"));
            angaben.Children.Add(schreibschutz);

            var simulator = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
            };
            simulator.Bind(Visual.IsVisibleProperty, new Binding("ImSimulator"));
            stapel.Children.Add(simulator);

            var nachstellen = new TextBlock
            {
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
            };
            SetzeSatz(nachstellen, TextBlock.TextProperty, "Nachstellen", dienste);
            SetzeRessource(nachstellen, TextBlock.ForegroundProperty, "TextLeise");
            simulator.Children.Add(nachstellen);

            // All simulator buttons share one command; only the string parameter tells the view
            // model which state to simulate.
            Button Nachstellknopf(string satz, string parameter)
            {
                var knopf = new Button
                {
                    FontSize = 10,
                    Padding = new Thickness(8, 2, 8, 2),
                    CommandParameter = parameter,
                };
                SetzeSatz(knopf, ContentControl.ContentProperty, satz, dienste);
                knopf.Bind(Button.CommandProperty, new Binding("StelleNachCommand"));
                return knopf;
            }

            simulator.Children.Add(Nachstellknopf("Bereit", "bereit"));
            simulator.Children.Add(Nachstellknopf("Voll", "voll"));
            simulator.Children.Add(Nachstellknopf("Leer", "leer"));
            simulator.Children.Add(Nachstellknopf("Fehler", "fehler"));

            var formatieren = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
            };
            // Formatting controls appear only for a ready slot, the same condition as the entries
            // row.
            formatieren.Bind(Visual.IsVisibleProperty, new Binding("Bereit"));
            stapel.Children.Add(formatieren);

            var dateisystem = new ComboBox
            {
                Width = 200,
                FontSize = 12,
            };
            dateisystem.Bind(ItemsControl.ItemsSourceProperty, new Binding("Dateisysteme"));
            dateisystem.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Dateisystem"));
            formatieren.Children.Add(dateisystem);

            var neuerName = new TextBox
            {
                Width = 200,
                FontSize = 12,
            };
            neuerName.Bind(TextBox.TextProperty, new Binding("NeuerName"));
            SetzeSatz(neuerName, TextBox.WatermarkProperty, "Name des Datenträgers", dienste);
            formatieren.Children.Add(neuerName);

            var formatiereKnopf = new Button
            {
                FontSize = 11,
                Padding = new Thickness(10, 4, 10, 4),
            };
            SetzeSatz(formatiereKnopf, ContentControl.ContentProperty, "Formatieren …", dienste);
            formatiereKnopf.Bind(Button.CommandProperty, new Binding("FormatiereCommand"));
            formatieren.Children.Add(formatiereKnopf);

            return karte;
        }

        private void SetzeRessource(AvaloniaObject ziel, AvaloniaProperty eigenschaft, string schluessel)
        {
            // When the resource key is not found the property keeps its default, so a missing
            // theme entry leaves the control unstyled instead of throwing.
            if (this.TryFindResource(schluessel, out var wert))
                ziel.SetValue(eigenschaft, wert);
        }

        private static void SetzeSatz(AvaloniaObject ziel, AvaloniaProperty eigenschaft, string satz, IServiceProvider dienste)
        {
            // SatzExtension may return either a binding or a plain value; a binding is attached so
            // the text can follow later changes, anything else is set once.
            var wert = new SatzExtension(satz).ProvideValue(dienste);
            if (wert is IBinding bindung)
                ziel.Bind(eigenschaft, bindung);
            else
                ziel.SetValue(eigenschaft, wert);
        }
}
