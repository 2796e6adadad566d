/*
 * Base view model for the project panels. It saves the selected areas of a connected device to a
 * file through a dialog, and it loads a file without sending anything. It plays the chosen areas
 * of the loaded file back to the device, and it resets the device only after an explicit
 * confirmation. Subclasses supply the device state and the four operations: building the text,
 * parsing, playing back and resetting. This class runs them in order and guards every command with
 * the Arbeitet flag, which is set before each await and cleared in finally. Because almost every
 * computed property depends on shared state, changes to Arbeitet, the confirmation, the language
 * or the device announce all properties at once.
 */
namespace ATEMcontrol.App.ViewModels;

using System.Collections.ObjectModel;
using System.IO;

using ATEMcontrol.Kern.Projekt;
using ATEMcontrol.Kern.Sprache;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// Gemeinsamer Rahmen aller Projekt-Tafeln: Sichern, Laden ohne Senden,
/// „Gespeichert, nicht gesendet" mit Verwerfen, Zurückspielen der gewählten
/// Bereiche und Zurücksetzen nur auf ausdrückliche Bestätigung.
public abstract partial class ProjektTafelModell : ObservableObject
{
    /// <summary>
    /// The factory is called anew for each save or load, and a null result ends the command without
    /// a message.
    /// </summary>
    private readonly Func<IProjektDateidialog?> _dialog;
    /// <summary>
    /// Set only by a successful load of a file that is not newer than known, and cleared by
    /// Verwerfen; playback refuses to run without it.
    /// </summary>
    private GeladeneProjektdatei? _geladen;
    private bool _arbeitet;
    private string? _meldung;
    private ProjektBerichtAnsicht? _bericht;
    private bool _zeigtRueckfrage;
    private bool _routingAuchZuruecksetzen;

    protected ProjektTafelModell(Func<IProjektDateidialog?> dialog)
    {
        _dialog = dialog;
        // Subscribes to language changes so that selection names and all localized texts are
        // re-read.
        SpracheAbo.Melde<ProjektTafelModell>(this, tafel => tafel.SpracheHatGewechselt());
    }

    /// Nur der Schreibtisch trägt ein Matrix-Routing neben sich — und darf es
    /// deshalb anhaken lassen.
    public virtual bool HatRoutingWahl => false;

    public abstract string Titel { get; }
    public abstract string UrsprungErklaerung { get; }
    public abstract string UrsprungKnopf { get; }
    public abstract string RueckfrageTitel { get; }
    public abstract string RueckfrageText { get; }

    /// Die wählbaren Bereiche für Sichern. Die Bereiche-Modelle tragen die
    /// eigentliche Auswahl.
    public ObservableCollection<ProjektBereichWahl> SichernBereiche { get; } = [];

    /// Die Bereiche der geladenen Datei.
    public ObservableCollection<ProjektBereichWahl> ZurueckspielenBereiche { get; } = [];

    /// <summary>
    /// Each selection is handed WahlHatSichGeaendert, so ticking it can re-evaluate KannSichern and
    /// KannZurueckspielen.
    /// </summary>
    protected ProjektBereichWahl NeueWahl(
        object wert, string kennung, Func<string> name, Func<string> erklaerung,
        bool waehlbar, bool gewaehlt) =>
        new(wert, kennung, name, erklaerung, waehlbar, gewaehlt, WahlHatSichGeaendert);

    // MARK: Was das Gerät ist — jede Tafel nennt ihr eigenes

    protected abstract bool GeraetVorhanden { get; }
    protected abstract bool GeraetVerbunden { get; }
    protected abstract string GeraetAnzeigename { get; }
    protected abstract string DateinameSuffix { get; }

    protected abstract Task<string> ErstelleTextAsync(IReadOnlyList<object> bereiche);
    protected abstract GeladeneProjektdatei LiesDatei(string text);
    protected abstract Task<ProjektBericht> SpieleZurueckAsync(GeladeneProjektdatei datei, IReadOnlyList<object> bereiche);
    protected abstract Task<ProjektBericht> SetzeZurueckAsync();

    public bool HatGeraet => GeraetVorhanden;
    public bool Verbunden => GeraetVerbunden;
    public bool NichtVerbunden => !Verbunden;
    public string Geraetename => GeraetVorhanden ? GeraetAnzeigename : "";

    public bool Arbeitet
    {
        get => _arbeitet;
        // All Kann… properties depend on Arbeitet, so a change announces every property.
        private set { if (SetProperty(ref _arbeitet, value)) { AlleNeu(); } }
    }

    public string? Meldung
    {
        get => _meldung;
        private set { if (SetProperty(ref _meldung, value)) { OnPropertyChanged(nameof(HatMeldung)); } }
    }

    public bool HatMeldung => !string.IsNullOrEmpty(_meldung);

    public ProjektBerichtAnsicht? Bericht
    {
        get => _bericht;
        private set { if (SetProperty(ref _bericht, value)) { OnPropertyChanged(nameof(ZeigtBericht)); } }
    }

    public bool ZeigtBericht => _bericht is not null;

    public bool ZeigtGeladen => _geladen is not null;

    public string GeladenKopf => _geladen is { } geladen
        ? Localization.L("Geladen: %1$@, gesichert am %2$@", geladen.GeraetName, Datum(geladen.GesichertAm))
        : "";

    /// Die Datei trägt den Namen eines anderen Geräts als die Tafel, an der sie
    /// liegt. Zurückspielen sendet aber an das Gerät unter dieser Tafel — also
    /// darauf hinweisen.
    public bool ZeigtAbweichung => _geladen is { } g && g.GeraetName != GeraetAnzeigename;

    public string AbweichungText => _geladen is { } datei
        ? Localization.L("Achtung: gesichert von „%1$@“, aktuell gewählt ist „%2$@“.", datei.GeraetName, GeraetAnzeigename)
        : "";

    public bool ZeigtMakroHinweis => _geladen?.HatMakros == true;

    /// <summary>
    /// Converts to local time and uses the "g" pattern (short date plus short time) in the culture
    /// of the current app language.
    /// </summary>
    private static string Datum(DateTime wann) =>
        wann.ToLocalTime().ToString("g", new System.Globalization.CultureInfo(Localization.Shared.Language.CultureName()));

    // MARK: Sichern

    public bool KannSichern => HatGeraet && Verbunden && !Arbeitet
        && SichernBereiche.Any(b => b.Gewaehlt);

    /// <summary>
    /// Loading needs neither device nor connection, only an idle panel.
    /// </summary>
    public bool KannLaden => !Arbeitet;

    /// <summary>
    /// Only areas that are both selectable and selected enable playback; non-selectable areas alone
    /// do not.
    /// </summary>
    public bool KannZurueckspielen => HatGeraet && Verbunden && !Arbeitet
        && ZurueckspielenBereiche.Any(b => b.Waehlbar && b.Gewaehlt);

    public bool KannVerwerfen => !Arbeitet;

    [RelayCommand]
    private async Task SichernAsync()
    {
        if (Arbeitet || !HatGeraet) { return; }
        Meldung = null;
        // The message was cleared first, so a missing connection is reported instead of being
        // silently ignored.
        if (!Verbunden)
        {
            Meldung = Localization.L("Nicht verbunden — Sichern und Zurückspielen brauchen eine Verbindung zum Gerät.");
            return;
        }
        var dialog = _dialog();
        if (dialog is null) { return; }

        // The values of the ticked areas, in collection order, are what the subclass serializes.
        var bereiche = SichernBereiche.Where(b => b.Gewaehlt).Select(b => b.Wert).ToList();
        if (bereiche.Count == 0) { return; }

        // Because Arbeitet is reset in finally, a failing or cancelled save still re-enables the
        // commands; exceptions only become the message.
        Arbeitet = true;
        try
        {
            var text = await ErstelleTextAsync(bereiche);
            var gesichert = await dialog.SpeichernUnterAsync(Localization.L("Projekt sichern"), VorgeschlagenerName(), text);
            if (gesichert is not null) { Meldung = Localization.L("Gesichert: %@", gesichert); }
        }
        catch (Exception fehler) { Meldung = Localization.L("Sichern fehlgeschlagen: %@", fehler.Message); }
        finally { Arbeitet = false; }
    }

    /// Der Gerätename gehört in die Datei; im Namen macht er sie zwischen
    /// mehreren Dateien wiederzuerkennen. Hinter den Suffix der Tafel kommt
    /// die Erweiterung `.json`.
    private string VorgeschlagenerName()
    {
        // On Windows, for example, " Studio: A " is trimmed, ':' becomes '_', and the result is
        // "Studio_ A — suffix.json". A name that is empty after trimming gives just "suffix.json".
        var ungueltig = Path.GetInvalidFileNameChars();
        var gesaeubert = new string(GeraetAnzeigename.Trim().Select(z => Array.IndexOf(ungueltig, z) >= 0 ? '_' : z).ToArray());
        return gesaeubert.Length == 0 ? $"{DateinameSuffix}.json" : $"{gesaeubert} — {DateinameSuffix}.json";
    }

    // MARK: Laden

    [RelayCommand]
    private async Task LadenAsync()
    {
        if (Arbeitet) { return; }
        Meldung = null;
        // Clears the report of an earlier playback so that it does not stand next to a different
        // file.
        Bericht = null;
        var dialog = _dialog();
        if (dialog is null) { return; }

        Arbeitet = true;
        try
        {
            var geoeffnet = await dialog.OeffnenAsync(Localization.L("Projekt laden"));
            if (geoeffnet is null) { return; }
            var datei = LiesDatei(geoeffnet.Text);
            // A newer file is rejected before anything is replaced, so a previously loaded file
            // and its areas stay in place.
            if (datei.NeuerAlsBekannt)
            {
                Meldung = Localization.L("Diese Datei stammt aus einer neueren Version von ATEMcontrol.");
                return;
            }
            // These fields change without their own notifications; the Arbeitet = false in finally
            // announces all properties, including ZeigtGeladen and the header.
            _geladen = datei;
            ZurueckspielenBereiche.Clear();
            foreach (var bereich in datei.Bereiche) { ZurueckspielenBereiche.Add(bereich); }
        }
        catch (Exception fehler) { Meldung = Localization.L("Die Datei konnte nicht gelesen werden: %@", fehler.Message); }
        finally { Arbeitet = false; }
    }

    [RelayCommand]
    private void Verwerfen()
    {
        if (Arbeitet) { return; }
        // _geladen is cleared directly, so AlleNeu is needed to refresh the loaded-file
        // properties.
        _geladen = null;
        ZurueckspielenBereiche.Clear();
        Bericht = null;
        AlleNeu();
    }

    // MARK: Zurückspielen

    [RelayCommand]
    private async Task ZurueckspielenAsync()
    {
        if (Arbeitet || !HatGeraet || _geladen is not { } datei) { return; }
        var waehlbare = ZurueckspielenBereiche.Where(b => b.Waehlbar && b.Gewaehlt).Select(b => b.Wert).ToList();
        if (waehlbare.Count == 0) { return; }
        // Non-selectable areas are always sent, after the chosen ones. For example, A (selectable,
        // ticked), B (selectable, unticked) and C (not selectable) give [A, C].
        var bereiche = waehlbare.Concat(ZurueckspielenBereiche.Where(b => !b.Waehlbar).Select(b => b.Wert)).ToList();

        Arbeitet = true;
        try
        {
            var bericht = await SpieleZurueckAsync(datei, bereiche);
            // Success and failure both end as a report; exceptions become a problem report rather
            // than a message.
            Bericht = new ProjektBerichtAnsicht(bericht);
        }
        catch (Exception fehler) { Bericht = ProjektBerichtAnsicht.AusProblem(fehler.Message); }
        finally { Arbeitet = false; }
    }

    // MARK: Zurücksetzen — die eine nicht rückgängig zu machende Stelle

    public bool ZeigtRueckfrage
    {
        get => _zeigtRueckfrage;
        // KannZuruecksetzen depends on this flag, hence the full refresh.
        private set { if (SetProperty(ref _zeigtRueckfrage, value)) { AlleNeu(); } }
    }

    public bool KannZuruecksetzen => HatGeraet && Verbunden && !Arbeitet && !ZeigtRueckfrage;

    /// Nur der Schreibtisch (mit Häkchen) versteht das — jede andere Tafel
    /// lässt das Routing in Ruhe.
    public bool RoutingAuchZuruecksetzen
    {
        get => _routingAuchZuruecksetzen;
        // Announces RueckfrageText so that the confirmation text is re-read after the checkbox
        // changes.
        set { if (SetProperty(ref _routingAuchZuruecksetzen, value)) { OnPropertyChanged(nameof(RueckfrageText)); } }
    }

    [RelayCommand]
    private void ZuruecksetzenAnfragen()
    {
        // Only shows the confirmation; nothing is sent to the device yet.
        if (!KannZuruecksetzen) { return; }
        ZeigtRueckfrage = true;
    }

    [RelayCommand]
    private void ZuruecksetzenAbbrechen() => ZeigtRueckfrage = false;

    [RelayCommand]
    private async Task ZuruecksetzenBestaetigenAsync()
    {
        if (!ZeigtRueckfrage || Arbeitet || !HatGeraet) { return; }
        // Closing the question before the work starts makes the guard above reject a repeated
        // confirmation.
        ZeigtRueckfrage = false;

        Arbeitet = true;
        try
        {
            var bericht = await SetzeZurueckAsync();
            Bericht = new ProjektBerichtAnsicht(bericht);
        }
        catch (Exception fehler) { Bericht = ProjektBerichtAnsicht.AusProblem(fehler.Message); }
        finally { Arbeitet = false; }
    }

    // MARK: Organisation

    private void WahlHatSichGeaendert()
    {
        OnPropertyChanged(nameof(KannSichern));
        OnPropertyChanged(nameof(KannZurueckspielen));
    }

    /// Das Gerät hat gewechselt (oder ist weg): Rückfrage, Meldung und Bericht
    /// des alten Geräts gelten nicht mehr.
    protected void GeraetHatSichGeaendert(bool anderesGeraet)
    {
        // The fields are written without individual notifications, and AlleNeu then announces
        // everything. For the same device, message, report and confirmation stay, and only the
        // device properties are refreshed.
        if (anderesGeraet)
        {
            _zeigtRueckfrage = false;
            _meldung = null;
            _bericht = null;
        }
        AlleNeu();
    }

    private void SpracheHatGewechselt()
    {
        // Each selection refreshes its own texts before the panel re-announces its properties.
        foreach (var wahl in SichernBereiche) { wahl.SpracheHatGewechselt(); }
        foreach (var wahl in ZurueckspielenBereiche) { wahl.SpracheHatGewechselt(); }
        AlleNeu();
    }

    /// <summary>
    /// An empty property name tells bindings that all properties have changed.
    /// </summary>
    private void AlleNeu() => OnPropertyChanged(string.Empty);
}
