/*
 * Serves as the view model for one switcher page. It builds an IAtemClient from its own flags
 * (simulator, dummy or COM client) unless one is passed in, and subscribes to that client's
 * Updates. Each event is marshalled through _aufOberflaeche onto the UI thread, where Verarbeite
 * updates state and then forwards the event through MischerMeldet. Connecting loads inputs, aux
 * outputs, macros and SuperSources into observable rows keyed by number, then starts a 500 ms
 * timer that polls the macro run status. Switching Simulator or Testbetrieb rebuilds the
 * connection only while disconnected; otherwise OnVerbundenChanged catches up after the
 * disconnect, and SchliesseAsync tears everything down.
 */
using System.Collections.ObjectModel;
using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.Einstellungen;
using ATEMcontrol.Kern.Simulator;
using ATEMcontrol.Kern.Sprache;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ATEMcontrol.App.ViewModels;

/// <summary>Die Seite eines Mischers: verbinden, Namen ändern, Aux-Ausgänge umstellen, ein Macro starten,
/// anhalten, mit oder ohne Schleife laufen lassen. Zustand zuerst, Rückmeldung vom Mischer, Fehler als Klartext.</summary>
/// <remarks><c>Verbindung</c> ist das <see cref="IAtemClient"/>, das die Seite aus ihren Einstellungen baut
/// (die Simulation, die Attrappe oder der echte COM-Client), sofern keine Verbindung vorgegeben ist.</remarks>
public partial class AtemSeiteModell : ObservableObject
{
    /// <summary>Die Verbindung des Mischers.</summary>
    internal IAtemClient Verbindung => _verbindung;

    /// <summary>
    /// Replaced only in VerbindungNeuBauen, which unhooks Aufgefangen from the old client before
    /// swapping, so the page never listens to two clients at once.
    /// </summary>
    private IAtemClient _verbindung;

    /// <summary>
    /// Every command clears this first, so the UI only ever shows the latest failure.
    /// </summary>
    [ObservableProperty] private string? _fehler;
    /// <summary>
    /// Besides being shown, a change here runs OnVerbundenChanged, which applies mode switches
    /// deferred during a connection.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(KannAusstattungAbnehmen))]
    private bool _verbunden;
    /// <summary>
    /// Two-way: a user change sends SetMacroLoop to the mixer, but LiesMacroZustandAsync copies the
    /// mixer's value in under _uebernehmeNur so the copy is not sent back.
    /// </summary>
    [ObservableProperty] private bool _macroWiederholt;
    /// <summary>
    /// Recomputed on each full load and reset to 0 on disconnect.
    /// </summary>
    [ObservableProperty] private int _externeEingaenge;

    /// <summary>
    /// Backing field of Kreuzschiene; only its setter may assign it, because it also moves the
    /// event subscriptions.
    /// </summary>
    private VideohubSeiteModell? _kreuzschiene;
    /// <summary>
    /// Null for the first constructor; then Kennung is Guid.Empty and the simulator state uses the
    /// unkeyed slot of _speicher.
    /// </summary>
    private readonly GeraetEintrag? _eintrag;
    /// <summary>
    /// Default posts to the Avalonia UI thread; a caller may pass a different runner in the second
    /// constructor.
    /// </summary>
    private readonly Action<Action> _aufOberflaeche;
    [ObservableProperty] private bool _istAusgewaehlt;
    private readonly SimulatorSpeicher _speicher;
    /// <summary>
    /// When set, rebuilds reuse this same client and OnVerbundenChanged never rebuilds.
    /// </summary>
    private readonly IAtemClient? _vorgegeben;

    /// <summary>
    /// Changing this changes the hint text, Anzeigename and IstSimulator (when there is no entry),
    /// and runs OnSimulatorChanged.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SimulatorHinweis)),
     NotifyPropertyChangedFor(nameof(KannAusstattungAbnehmen)),
     NotifyPropertyChangedFor(nameof(Anzeigename)),
     NotifyPropertyChangedFor(nameof(IstSimulator))]
    private bool _simulator;

    /// <summary>
    /// True only while LiesMacroZustandAsync copies the loop flag, so OnMacroWiederholtChanged
    /// skips the send.
    /// </summary>
    private bool _uebernehmeNur;
    /// <summary>
    /// Null whenever polling is stopped; MacroUhrLaeuft reports exactly this.
    /// </summary>
    private Timer? _macroUhr;
    /// <summary>
    /// Set by PausiereMacroUhr and blocks StarteMacroUhr, including the start after a connect,
    /// until NimmMacroUhrWieder clears it.
    /// </summary>
    private bool _macroUhrAngehalten;

    /// <summary>Ob sich der Testbetrieb umschalten lässt — nur unter Windows gibt es den echten Mischer.</summary>
    public bool TestbetriebAenderbar => OperatingSystem.IsWindows();

    /// <summary>Bekommt die Adresse, sobald eine Verbindung zum echten Mischer geklappt hat.</summary>
    public Action<string>? AdresseHatGeklappt { get; set; }

    /// <summary>Die Kreuzschiene, die auf dieser Seite gezeigt wird, oder <see langword="null"/>.</summary>
    public VideohubSeiteModell? Kreuzschiene
    {
        get => _kreuzschiene;
        set
        {
            // Assigning the same instance again would subscribe the handlers a second time, so it
            // returns early.
            var alt = _kreuzschiene;
            if (ReferenceEquals(alt, value)) return;
            if (alt is not null)
            {
                // Detaching from the old matrix keeps its later changes from raising
                // ZeigtKreuzschiene on this page.
                alt.PropertyChanged -= KreuzschieneEigenschaftGeaendert;
                alt.Ausgaenge.CollectionChanged -= KreuzschieneAusgaengeGeaendert;
            }
            _kreuzschiene = value;
            if (value is not null)
            {
                // ZeigtKreuzschiene depends on both Verbunden and the output count, so both change
                // sources are watched.
                value.PropertyChanged += KreuzschieneEigenschaftGeaendert;
                value.Ausgaenge.CollectionChanged += KreuzschieneAusgaengeGeaendert;
            }
            OnPropertyChanged(nameof(Kreuzschiene));
            // Raised here because ZeigtKreuzschiene is computed and has no field of its own.
            OnPropertyChanged(nameof(ZeigtKreuzschiene));
        }
    }

    /// <summary>Ob die Seite die Kreuzschiene zeigt: sie ist verbunden und hat mindestens einen Ausgang.</summary>
    public bool ZeigtKreuzschiene => Kreuzschiene is { Verbunden: true, Ausgaenge.Count: > 0 };

    private void KreuzschieneEigenschaftGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // An empty or null property name means all properties changed, which includes Verbunden.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(VideohubSeiteModell.Verbunden))
            OnPropertyChanged(nameof(ZeigtKreuzschiene));
    }

    /// <summary>
    /// Any add, remove or reset may move the output count across zero.
    /// </summary>
    private void KreuzschieneAusgaengeGeaendert(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        OnPropertyChanged(nameof(ZeigtKreuzschiene));

    /// <summary>
    /// Used when the page starts without an entry; the entry constructor overwrites it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Anzeigename))]
    private string _adresse = "192.168.0.240";
    [ObservableProperty] private string _zustand = Localization.L("Nicht verbunden");
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Anzeigename))]
    private string _geraet = "";
    [ObservableProperty] private string _superSourceText = "";

    [ObservableProperty] private string _macroZustand = Localization.L("Kein Macro aktiv");
    /// <summary>
    /// Off Windows there is no COM client, so the dummy mode starts switched on there.
    /// </summary>
    [ObservableProperty] private bool _testbetrieb = !OperatingSystem.IsWindows();

    /// <summary>
    /// Rows are matched by number on every load and reused, so bindings to an existing row survive
    /// a reload; TrennenAsync clears them.
    /// </summary>
    public ObservableCollection<QuellenZeile> Quellen { get; } = new();
    public ObservableCollection<AtemAusgangZeile> Ausgaenge { get; } = new();
    public ObservableCollection<MacroZeile> Macros { get; } = new();

    /// <summary>Der Name, unter dem der Mischer in der Liste erscheint — von Hand, kommt vor dem am Gerät gelesenen.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Anzeigename))]
    private string _eigenerName = "";

    /// <summary>Die Modelle, auf die eine Simulation stehen kann.</summary>
    public IReadOnlyList<AtemModell> SimModelle { get; } = AtemModelle.Alle;

    /// <summary>
    /// BaueSimulator overwrites this with the model of a saved simulator state.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Anzeigename))]
    private AtemModell _simModell = AtemModelle.Voreinstellung;

    /// <summary>Eine Seite ohne gespeicherten Geräteeintrag.</summary>
    public AtemSeiteModell(IAtemClient? verbindung = null, SimulatorSpeicher? speicher = null)
    {
        // All fields are set before BaueVerbindung, because it reads Simulator, Testbetrieb,
        // _speicher and _eintrag.
        _eintrag = null;
        _aufOberflaeche = NachOberflaeche;
        _speicher = speicher ?? new SimulatorSpeicher();
        _vorgegeben = verbindung;
        _verbindung = verbindung ?? BaueVerbindung();
        // Updates is hooked only after _verbindung is assigned; Horche needs the final client.
        Horche();
    }

    /// <summary>Die Seite zu einem gespeicherten Geräteeintrag.</summary>
    public AtemSeiteModell(GeraetEintrag eintrag, IAtemClient? verbindung = null,
        SimulatorSpeicher? speicher = null, Action<Action>? aufOberflaeche = null)
    {
        _eintrag = eintrag;
        _aufOberflaeche = aufOberflaeche ?? NachOberflaeche;
        _speicher = speicher ?? new SimulatorSpeicher();
        _vorgegeben = verbindung;
        // Writing the backing fields skips change notifications and the On…Changed hooks, so
        // construction neither rebuilds the connection nor calls EintragGeaendert.
        _adresse = eintrag.Adresse;
        _eigenerName = eintrag.Name;
        if (eintrag.IstSimulator)
        {
            _simulator = true;
            // Simulator and dummy mode exclude each other, so a saved simulator turns Testbetrieb
            // off even on a non-Windows system.
            _testbetrieb = false;
            _simModell = AtemModelle.Nach(eintrag.SimModell);
        }
        // Built after the flags above, so a saved simulator entry gets a SimulierterAtem.
        _verbindung = verbindung ?? BaueVerbindung();
        Horche();
    }

    /// <summary>
    /// Post queues the work for the UI thread and returns at once.
    /// </summary>
    private static void NachOberflaeche(Action arbeit) => Dispatcher.UIThread.Post(arbeit);

    /// <summary>Kennung des Eintrags, zu dem diese Seite gehört (leer ohne Eintrag).</summary>
    public Guid Kennung => _eintrag?.Kennung ?? Guid.Empty;

    public bool IstSimulator => _eintrag?.IstSimulator ?? Simulator;

    /// <summary>Der Name, unter dem der Mischer in Liste und Fenstertitel erscheint: von Hand, das Modell der
    /// Simulation, vom Gerät, zuletzt die Adresse.</summary>
    public string Anzeigename =>
        EigenerName.Trim() is { Length: > 0 } eigener ? eigener :
        IstSimulator ? SimModell.Name :
        Geraet is { Length: > 0 } g ? g :
        Adresse.Trim() is { Length: > 0 } a ? a : Localization.L("Neuer ATEM");

    /// <summary>Wird aufgerufen, sobald etwas geändert wurde, das beim nächsten Öffnen gebraucht wird.</summary>
    public Action? EintragGeaendert { get; set; }

    /// <summary>Wird aufgerufen, wenn der Mischer ausgewählt wird.</summary>
    public Action<AtemSeiteModell>? BeiAuswahl { get; set; }

    /// <summary>Wird aufgerufen, wenn der Mischer entfernt werden soll.</summary>
    public Action<AtemSeiteModell>? BeiEntfernen { get; set; }

    [RelayCommand]
    private void Waehlen()
    {
        // Does nothing when no handler is set.
        BeiAuswahl?.Invoke(this);
    }

    [RelayCommand]
    private void Entfernen()
    {
        BeiEntfernen?.Invoke(this);
    }

    /// <summary>Der Eintrag so, wie er gespeichert wird.</summary>
    public GeraetEintrag ZuEintrag() => new()
    {
        Kennung = Kennung,
        Adresse = Adresse.Trim(),
        Name = EigenerName.Trim(),
        SimModell = IstSimulator ? SimModell.Name : "",
    };

    /// <summary>Hält die Macro-Uhr an, löst die Kreuzschiene und schließt die Verbindung.</summary>
    public async ValueTask SchliesseAsync()
    {
        // The timer stops first so no poll is posted against a client that is closing.
        HalteMacroUhr();
        // Going through the setter detaches the page from the matrix's events.
        Kreuzschiene = null;
        _verbindung.Updates -= Aufgefangen;
        // Clearing BeiAenderung stops the simulator from writing further states to the store.
        if (_verbindung is SimulierterAtem sim) sim.BeiAenderung = null;
        // Errors are swallowed so DisposeAsync still runs after a failed disconnect.
        try { await _verbindung.DisconnectAsync(); }
        catch (Exception) { }
        try { await _verbindung.DisposeAsync(); }
        catch (Exception) { }
    }

    /// <summary>
    /// Runs only while disconnected, or through OnVerbundenChanged after a disconnect.
    /// </summary>
    private void VerbindungNeuBauen()
    {
        _verbindung.Updates -= Aufgefangen;
        _verbindung = _vorgegeben ?? BaueVerbindung();
        Horche();
        // Both computed properties depend on the mode or the connection, so they are raised by
        // hand.
        OnPropertyChanged(nameof(SimulatorHinweis));
        OnPropertyChanged(nameof(KannAusstattungAbnehmen));
    }

    private IAtemClient BaueVerbindung()
    {
        // Simulator wins over dummy mode.
        if (Simulator) return BaueSimulator();
        // For example Simulator off and Testbetrieb off on Windows gives the COM client; on any
        // other system it is always the dummy.
        if (Testbetrieb || !OperatingSystem.IsWindows()) return new AtemAttrappe();
        return new AtemComVerbindung();
    }

    private IAtemClient BaueSimulator()
    {
        var eintrag = _eintrag;
        // A saved state is looked up under the entry's Kennung, or in the unkeyed slot without an
        // entry.
        var stand = eintrag is null ? _speicher.AtemStand() : _speicher.AtemStand(eintrag.Kennung);
        // A saved equipment takes precedence over the selected model's default equipment.
        var atem = new SimulierterAtem(stand?.Ausstattung ?? AtemModelle.Ausstattung(SimModell));
        if (stand is not null)
        {
            atem.Uebernehmen(stand);
            // Assigning SimModell runs OnSimModellChanged when the value differs; during
            // construction _verbindung is still unset, so it only swaps equipment on a rebuilt
            // page.
            SimModell = AtemModelle.Nach(stand.Ausstattung.ModellName);
        }
        // From here on every simulator change is written to the store under the same key it was
        // read from.
        if (eintrag is null)
            atem.BeiAenderung = s => _speicher.SchreibAtem(s);
        else
            atem.BeiAenderung = s => _speicher.SchreibAtem(eintrag.Kennung, s);
        return atem;
    }

    /// <summary>Ob der Mischer die Ausstattung hergibt: verbunden und keine Simulation.</summary>
    public bool KannAusstattungAbnehmen => Verbunden && !IstSimulator;

    /// <summary>Bekommt die vom Mischer abgenommene Ausstattung.</summary>
    public Action<AtemSeiteModell, SimulierterAtem.ArbeitsStand>? BeiAusstattung { get; set; }

    /// <summary>Holt die Ausstattung, die eine Simulation nachbaut: Eingänge, Aux-Ausgänge, SuperSources,
    /// Multiviews und Media Pool. <see langword="null"/>, wenn der Mischer nicht abnimmt oder einen Fehler meldet.</summary>
    public async Task<SimulierterAtem.ArbeitsStand?> NimmAusstattungAbAsync()
    {
        // Returns null without setting Fehler when disconnected or simulated.
        if (!KannAusstattungAbnehmen) return null;
        try
        {
            // The fetches run one after another; an AtemClientException in any of them skips the
            // rest and sets Fehler.
            var eingaenge = await _verbindung.FetchInputsAsync();
            var aux = await _verbindung.FetchAuxOutputsAsync();
            var supersources = await _verbindung.FetchSuperSourcesAsync();
            var multiviews = await _verbindung.FetchMultiviewsAsync();
            MediaPoolInfo? mediaPool = null;
            // A failing media pool fetch is tolerated; the equipment is then built with a null
            // media pool.
            try { mediaPool = await _verbindung.FetchMediaPoolAsync(); }
            catch (AtemClientException) { }
            // SuperSources are reduced to their input ids and multiviews to their count for the
            // equipment description.
            var ausstattung = AtemAusstattung.Von(
                Geraet, eingaenge, aux,
                [.. supersources.Select(q => q.InputId)],
                multiviews.Count, mediaPool);
            // Starts from an empty state for this equipment and copies in the fetched multiviews
            // and SuperSources.
            return SimulierterAtem.LeererStand(ausstattung)
                with { Multiviews = multiviews, SuperSources = supersources };
        }
        catch (AtemClientException e) { Fehler = e.Message; }
        return null;
    }

    [RelayCommand]
    private async Task AusstattungUebernehmenAsync()
    {
        // The callback is skipped when nothing was taken.
        if (await NimmAusstattungAbAsync() is { } stand) BeiAusstattung?.Invoke(this, stand);
    }

    /// <summary>Lädt Quellen, Ausgänge, Macros und SuperSources neu.</summary>
    internal Task LadeNeuAsync() => LadeAllesAsync();

    /// <summary>
    /// Empty outside simulator mode, so the view can hide the hint.
    /// </summary>
    public string SimulatorHinweis => !Simulator
        ? ""
        : Localization.L("Der Stand bleibt in der App. Zum echten Mischer kommt er über „Übertragen“.");

    /// <summary>Reicht jede Meldung des Mischers weiter, nachdem die Seite sie verarbeitet hat.</summary>
    public event Action<AtemClientEvent>? MischerMeldet;

    /// <summary>
    /// Paired with the unhooking in SchliesseAsync and VerbindungNeuBauen.
    /// </summary>
    private void Horche() => _verbindung.Updates += Aufgefangen;

    /// <summary>
    /// Updates may be raised on any thread; only the posted work touches page state.
    /// </summary>
    private void Aufgefangen(object? sender, AtemClientEvent e) => _aufOberflaeche(() => Verarbeite(e));

    [RelayCommand]
    private async Task VerbindenAsync()
    {
        Fehler = null;
        try
        {
            // ConnectAsync returns the device name shown in Anzeigename.
            var geraet = await _verbindung.ConnectAsync(Adresse);
            Geraet = geraet;
            Zustand = Localization.L(_verbindung.ConnectionState.Beschreibung);
            Verbunden = _verbindung.ConnectionState.IstVerbunden;
            // Checks Simulator, so the dummy mode also reports its address.
            if (!Simulator) AdresseHatGeklappt?.Invoke(Adresse);
            if (!IstSimulator) EintragGeaendert?.Invoke();
            // Errors from the initial load are caught by the handlers below as well, and the macro
            // timer then is not started.
            await LadeAllesAsync();
            StarteMacroUhr();
        }
        catch (AtemClientException e) { Fehler = e.Message; }
        catch (Exception e) when (e is not OperationCanceledException)
        { Fehler = AtemClientException.Von(e, true).Message; }
    }

    [RelayCommand]
    private async Task TrennenAsync()
    {
        HalteMacroUhr();
        // Exceptions from DisconnectAsync propagate, and the rows are then not cleared.
        await _verbindung.DisconnectAsync();
        // Verbunden is not set here; it changes only through a ConnectionStateChanged event.
        Quellen.Clear();
        ExterneEingaenge = 0;
        Ausgaenge.Clear();
        Macros.Clear();
        SuperSourceText = "";
        Geraet = "";
    }

    /// <summary>
    /// Called fire-and-forget from a macro row; the running state shows up on the next poll.
    /// </summary>
    private async Task MacroStartenAsync(uint nummer)
    {
        Fehler = null;
        try
        {
            await _verbindung.RunMacroAsync(nummer);
        }
        catch (AtemClientException e) { Fehler = e.Message; }
    }

    [RelayCommand]
    private async Task MacroAnhaltenAsync()
    {
        Fehler = null;
        try
        {
            await _verbindung.StopMacroAsync();
        }
        catch (AtemClientException e) { Fehler = e.Message; }
        // Reads the status right away, even after a failed stop, instead of waiting for the next
        // tick.
        await LiesMacroZustandAsync();
    }

    private async Task SetzeWiederholungAsync(bool wiederholt)
    {
        Fehler = null;
        try
        {
            await _verbindung.SetMacroLoopAsync(wiederholt);
        }
        catch (AtemClientException e) { Fehler = e.Message; }
    }

    private async Task LiesMacroZustandAsync()
    {
        try
        {
            var status = await _verbindung.FetchMacroRunStatusAsync();
            // Only the row whose number equals RunningIndex is marked, and only while a macro
            // runs.
            foreach (var zeile in Macros)
                zeile.Laeuft = status.IsRunning && zeile.Nummer == status.RunningIndex;
            // Waiting is checked before running. RunningIndex is zero-based, so index 2 is shown
            // as "Macro 3".
            if (status.IsWaitingForUser)
                MacroZustand = Localization.L("Macro %@ wartet auf eine Eingabe", $"{status.RunningIndex + 1}");
            else if (status.IsRunning)
                MacroZustand = status.IsLooping
                    ? Localization.L("Macro %@ läuft (Wiederholung)", $"{status.RunningIndex + 1}")
                    : Localization.L("Macro %@ läuft", $"{status.RunningIndex + 1}");
            else
                MacroZustand = Localization.L("Kein Macro aktiv");
            if (MacroWiederholt != status.IsLooping)
            {
                // The guard is reset in finally so a throwing handler cannot leave the send
                // suppressed.
                _uebernehmeNur = true;
                try { MacroWiederholt = status.IsLooping; }
                finally { _uebernehmeNur = false; }
            }
        }
        catch (AtemClientException) { }
    }

    public bool MacroUhrLaeuft => _macroUhr is not null;

    public void PausiereMacroUhr()
    {
        // The flag also stops a later connect from starting the timer.
        _macroUhrAngehalten = true;
        _macroUhr?.Dispose();
        _macroUhr = null;
    }

    public void NimmMacroUhrWieder()
    {
        _macroUhrAngehalten = false;
        // Restarts only while connected and when no timer exists, so calling it twice creates one
        // timer.
        if (!Verbunden || _macroUhr is not null) return;
        StarteMacroUhr();
        // Reads at once so the display does not wait for the first tick.
        _ = LiesMacroZustandAsync();
    }

    private void StarteMacroUhr()
    {
        if (_macroUhrAngehalten) return;
        // An existing timer is disposed first so there is never more than one.
        _macroUhr?.Dispose();
        // Timer callbacks run on the thread pool, so each read is posted to the UI thread; the
        // first fires after 500 ms, then every 500 ms.
        _macroUhr = new Timer(_ => Dispatcher.UIThread.Post(() => _ = LiesMacroZustandAsync()),
            null, TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(500));
    }

    private void HalteMacroUhr()
    {
        _macroUhr?.Dispose();
        _macroUhr = null;
        // Stopping the timer also resets the text, since no further reads will update it.
        MacroZustand = Localization.L("Kein Macro aktiv");
    }

    /// <summary>
    /// Rows are upserted by number; rows whose number is no longer reported stay in place.
    /// </summary>
    private async Task LadeAllesAsync()
    {
        foreach (var quelle in await _verbindung.FetchInputsAsync())
        {
            var zeile = Quellen.FirstOrDefault(z => z.Nummer == quelle.Id);
            if (zeile is null)
            {
                zeile = new QuellenZeile(quelle.Id, NamenSetzen);
                Quellen.Add(zeile);
            }
            // Names, port type and tally are refreshed on every load, including on existing rows.
            zeile.VomMischer(quelle.LongName, quelle.ShortName);
            zeile.Art = ArtInWorten(quelle.PortType);
            zeile.PortArt = quelle.PortType;
            zeile.AufProgramm = quelle.IsProgramTallied;
            zeile.AufVorschau = quelle.IsPreviewTallied;
        }
        // For example two External rows, one ExternalDirect and a ColorBars row give 3.
        ExterneEingaenge = Quellen.Count(z =>
            z.PortArt is SwitcherPortType.External or SwitcherPortType.ExternalDirect);

        foreach (var ausgang in await _verbindung.FetchAuxOutputsAsync())
        {
            var zeile = Ausgaenge.FirstOrDefault(z => z.Nummer == ausgang.Id);
            if (zeile is null)
            {
                // Aux rows share the live Quellen collection for their source choice.
                zeile = new AtemAusgangZeile(ausgang.Id, Quellen, NamenSetzen, QuelleSetzen);
                Ausgaenge.Add(zeile);
            }
            zeile.VomMischer(ausgang.LongName, ausgang.ShortName, ausgang.SourceId);
        }

        foreach (var macro in await _verbindung.FetchMacrosAsync())
        {
            var zeile = Macros.FirstOrDefault(z => z.Nummer == macro.Index);
            if (zeile is null)
            {
                // The macro row's callback starts its macro fire-and-forget.
                zeile = new MacroZeile(macro.Index, nummer => _ = MacroStartenAsync(nummer));
                Macros.Add(zeile);
            }
            zeile.Name = macro.Name;
            zeile.Beschreibung = macro.Description;
            zeile.Unvollstaendig = macro.HasUnsupportedOps;
        }

        var supersources = await _verbindung.FetchSuperSourcesAsync();
        // For index 0 with four boxes, three enabled, this reads "SuperSource 1: 3 von 4 Fenstern
        // an"; several entries are joined by three spaces.
        SuperSourceText = supersources.Count == 0
            ? Localization.L("Dieser Mischer hat keinen SuperSource.")
            : string.Join("   ", supersources.Select(s => Localization.L(
                "SuperSource %1$@: %2$@ von %3$@ Fenstern an",
                $"{s.Index + 1}", $"{s.Boxes.Count(b => b.Enabled)}", $"{s.Boxes.Count}")));
    }

    /// <summary>
    /// Runs on the UI thread via _aufOberflaeche; only the two cases below change state.
    /// </summary>
    private void Verarbeite(AtemClientEvent e)
    {
        switch (e)
        {
            case AtemClientEvent.ConnectionStateChanged c:
                Zustand = Localization.L(c.State.Beschreibung);
                Verbunden = c.State.IstVerbunden;
                break;
            case AtemClientEvent.InputChanged c:
                // Fire-and-forget, so the event is forwarded before the reload finishes.
                _ = LadeQuelleAsync(c.InputId);
                break;
        }
        // Every event is forwarded, including the ones not handled above.
        MischerMeldet?.Invoke(e);
    }

    private async Task LadeQuelleAsync(long inputId)
    {
        try
        {
            // The full input list is fetched, but only the matching row is updated; an unknown
            // number adds no row.
            var eingaenge = await _verbindung.FetchInputsAsync();
            var quelle = eingaenge.FirstOrDefault(q => q.Id == inputId);
            if (quelle is null) return;
            var zeile = Quellen.FirstOrDefault(z => z.Nummer == inputId);
            if (zeile is not null)
            {
                zeile.VomMischer(quelle.LongName, quelle.ShortName);
                zeile.AufProgramm = quelle.IsProgramTallied;
                zeile.AufVorschau = quelle.IsPreviewTallied;
            }
            // Ist die Nummer ein Aux-Ausgang, zieht auch seine Zeile nach.
            var ausgang = Ausgaenge.FirstOrDefault(z => z.Nummer == inputId);
            // Aux rows are matched by the same number, so the aux list is fetched only when such a
            // row exists.
            if (ausgang is not null)
            {
                var aux = (await _verbindung.FetchAuxOutputsAsync()).FirstOrDefault(a => a.Id == inputId);
                if (aux is not null) ausgang.VomMischer(aux.LongName, aux.ShortName, aux.SourceId);
            }
        }
        catch (AtemClientException) { }
    }

    [RelayCommand]
    private void FehlerSchliessen() => Fehler = null;

    /// <summary>Namen schicken — bestätigt mit der Eingabetaste.</summary>
    private Task NamenSetzen(long nummer, string text, bool langerName) =>
        NamenSetzenAsync(nummer, text, langerName);

    /// <summary>
    /// Catches every exception except cancellation and turns it into a source-specific message.
    /// </summary>
    private async Task NamenSetzenAsync(long nummer, string text, bool langerName)
    {
        Fehler = null;
        try
        {
            if (langerName) await _verbindung.SetLongNameAsync(nummer, text);
            else await _verbindung.SetShortNameAsync(nummer, text);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        { Fehler = NamenFehler(nummer, text, langerName, AtemClientException.Von(e, false)); }
    }

    /// <summary>Was die Oberfläche zu einem nicht gesetzten Namen zeigt: welche Quelle, welcher Name, und die
    /// Meldung des Mischers samt HRESULT, sofern er einen gemeldet hat.</summary>
    internal static string NamenFehler(long nummer, string text, bool langerName,
        AtemClientException f)
    {
        // The HRESULT is appended only when the message does not already contain it; X8 pads to
        // eight upper-case hex digits, e.g. 255 becomes "0x000000FF".
        var meldung = f.Message.Trim();
        if (f.SdkHResult is int hresult
            && !meldung.Contains($"0x{hresult:X8}", StringComparison.OrdinalIgnoreCase))
            meldung += $" (HRESULT 0x{hresult:X8})";
        // A closing period keeps the inserted message a full sentence inside the templates.
        if (!meldung.EndsWith('.')) meldung += ".";
        var quelle = $"{nummer}";
        // InvalidLabel gets the "not sent" wording; every other kind is reported as refused by the
        // mixer.
        if (f.Kind == AtemClientErrorKind.InvalidLabel)
        {
            return langerName
                ? Localization.L(
                    "Quelle %1$@: Der lange Name „%2$@“ wurde nicht an den Mischer gesendet. %3$@ Ändere den Namen und bestätige mit der Eingabetaste.",
                    quelle, text, meldung)
                : Localization.L(
                    "Quelle %1$@: Der Kurzname „%2$@“ wurde nicht an den Mischer gesendet. %3$@ Ändere den Namen und bestätige mit der Eingabetaste.",
                    quelle, text, meldung);
        }
        return langerName
            ? Localization.L(
                "Quelle %1$@: Der Mischer hat den langen Namen „%2$@“ nicht angenommen. Er meldet: %3$@ Prüfe die Verbindung und bestätige den Namen noch einmal.",
                quelle, text, meldung)
            : Localization.L(
                "Quelle %1$@: Der Mischer hat den Kurznamen „%2$@“ nicht angenommen. Er meldet: %3$@ Prüfe die Verbindung und bestätige den Namen noch einmal.",
                quelle, text, meldung);
    }

    /// <summary>Aux-Ausgang umstellen.</summary>
    private void QuelleSetzen(long auxNummer, long quelle) => _ = QuelleSetzenAsync(auxNummer, quelle);

    /// <summary>
    /// Errors land in Fehler; the new source appears through the mixer's change events.
    /// </summary>
    private async Task QuelleSetzenAsync(long auxNummer, long quelle)
    {
        Fehler = null;
        try
        {
            await _verbindung.SetAuxSourceAsync(auxNummer, quelle);
        }
        catch (AtemClientException e) { Fehler = e.Message; }
    }

    /// <summary>
    /// Port types without a case are shown as unknown.
    /// </summary>
    private static string ArtInWorten(SwitcherPortType art) => art switch
    {
        SwitcherPortType.External => Localization.L("Eingang"),
        SwitcherPortType.Black => Localization.L("Schwarz"),
        SwitcherPortType.ColorBars => Localization.L("Farbbalken"),
        SwitcherPortType.ColorGenerator => Localization.L("Farbe"),
        SwitcherPortType.MediaPlayerFill => Localization.L("Media Player"),
        SwitcherPortType.MediaPlayerCut => Localization.L("Media Player (Key)"),
        SwitcherPortType.SuperSource => Localization.L("SuperSource"),
        SwitcherPortType.MeOutput => "M/E",
        SwitcherPortType.AuxOutput => Localization.L("Aux"),
        SwitcherPortType.KeyCutOutput => "Key",
        SwitcherPortType.Multiview => Localization.L("Multiview"),
        SwitcherPortType.AudioMonitor => "Audio",
        SwitcherPortType.ExternalDirect => Localization.L("Eingang (direkt)"),
        _ => Localization.L("Unbekannt"),
    };

    partial void OnMacroWiederholtChanged(bool value)
    {
        // Skips the send while the value is only being copied from the mixer.
        if (_uebernehmeNur) return;
        _ = SetzeWiederholungAsync(value);
    }

    partial void OnTestbetriebChanged(bool value)
    {
        // While connected the switch is only recorded; OnVerbundenChanged applies it after
        // disconnect.
        if (Verbunden) return;
        // Turning dummy mode on clears Simulator, keeping the two modes exclusive.
        if (value) Simulator = false;
        VerbindungNeuBauen();
    }

    /// <summary>
    /// The own name is part of the saved entry, so each edit reports a change.
    /// </summary>
    partial void OnEigenerNameChanged(string value) => EintragGeaendert?.Invoke();

    partial void OnSimulatorChanged(bool value)
    {
        if (Verbunden) return;
        // Turning simulation on clears dummy mode.
        if (value) Testbetrieb = false;
        VerbindungNeuBauen();
    }

    partial void OnVerbundenChanged(bool value)
    {
        // A mode switched while connected takes effect once the page is disconnected.
        if (value || _vorgegeben is not null) return;
        // For example, Simulator switched on while connected with a COM client: on disconnect the
        // client is no SimulierterAtem but Simulator is true, so it is rebuilt.
        if ((_verbindung is SimulierterAtem) != Simulator
            || !Simulator && (_verbindung is AtemAttrappe) != (Testbetrieb || !OperatingSystem.IsWindows()))
            VerbindungNeuBauen();
    }

    partial void OnSimModellChanged(AtemModell value)
    {
        // A live simulator takes over the new model's equipment at once.
        if (_verbindung is SimulierterAtem sim) sim.AusstattungWechseln(AtemModelle.Ausstattung(value));
        // Only a simulator saves its model in ZuEintrag, so only then does a change count.
        if (IstSimulator) EintragGeaendert?.Invoke();
    }
}
