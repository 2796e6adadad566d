using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

using ATEMcontrol.Kern.Geraeteuebersicht;
using static ATEMcontrol.Kern.Sprache.Localization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Eine gesicherte Übersicht: der Name der Datei und ihr Pfad.
/// </summary>
public sealed record GesicherteUebersicht(string Name, string Pfad)
{
}

/// <summary>
/// Eine Zeile der Übersicht mit ihrem Wortlaut und ob sie eine Verbindung betrifft.
/// </summary>
public sealed record UebersichtZeile(string Text, bool Verbunden)
{
    /// <summary>
    /// Baut eine Zeile aus dem, was der Baustein liefert.
    /// </summary>
    /// <param name="zeile">Eine Inhaltszeile aus dem Baustein.</param>
    /// <returns>Die Zeile, die der Bildschirm zeigt.</returns>
    public static UebersichtZeile Aus(UebersichtInhaltszeile zeile) =>
        new(zeile.Text, zeile.Verbunden);
}

/// <summary>
/// Der Zustand der Seite «Übersicht».
/// </summary>
public partial class UebersichtSeiteModell : ObservableObject
{
    /// <summary>
    /// Liefert bei jedem Aufruf die aktuelle Eingabe der Übersicht.
    /// </summary>
    private readonly System.Func<UebersichtEingabe> _eingabe;

    /// <summary>
    /// Der Inhalt der Übersicht, eine Zeile je Inhaltszeile.
    /// </summary>
    public ObservableCollection<UebersichtZeile> Inhalt { get; } = new();

    /// <summary>
    /// Zeichnet die Übersicht als PDF; ohne ihn wird nichts gesichert.
    /// </summary>
    public IUebersichtZeichner? Zeichner { get; set; }

    /// <summary>
    /// Der Dialog zum Sichern; siehe <see cref="Zeichner"/>.
    /// </summary>
    public IUebersichtDateidialog? Dateidialog { get; set; }

    /// <summary>
    /// Baut den Zustand aus der ersten Lesung; der Aufrufer liest bei jedem Öffnen
    /// der Seite neu (<see cref="Aktualisiere"/>).
    /// </summary>
    /// <param name="eingabe">Liefert die aktuelle Eingabe der Übersicht.</param>
    public UebersichtSeiteModell(System.Func<UebersichtEingabe> eingabe)
    {
        _eingabe = eingabe;
        Lies();
    }

    /// <summary>
    /// Setting this also raises the change for KeinGeraet.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KeinGeraet))]
    private bool _hatGeraete;

    /// <summary>
    /// Kein Gerät angelegt.
    /// </summary>
    public bool KeinGeraet => !HatGeraete;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HatMeldung))]
    private string? _meldung;

    /// <summary>
    /// Es liegt eine Meldung vor.
    /// </summary>
    public bool HatMeldung => !string.IsNullOrEmpty(Meldung);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HatFehler))]
    private string? _fehler;

    /// <summary>
    /// Es liegt ein Fehler vor.
    /// </summary>
    public bool HatFehler => !string.IsNullOrEmpty(Fehler);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZeigtOrdnerKnopf))]
    private string? _gesicherterPfad;

    /// <summary>
    /// Gesetzt, sobald die PDF gesichert ist und der Dateidialog die Datei im Ordner
    /// zeigen kann.
    /// </summary>
    public bool ZeigtOrdnerKnopf =>
        !string.IsNullOrEmpty(GesicherterPfad) && (Dateidialog?.KannImOrdnerZeigen ?? false);

    /// <summary>
    /// Liest den Zustand neu.
    /// </summary>
    public void Aktualisiere()
    {
        Lies();
    }

    /// <summary>
    /// Liest die Eingabe, übernimmt sie in den Zustand und liefert sie zurück.
    /// </summary>
    private UebersichtEingabe Lies()
    {
        UebersichtEingabe eingabe = _eingabe();
        HatGeraete = eingabe.HatGeraete;
        // Clears the lines before adding, so each read replaces the content and never appends to
        // it.
        Inhalt.Clear();
        foreach (UebersichtInhaltszeile zeile in UebersichtBauer.Inhalt(eingabe))
        {
            Inhalt.Add(UebersichtZeile.Aus(zeile));
        }
        return eingabe;
    }

    /// <summary>
    /// Zeichnet die Übersicht als PDF und sichert sie über den Dateidialog.
    /// </summary>
    [RelayCommand]
    private async Task SichernAsync()
    {
        // Clears the message, error and saved path first, so a cancelled or failed save never
        // leaves the result of an earlier run on screen.
        Meldung = null;
        Fehler = null;
        GesicherterPfad = null;
        // Takes both properties into locals once, so a later change to them cannot mix two
        // different drawers or dialogs within one save.
        var zeichner = Zeichner;
        var dialog = Dateidialog;
        // Without a drawer or a dialog nothing is saved and no error is shown.
        if (zeichner == null || dialog == null)
        {
            return;
        }

        // Reads the input afresh so the PDF matches what the page now shows; the same read also
        // refreshes the lines and the device flag.
        UebersichtEingabe aktuelleEingabe = Lies();
        // With no devices there is nothing to draw; the page then shows the empty state instead of
        // an error.
        if (!aktuelleEingabe.HatGeraete)
        {
            return;
        }

        UebersichtBlatt blatt = UebersichtBauer.Bauen(aktuelleEingabe);

        byte[] pdfDaten;
        try
        {
            pdfDaten = zeichner.Zeichne(blatt);
        }
        catch (Exception)
        {
            Fehler = L("Das PDF konnte nicht erzeugt werden.");
            return;
        }

        // An empty byte array counts as a failed drawing, just like an exception, and is never
        // handed to the dialog.
        if (pdfDaten.Length == 0)
        {
            Fehler = L("Das PDF konnte nicht erzeugt werden.");
            return;
        }
        try
        {
            GesicherteUebersicht? gesichert = await dialog.SpeichernUnterAsync(L("Übersicht sichern"),
                UebersichtBauer.Dateiname(blatt.Erstellt), pdfDaten);
            // Null means the user cancelled the dialog; that is neither a message nor an error.
            if (gesichert == null)
            {
                return;
            }
            Meldung = L("Gesichert: %@", gesichert.Name);
            // Setting the path also refreshes the visibility of the folder button.
            GesicherterPfad = gesichert.Pfad;
        }
        catch (Exception ausnahme)
        {
            Fehler = L("Sichern fehlgeschlagen: %@", ausnahme.Message);
        }
    }

    /// <summary>
    /// Zeigt die gesicherte Übersicht im Ordner.
    /// </summary>
    [RelayCommand]
    private void ImOrdnerZeigen()
    {
        var pfad = GesicherterPfad;
        var dialog = Dateidialog;
        // Checks the same conditions as the folder button, because the command can still run
        // without the button showing.
        if (string.IsNullOrEmpty(pfad) || dialog == null || !dialog.KannImOrdnerZeigen)
        {
            return;
        }
        try
        {
            dialog.ZeigeImOrdner(pfad);
        }
        catch (Exception ausnahme)
        {
            // Reuses the save error text, since the page has only one error field.
            Fehler = L("Sichern fehlgeschlagen: %@", ausnahme.Message);
        }
    }
}
