/*
 * Code-behind for the main window that wires platform services (file dialogs, a PDF drawer and, on
 * Windows, a setup starter) into the view model once a HauptFensterModell arrives as DataContext,
 * and calls Schreibtisch.Schliesse when the window closes. Name fields commit by running the
 * matching command of their row, and on Return also move focus onward. Pointer handlers pass
 * positions on the work surface to the SuperSource page model. A size handler keeps the multiview
 * screen at 16:9 inside its stage.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ATEMcontrol.App.Pdf;
using ATEMcontrol.App.ViewModels;

namespace ATEMcontrol.App.Views;

// Datei-Dialog im echten Avalonia-Fenster.
public partial class HauptFenster : Window
{
    public HauptFenster()
    {
        VorlagenEintragen();
        InitializeComponent();
        // Die Verdrahtung passiert erst, wenn der DataContext da ist.
        DataContextChanged += (_, _) =>
        {
            // Runs on every DataContext change, so a replaced model gets fresh dialog objects; a
            // DataContext of any other type leaves everything unwired.
            if (DataContext is HauptFensterModell modell)
            {
                modell.Sichern.Dateidialog = new FensterDateidialog(this);
                modell.Uebersicht.Zeichner = new UebersichtPdfZeichner();
                modell.Uebersicht.Dateidialog = new FensterUebersichtDialog(this);
                // Den Starter gibt es nur auf Windows.
                if (OperatingSystem.IsWindows())
                    modell.StreamingBridge.Starter = AtemSetupStarter.FuerWindows();
            }
        };
        // If no HauptFensterModell is set at close, nothing is called.
        Closed += (_, _) =>
        {
            (DataContext as HauptFensterModell)?.Schreibtisch.Schliesse();
        };
    }

    // Neuen Namen uebernehmen; bei Eingabe zusaetzlich ins naechste Feld.
    private void NameUebernehmen(object? absender, RoutedEventArgs e)
    {
        Uebernimm(absender, lang: true);
    }

    private void KurzNameUebernehmen(object? absender, RoutedEventArgs e)
    {
        Uebernimm(absender, lang: false);
    }

    private void NameBeiEingabe(object? absender, KeyEventArgs e)
    {
        // Only Return acts; every other key passes through unhandled.
        if (e.Key != Key.Return) return;
        Uebernimm(absender, lang: true);
        EinsWeiter(absender);
        // Marking the key handled stops Return from travelling further once focus has already
        // moved.
        e.Handled = true;
    }

    private void KurzNameBeiEingabe(object? absender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        Uebernimm(absender, lang: false);
        EinsWeiter(absender);
        e.Handled = true;
    }

    // Fokus auf das naechste Feld in Tab-Reihenfolge setzen.
    private static void EinsWeiter(object? absender)
    {
        if (absender is not Control feld) return;
        var naechstes = KeyboardNavigationHandler.GetNext(feld, NavigationDirection.Next);
        // GetNext may return null at the end of the tab order, in which case focus stays put.
        naechstes?.Focus(NavigationMethod.Tab);
    }

    // Fuehrt den passenden Befehl des Modells der Zeile aus, in der das Feld steht.
    private static void Uebernimm(object? absender, bool lang)
    {
        if (absender is not Control feld) return;
        // Video hub ports have no short-name command, so a short-name request there, like any
        // unknown row type, yields null and does nothing.
        var auftrag = feld.DataContext switch
        {
            QuellenZeile z => lang ? z.NameUebernehmenCommand : z.KurzNameUebernehmenCommand,
            AtemAusgangZeile a => lang ? a.NameUebernehmenCommand : a.KurzNameUebernehmenCommand,
            VideohubPortZeile h => lang ? h.NameUebernehmenCommand : null,
            _ => null,
        };
        // A disabled command is skipped rather than executed.
        if (auftrag is not null && auftrag.CanExecute(null))
            auftrag.Execute(null);
    }

    // Ziehen auf der Arbeitsflaeche: der Kasten folgt der Maus.
    private SuperSourceSeiteModell? Seite =>
        (DataContext as HauptFensterModell)?.SuperSource;

    private void ArbeitsflaecheGedrueckt(object? absender, PointerPressedEventArgs e)
    {
        if (absender is not Control flaeche || Seite is not { } seite) return;
        var punkt = e.GetPosition(flaeche);
        seite.BeginneZiehen(punkt.X, punkt.Y);
        // Capturing keeps move events arriving at the surface even when the pointer leaves it
        // mid-drag.
        e.Pointer.Capture(flaeche);
    }

    private void ArbeitsflaecheBewegt(object? absender, PointerEventArgs e)
    {
        if (absender is not Control flaeche || Seite is not { } seite) return;
        var punkt = e.GetPosition(flaeche);
        seite.Ziehe(punkt.X, punkt.Y);
    }

    private void ArbeitsflaecheLosgelassen(object? absender, RoutedEventArgs e)
    {
        Seite?.BeendeZiehen();
    }

    // Der Schirm behaelt 16:9 und passt vollstaendig in die Buehne.
    private void MultiviewBuehneGroesse(object? absender, SizeChangedEventArgs e)
    {
        if (MultiviewSchirm is null) return;
        var breit = e.NewSize.Width;
        var hoch = e.NewSize.Height;
        // Zero or negative sizes are skipped so the screen never gets zero dimensions.
        if (breit <= 0 || hoch <= 0) return;

        // Width is limited by whichever side binds: a 1000x400 stage gives min(1000, 711.1), so
        // 711.1x400; an 800x900 stage gives min(800, 1600), so 800x450.
        var breite = Math.Min(breit, hoch * 16.0 / 9.0);
        MultiviewSchirm.Width = breite;
        MultiviewSchirm.Height = breite * 9.0 / 16.0;
    }
}
