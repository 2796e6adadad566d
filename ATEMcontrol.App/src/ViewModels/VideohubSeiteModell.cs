/*
 * View model for one Videohub tab. It holds the address, the tab name and the simulator choice,
 * and it mirrors the device's input labels, output labels, routes and locks into row collections.
 * The current client raises Updates, which Aufgefangen passes through _aufOberflaeche to
 * Verarbeite. Verarbeite updates the connection state or merges a snapshot through UebernimmStand.
 * Edits made in the rows go back through the same client via the callbacks passed to each row, and
 * failures become Fehler text. Connect attempts are registered under a lock, so SchliesseAsync can
 * cancel and await them before it disconnects and disposes the client.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ATEMcontrol.Kern.Einstellungen;
using ATEMcontrol.Kern.Sprache;
using ATEMcontrol.Kern.Simulator;
using ATEMcontrol.Kern.Videohub;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Ein Tab: ein Videohub mit seinem Client und seiner Adresse.
/// </summary>
public partial class VideohubSeiteModell : ObservableObject
{
    /// <summary>
    /// Simulator storage: BaueSimulator reads the remembered snapshot from it and writes every
    /// later change of the simulated state back.
    /// </summary>
    private readonly SimulatorSpeicher _speicher;
    /// <summary>
    /// Injected client; while it is non-null, toggling the simulator never replaces it with a newly
    /// built client.
    /// </summary>
    private readonly IVideohubClient? _vorgegeben;
    /// <summary>
    /// Current client; every swap must remove Aufgefangen from the old client and call Horche on
    /// the new one, or the old client's events would still reach this page.
    /// </summary>
    private IVideohubClient _verbindung;

    /// <summary>
    /// Internal read access to whichever client is current at the moment.
    /// </summary>
    internal IVideohubClient Verbindung => _verbindung;

    /// <summary>
    /// Das Geräte-Fenster hat den Klapper der Adresse als Meldung
    /// heraufgegeben — wer hier dem Gerät folgt, lässt ihn hier laufen.
    /// </summary>
    public Action<string>? AdresseHatGeklappt { get; set; }
    /// <summary>
    /// Default address used when no saved entry supplies one; changes also refresh Anzeigename.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Anzeigename))] private string _adresse = "192.168.0.73";
    [ObservableProperty] private string _zustand = Localization.L("Nicht verbunden");
    [ObservableProperty] private string? _fehler;
    [ObservableProperty] private string _geraet = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(KannAusstattungAbnehmen))] private bool _verbunden;
    [ObservableProperty] private VideohubSnapshot? _stand;
    public ObservableCollection<EingangZeile> Eingaenge { get; } = new();
    public ObservableCollection<AusgangZeile> Ausgaenge { get; } = new();
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Anzeigename))] private string _eigenerName = "";
    [ObservableProperty] private bool _istAusgewaehlt;
    /// <summary>
    /// Flipping this re-raises all dependent display properties; the client swap itself happens in
    /// OnSimulatorChanged.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SimulatorHinweis))] [NotifyPropertyChangedFor(nameof(KannAusstattungAbnehmen))] [NotifyPropertyChangedFor(nameof(Anzeigename))] [NotifyPropertyChangedFor(nameof(IstSimulator))] [NotifyPropertyChangedFor(nameof(ZeigtModellwahl))] [NotifyPropertyChangedFor(nameof(ZeigtFreiePortzahl))] private bool _simulator;
    private readonly GeraetEintrag? _eintrag;
    /// <summary>
    /// Its token goes to every connect attempt and is cancelled only in SchliesseAsync.
    /// </summary>
    private readonly CancellationTokenSource _schliesst = new();
    /// <summary>
    /// Pending connect commands, guarded by _verbindenSchloss together with _geschlossen.
    /// </summary>
    private readonly List<Task> _laufendeVerbindungen = new();
    private readonly object _verbindenSchloss = new();
    /// <summary>
    /// Scheduler for event handling; it defaults to posting on the Avalonia UI thread, and tests
    /// can pass a direct runner.
    /// </summary>
    private readonly Action<Action> _aufOberflaeche;
    private bool _geschlossen;

    /// <summary>
    /// Die Ausstattung aller verfügbaren Modelle.
    /// </summary>
    public IReadOnlyList<VideohubModell> SimModelle { get; } = VideohubModelle.Alle;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Anzeigename))] private VideohubModell _simModell = VideohubModelle.Voreinstellung;
    /// <summary>
    /// Editable port-count texts, rewritten by OnSimModellChanged whenever the model changes.
    /// </summary>
    [ObservableProperty] private string _eingaengeText = VideohubModelle.Voreinstellung.InputCount.ToString();
    [ObservableProperty] private string _ausgaengeText = VideohubModelle.Voreinstellung.OutputCount.ToString();
    /// <summary>
    /// True shows the free port-count fields instead of the model picker.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ZeigtModellwahl))] [NotifyPropertyChangedFor(nameof(ZeigtFreiePortzahl))] private bool _eigenePortzahl;

    /// <param name="speicher">Die frische App schreibt in ihn, statt Zuhause.</param>
    public VideohubSeiteModell(IVideohubClient? verbindung = null, SimulatorSpeicher? speicher = null)
    {
        // Without a saved entry, Kennung is Guid.Empty and BaueSimulator uses the storage's
        // unkeyed slot.
        _aufOberflaeche = NachOberflaeche;
        _speicher = speicher ?? new SimulatorSpeicher();
        _vorgegeben = verbindung;
        _verbindung = verbindung ?? new VideohubConnection();
        Horche();
    }

    /// <param name="eintrag">Von einem gespeicherten Gerät.</param>
    /// <param name="aufOberflaeche">Wo Meldungen aufgefangen werden — hinausgeschoben, damit es ohne Fenster läuft.</param>
    public VideohubSeiteModell(GeraetEintrag eintrag, IVideohubClient? verbindung = null, SimulatorSpeicher? speicher = null, Action<Action>? aufOberflaeche = null)
    {
        _eintrag = eintrag;
        _aufOberflaeche = aufOberflaeche ?? NachOberflaeche;
        _speicher = speicher ?? new SimulatorSpeicher();
        _vorgegeben = verbindung;
        // Backing fields are written directly, so the generated change hooks such as
        // OnEigenerNameChanged do not run during construction.
        _adresse = eintrag.Adresse;
        _eigenerName = eintrag.Name;
        if (eintrag.IstSimulator)
        {
            _simulator = true;
            // The model must be set before BaueSimulator runs further down, because the simulator
            // is built with SimModell.
            _simModell = VideohubModelle.Nach(eintrag.SimModell);
            _eingaengeText = _simModell.InputCount.ToString();
            _ausgaengeText = _simModell.OutputCount.ToString();
            // A model that is not in the list, such as a free entry, opens the free port-count
            // fields.
            _eigenePortzahl = !SimModelle.Contains(_simModell);
        }
        // An injected client wins; otherwise the saved entry decides between simulator and real
        // connection.
        _verbindung = verbindung ?? (eintrag.IstSimulator ? BaueSimulator() : new VideohubConnection());
        Horche();
    }

    private static void NachOberflaeche(Action arbeit) => Dispatcher.UIThread.Post(arbeit);

    public Guid Kennung => _eintrag?.Kennung ?? Guid.Empty;

    /// <summary>
    /// For a saved entry the entry decides and the toggle is ignored; for a new tab the toggle
    /// decides.
    /// </summary>
    public bool IstSimulator => _eintrag?.IstSimulator ?? Simulator;

    /// <summary>Der Name, wie er auf dem Tab steht: das Eigene, sonst der Sim, sonst die Adresse.</summary>
    public string Anzeigename
    {
        get
        {
            var eigener = EigenerName.Trim();
            if (eigener.Length > 0) return eigener;
            if (IstSimulator) return SimModell.Name;
            return Adresse.Trim().Length > 0 ? Adresse.Trim() : Localization.L("Neuer Videohub");
        }
    }

    /// <summary>
    /// Callbacks set by the owner: a saved-entry change, selecting the tab and removing it.
    /// </summary>
    public Action? EintragGeaendert { get; set; }
    public Action<VideohubSeiteModell>? BeiAuswahl { get; set; }
    public Action<VideohubSeiteModell>? BeiEntfernen { get; set; }

    /// <summary>
    /// Renaming counts as a change to the saved entry.
    /// </summary>
    partial void OnEigenerNameChanged(string value) => EintragGeaendert?.Invoke();

    /// <summary>
    /// While connected nothing is swapped; OnVerbundenChanged repeats this call after
    /// disconnecting. The rows are cleared because they belong to the old client's state.
    /// </summary>
    partial void OnSimulatorChanged(bool value)
    {
        if (Verbunden) return;
        _verbindung.Updates -= Aufgefangen;
        _verbindung = _vorgegeben ?? (value ? BaueSimulator() : new VideohubConnection());
        Horche();
        Ausgaenge.Clear();
        Eingaenge.Clear();
        Geraet = "";
    }

    partial void OnVerbundenChanged(bool value)
    {
        // A switch flipped while connected takes effect once the page is disconnected.
        if (!value && _vorgegeben is null && (_verbindung is SimuliertesVideohub) != Simulator)
            OnSimulatorChanged(Simulator);
    }

    partial void OnSimModellChanged(VideohubModell value)
    {
        // Keeps the port-count texts in step with the chosen model, including free models set from
        // PortzahlUebernehmen.
        EingaengeText = value.InputCount.ToString();
        AusgaengeText = value.OutputCount.ToString();
        if (!SimModelle.Contains(value)) EigenePortzahl = true;
        // A running simulator changes its ports immediately; a real device is unaffected.
        if (_verbindung is SimuliertesVideohub simuliert) simuliert.ModellWechseln(value);
        // Only a simulator's entry stores the model, so only then is the owner told.
        if (IstSimulator) EintragGeaendert?.Invoke();
    }

    [RelayCommand]
    private void Waehlen() => BeiAuswahl?.Invoke(this);

    [RelayCommand]
    private void Entfernen() => BeiEntfernen?.Invoke(this);

    /// <summary>
    /// Builds the entry to save from trimmed text; a real device saves an empty model name.
    /// </summary>
    public GeraetEintrag ZuEintrag() => new()
    {
        Kennung = Kennung,
        Adresse = Adresse.Trim(),
        Name = EigenerName.Trim(),
        SimModell = IstSimulator ? SimModell.Name : ""
    };

    /// <summary>Vor dem Verwerfen zu geben — die Verbindung lebt aus dem Tab.</summary>
    public async ValueTask SchliesseAsync()
    {
        // Unhooking first means no further events are posted for this page; clearing BeiAenderung
        // stops writes to storage.
        _verbindung.Updates -= Aufgefangen;
        if (_verbindung is SimuliertesVideohub simuliert) simuliert.BeiAenderung = null;
        Task[] noch;
        // _geschlossen is set under the same lock that VerbindenAsync checks. Each connect attempt
        // therefore either registered before this snapshot and is awaited, or sees the flag and
        // returns.
        lock (_verbindenSchloss)
        {
            _geschlossen = true;
            noch = _laufendeVerbindungen.ToArray();
        }
        // Cancelling ends pending ConnectAsync calls. The awaited tasks are completed in
        // VerbindenAsync's finally block, so WhenAll does not fault.
        try { _schliesst.Cancel(); } catch { /* schon zusammengebrochen */ }
        await Task.WhenAll(noch);
        // Disconnect and dispose errors are ignored, so closing always runs to the end.
        try { await _verbindung.DisconnectAsync(); } catch { /* einerlei */ }
        try
        {
            await _verbindung.DisposeAsync();
        }
        catch
        {
            /* einerlei */
        }
    }

    private void Horche() => _verbindung.Updates += Aufgefangen;

    /// <summary>
    /// Each client event is handled on the scheduler, never on the thread that raised it.
    /// </summary>
    private void Aufgefangen(object? sender, VideohubClientEvent e) => _aufOberflaeche(() => Verarbeite(e));

    [RelayCommand]
    private async Task VerbindenAsync()
    {
        // Continuations run asynchronously, so completing this task in the finally block does not
        // run SchliesseAsync's continuation inline.
        var fertig = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_verbindenSchloss)
        {
            if (_geschlossen) return;
            _laufendeVerbindungen.Add(fertig.Task);
        }
        try
        {
            // Exceptions other than VideohubClientException, such as cancellation, leave the
            // command. The finally block still unregisters the task and completes it.
            await VerbindeUndUebernimmAsync(_schliesst.Token);
        }
        finally
        {
            lock (_verbindenSchloss) _laufendeVerbindungen.Remove(fertig.Task);
            fertig.TrySetResult();
        }
    }

    private async Task VerbindeUndUebernimmAsync(CancellationToken abbruch)
    {
        Fehler = null;
        try
        {
            // The port is fixed at 9990.
            var geraet = await _verbindung.ConnectAsync(Adresse.Trim(), 9990, abbruch);
            Geraet = Localization.L("%1$@ · %2$@ Eingänge · %3$@ Ausgänge", geraet.ModelName, geraet.InputCount, geraet.OutputCount);
            // This checks the toggle rather than IstSimulator, so a saved simulator entry with the
            // toggle off still reports its address.
            if (!Simulator) AdresseHatGeklappt?.Invoke(Adresse);
            if (!IstSimulator) EintragGeaendert?.Invoke();
            // Verbunden is read from the client's state instead of being assumed true.
            Verbunden = _verbindung.ConnectionState.IstVerbunden;
            // The first snapshot is taken directly, without waiting for a SnapshotChanged event.
            UebernimmStand(_verbindung.CurrentSnapshot);
        }
        catch (VideohubClientException ausnahme)
        {
            // Only client errors become visible text.
            Fehler = ausnahme.Message;
        }
    }

    [RelayCommand]
    private async Task TrennenAsync() => await _verbindung.DisconnectAsync();

    private void Verarbeite(VideohubClientEvent e)
    {
        switch (e)
        {
            case VideohubClientEvent.ConnectionStateChanged s:
                // The state description is localized before it is shown.
                Zustand = Localization.L(s.State.Beschreibung);
                Verbunden = s.State.IstVerbunden;
                break;
            case VideohubClientEvent.SnapshotChanged s:
                UebernimmStand(s.Snapshot);
                break;
        }
    }

    /// <summary>
    /// Übernimmt den Stand — die Zeilen bleiben stehen: Eintipparbeit und Leserille.
    /// </summary>
    private void UebernimmStand(VideohubSnapshot stand)
    {
        // Rows are matched by port index and reused, so their contents survive updates. New
        // indexes are appended, and indexes missing from the snapshot are removed at the end.
        Stand = stand;

        foreach (var eingang in stand.InputLabels)
        {
            var zeile = Eingaenge.FirstOrDefault(z => z.Nummer == eingang.Index);
            if (zeile is null)
            {
                zeile = new EingangZeile(eingang.Index, NameSetzenAsync);
                Eingaenge.Add(zeile);
            }
            zeile.NameVomGeraet(eingang.Label);
        }

        // One route per output; a duplicate output in Routes makes ToDictionary throw.
        var routen = stand.Routes.ToDictionary(r => r.Output, r => r.Input);
        foreach (var ausgang in stand.OutputLabels)
        {
            var zeile = Ausgaenge.FirstOrDefault(z => z.Nummer == ausgang.Index);
            if (zeile is null)
            {
                // Output rows receive the live Eingaenge collection, so their source choice always
                // lists the current inputs.
                zeile = new AusgangZeile(ausgang.Index, Eingaenge, NameSetzenAsync, QuelleSetzenAsync, SperreSetzenAsync);
                Ausgaenge.Add(zeile);
            }
            // An output without a route gets null, and one without a lock entry counts as
            // Unlocked.
            zeile.VomGeraet(ausgang.Label,
                routen.TryGetValue(ausgang.Index, out var eingang) ? eingang : null,
                stand.Locks.TryGetValue(ausgang.Index, out var sperre) ? sperre : VideohubLockState.Unlocked);
        }

        // ToList takes a copy first, because removing while enumerating the collection itself
        // would throw.
        foreach (var zeile in Eingaenge.Where(z => stand.InputLabels.All(e => e.Index != z.Nummer)).ToList())
            Eingaenge.Remove(zeile);
        foreach (var zeile in Ausgaenge.Where(z => stand.OutputLabels.All(a => a.Index != z.Nummer)).ToList())
            Ausgaenge.Remove(zeile);
    }

    [RelayCommand]
    private void FehlerSchliessen() => Fehler = null;

    /// <summary>
    /// The label is validated before sending; an invalid one is never sent and the row is marked
    /// Abgelehnt. Cancellation is not caught and propagates.
    /// </summary>
    private async Task NameSetzenAsync(VideohubPortZeile zeile, string text)
    {
        Fehler = null;
        zeile.Abgelehnt = false;
        var (_, ungueltig) = ATEMcontrol.Kern.Videohub.VideohubLabelValidator.Validate(text);
        if (ungueltig is not null)
        {
            zeile.Abgelehnt = true;
            Fehler = NamenFehler(zeile, text, VideohubClientException.InvalidLabel(ungueltig));
            return;
        }
        try
        {
            if (zeile is EingangZeile)
                await _verbindung.SetInputLabelAsync(zeile.Nummer, text);
            else
                await _verbindung.SetOutputLabelAsync(zeile.Nummer, text);
        }
        catch (Exception ausnahme) when (ausnahme is not OperationCanceledException)
        {
            zeile.Abgelehnt = true;
            Fehler = NamenFehler(zeile, text, ausnahme);
        }
    }

    /// <summary>
    /// Port numbers are shown 1-based (Nummer 0 → "1"), and the message gets a trailing period. An
    /// InvalidLabel error means local validation stopped the send; any other error means the device
    /// refused.
    /// </summary>
    internal static string NamenFehler(VideohubPortZeile zeile, string text, Exception ausnahme)
    {
        var meldung = ausnahme.Message.Trim();
        if (!meldung.EndsWith('.')) meldung += ".";
        var nummer = $"{zeile.Nummer + 1}";
        var nichtGesendet = ausnahme is VideohubClientException v &&
                            v.Kind == VideohubClientErrorKind.InvalidLabel;
        if (zeile is EingangZeile)
            return nichtGesendet
                ? Localization.L("Eingang %1$@: Der Name „%2$@“ wurde nicht an den Videohub gesendet. %3$@ Ändere den Namen und bestätige mit der Eingabetaste.", nummer, text, meldung)
                : Localization.L("Eingang %1$@: Der Videohub hat den Namen „%2$@“ nicht angenommen. Er meldet: %3$@ Prüfe die Verbindung und bestätige den Namen noch einmal.", nummer, text, meldung);
        return nichtGesendet
            ? Localization.L("Ausgang %1$@: Der Name „%2$@“ wurde nicht an den Videohub gesendet. %3$@ Ändere den Namen und bestätige mit der Eingabetaste.", nummer, text, meldung)
            : Localization.L("Ausgang %1$@: Der Videohub hat den Namen „%2$@“ nicht angenommen. Er meldet: %3$@ Prüfe die Verbindung und bestätige den Namen noch einmal.", nummer, text, meldung);
    }

    /// <summary>
    /// Returns false on failure so the calling row can tell the route was not taken.
    /// </summary>
    private async Task<bool> QuelleSetzenAsync(int ausgang, int eingang)
    {
        Fehler = null;
        try
        {
            await _verbindung.SetRouteAsync(ausgang, eingang);
            return true;
        }
        catch (Exception ausnahme) when (ausnahme is not OperationCanceledException)
        {
            var meldung = ausnahme.Message.Trim();
            if (!meldung.EndsWith('.')) meldung += ".";
            // Example: ausgang 2 and eingang 0 are shown as "Ausgang 3" and "Eingang 1".
            Fehler = Localization.L("Ausgang %1$@: Der Videohub hat das Routing auf Eingang %2$@ nicht angenommen. Er meldet: %3$@", $"{ausgang + 1}", $"{eingang + 1}", meldung);
            return false;
        }
    }

    private async Task SperreSetzenAsync(int ausgang, VideohubLockState neu)
    {
        Fehler = null;
        try
        {
            await _verbindung.SetLockAsync(ausgang, neu);
        }
        catch (Exception ausnahme) when (ausnahme is not OperationCanceledException)
        {
            var meldung = ausnahme.Message.Trim();
            if (!meldung.EndsWith('.')) meldung += ".";
            Fehler = Localization.L("Ausgang %1$@: Der Videohub hat die Sperre nicht geändert. Er meldet: %2$@", $"{ausgang + 1}", meldung);
        }
    }

    /// <summary>Ob die Modellwahl / die eigene Portzahl gerade im Eingabefeld steht.</summary>
    public bool ZeigtModellwahl => IstSimulator && !EigenePortzahl;
    /// <summary>
    /// Together with ZeigtModellwahl exactly one is true for a simulator; both are false for a real
    /// device.
    /// </summary>
    public bool ZeigtFreiePortzahl => IstSimulator && EigenePortzahl;

    [RelayCommand]
    private void PortzahlUebernehmen()
    {
        if (!IstSimulator) return;
        // Both fields must parse as integers of at least 1; "0" or "abc" in either field leads to
        // the error text.
        if (!int.TryParse(EingaengeText.Trim(), out var eingaenge) ||
            !int.TryParse(AusgaengeText.Trim(), out var ausgaenge) ||
            eingaenge < 1 ||
            ausgaenge < 1)
        {
            Fehler = Localization.L("Bitte ganze Zahlen von 1 bis %@ eintragen.", $"{VideohubModelle.GroesstePortzahl}");
            return;
        }
        Fehler = null;
        // Assigning SimModell runs OnSimModellChanged. The texts are then set again from the
        // model, so the fields show whatever counts FreieEingabe produced.
        SimModell = VideohubModelle.FreieEingabe(eingaenge, ausgaenge);
        EingaengeText = SimModell.InputCount.ToString();
        AusgaengeText = SimModell.OutputCount.ToString();
    }

    private IVideohubClient BaueSimulator()
    {
        // A saved entry uses storage keyed by its Kennung; a new tab uses the shared unkeyed slot.
        var gemerkt = _eintrag is null
            ? _speicher.VideohubStand()
            : _speicher.VideohubStand(_eintrag.Kennung);
        // Built with the current model; a remembered snapshot then restores the state and switches
        // SimModell to match the remembered device.
        var simuliert = new SimuliertesVideohub(SimModell);
        if (gemerkt is not null)
        {
            simuliert.Uebernehmen(gemerkt);
            if (gemerkt.Device is { } geraet)
                SimModell = VideohubModelle.Passend(geraet);
        }
        // Every change of the simulated state is written back to the same slot it was loaded from.
        if (_eintrag is null)
            simuliert.BeiAenderung = stand => _speicher.SchreibVideohub(stand);
        else
            simuliert.BeiAenderung = stand => _speicher.SchreibVideohub(_eintrag.Kennung, stand);
        return simuliert;
    }

    /// <summary>
    /// Only a connected real device can hand over its equipment.
    /// </summary>
    public bool KannAusstattungAbnehmen => Verbunden && !IstSimulator;
    public Action<VideohubSeiteModell, VideohubSnapshot>? BeiAusstattung { get; set; }

    /// <summary>
    /// Die Ausstattung dieses Tabs — mit ihr stimmt sich ein bisher unbekannter
    /// Sim anderswo ab.
    /// </summary>
    public VideohubSnapshot? NimmAusstattungAb()
    {
        // Returns null when handing over is not allowed or the current snapshot has no device
        // information.
        if (!KannAusstattungAbnehmen) return null;
        var stand = _verbindung.CurrentSnapshot;
        return stand.Device is not null ? stand : null;
    }

    [RelayCommand]
    private void AusstattungUebernehmen()
    {
        // Forwards the equipment to the owner only when there is some.
        if (NimmAusstattungAb() is { } stand) BeiAusstattung?.Invoke(this, stand);
    }

    /// <summary>
    /// Der Hinweis unter der Namenszeile: ein Sim hat
    /// keinen Strom — sein Stand bleibt in der App, übertragen wird er über
    /// „Übertragen“.
    /// </summary>
    public string SimulatorHinweis => Simulator
        ? Localization.L("Der Stand bleibt in der App. Zum echten Router kommt er über „Übertragen“.")
        : "";
}
