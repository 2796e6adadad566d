/*
 * An in-memory switcher that implements IAtemClient and keeps inputs, aux outputs, macros,
 * multiviews, media pool slots, one SuperSource, and streaming and recording state behind the
 * single lock _schloss. ConnectAsync rebuilds the input, aux and macro lists and the SuperSource,
 * then reports Connected. Most calls begin with PruefeVerbunden, so they throw NotConnected until
 * a connect has finished. DisconnectAsync empties these lists again. Each setter changes state
 * inside the lock and raises Updates only after releasing it. Tests can steer it through one-shot
 * rejection properties, lists of the commands sent, an optional delay gate for names and a
 * replaceable TimeProvider that drives the durations.
 */
using System.Collections.Concurrent;
using ATEMcontrol.Kern.Modelle;
using ATEMcontrol.Kern.SuperSource;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Eine Nachbildung des ATEM-Mischers im Speicher.
///
/// Sie folgt den Befehlen an den Mischer wie ein Mischpult: wer einen Namen, eine Quelle oder einen
/// Macro setzt, findet ihn beim nächsten Lesen genau so wieder.
///
/// Sie ist damit die Probe auf die Verdrahtung: ein Tab, der seine Befehle nicht bis hierhin weitergibt,
/// findet den Stand nie wieder.
/// </summary>
public sealed class AtemAttrappe : IAtemClient
{
    /// <summary>Zeit, die das Verbinden dauert.</summary>
    public TimeSpan Verzoegerung { get; init; } = TimeSpan.Zero;
    /// <summary>
    /// ConnectAsync returns this text as its result.
    /// </summary>
    public string ProductName { get; init; } = "ATEM 2 M/E Constellation 4K";

    /// <summary>
    /// Raised on the calling thread after the lock is released, so a handler can call back into
    /// this object without deadlocking. Macro, media pool and SuperSource changes raise no event
    /// here.
    /// </summary>
    public event EventHandler<AtemClientEvent>? Updates;

    /// <summary>
    /// Guards every mutable field, including _zustand, the lists and the stream, recording and
    /// macro status records.
    /// </summary>
    private readonly object _schloss = new();
    /// <summary>
    /// Holds the cameras, the fixed sources and the three aux outputs as selectable inputs. Their
    /// ids do not overlap: 1–8, 0, 1000, 3010, 6000 and 8001–8003.
    /// </summary>
    private readonly List<SwitcherInput> _switcherEingaenge = new();
    private readonly List<SwitcherAuxOutput> _auxAusgaenge = new();
    /// <summary>
    /// Keyed by Index. RecordSuperSourceMacroAsync replaces an entry with the same Index rather
    /// than adding a duplicate.
    /// </summary>
    private readonly List<SwitcherMacro> _macros = new();

    /// <summary>Jeder Name, der an den Mischer ging — auch ein zurückgewiesener.</summary>
    public List<(long EingangId, bool Lang, string Name)> GesendeteNamen { get; } = new();

    /// <summary>Die Zeit der Aufnahme- und Stream-Uhr. Im Test von Hand weiterstellbar.</summary>
    public TimeProvider Zeit { get; init; } = TimeProvider.System;

    /// <summary>Laufwerke, auf die die Aufnahme laufen kann. Muss mindestens eines haben.</summary>
    public IReadOnlyList<string> Datentraeger { get; init; } = new[] { "Disk 1" };

    /// <summary>Wie viele Sekunden auf dem Datentraeger freibleiben.</summary>
    public int FreieAufnahmesekunden { get; init; } = 3600;

    /// <summary>
    /// Schaltet Streaming am Geraet ab.
    /// Die Abfragen werfen dann <see cref="AtemClientException.FeatureUnavailable(string)"/>.
    /// </summary>
    public bool OhneStreaming { get; init; }

    /// <summary>Wie <see cref="OhneStreaming"/>, für die Aufnahme.</summary>
    public bool OhneAufnahme { get; init; }

    /// <summary>
    /// Weist den nächsten Befehl mit dieser Ausnahme ab.
    /// </summary>
    public AtemClientException? StreamBefehlAblehnen { get; set; }
    /// <summary>
    /// Works like StreamBefehlAblehnen but for recording settings, start and stop. It is cleared as
    /// soon as one command has consumed it.
    /// </summary>
    public AtemClientException? AufnahmeBefehlAblehnen { get; set; }

    /// <summary>Was in die Übertragung geschrieben wurde, zum Nachsehen.</summary>
    public List<string> GesendeteStreamBefehle { get; } = new();
    /// <summary>
    /// Each entry ("einstellungen", "start" or "stop") is added before the rejection check, so
    /// rejected commands show up here as well.
    /// </summary>
    public List<string> GesendeteAufnahmeBefehle { get; } = new();

    /// <summary>
    /// The streaming settings after construction and after each DisconnectAsync.
    /// </summary>
    private static StreamingSettings StandardStream() => new()
    {
        ServiceName = "Custom RTMP",
        Url = "rtmp://beispiel.invalid/live",
    };

    /// <summary>
    /// The recording settings after construction and after each DisconnectAsync. Only
    /// FilenamePrefix is set.
    /// </summary>
    private static RecordingSettings StandardAufnahme() => new()
    {
        FilenamePrefix = "ATEM",
    };

    /// <summary>
    /// Stream state. The stored status never carries the live duration; StreamStatusJetzt computes
    /// it from _streamBeginn on every read.
    /// </summary>
    private StreamingSettings _streamEinstellungen = StandardStream();
    private StreamingStatus _streamStatus = new();
    /// <summary>
    /// Non-null while a stream counts as running, and used as the starting point of
    /// DurationSeconds.
    /// </summary>
    private DateTimeOffset? _streamBeginn;
    private RecordingSettings _aufnahmeEinstellungen = StandardAufnahme();
    private RecordingStatus _aufnahmeStatus = new();
    /// <summary>
    /// The recording equivalent of _streamBeginn. It also feeds RemainingSeconds.
    /// </summary>
    private DateTimeOffset? _aufnahmeBeginn;

    public Task<StreamingSettings> FetchStreamingSettingsAsync()
    {
        // The connection and feature checks run before the lock is taken, so an unavailable
        // feature never blocks on _schloss.
        PruefeStreamMoeglich();
        lock (_schloss) return Task.FromResult(_streamEinstellungen);
    }

    public Task SetStreamingSettingsAsync(StreamingSettings settings)
    {
        // If PruefeFuerGeraet below throws, the command is neither logged nor counted against
        // StreamBefehlAblehnen.
        PruefeStreamMoeglich();
        // Das ist der Test: was für ein schlichtes Gerät nicht taugt, kommt gar nicht erst an.
        settings.PruefeFuerGeraet();
        lock (_schloss)
        {
            GesendeteStreamBefehle.Add("einstellungen");
            // Placed after logging and before the assignment, so a rejected command is visible in
            // GesendeteStreamBefehle while the stored settings stay as they were.
            NimmStreamBefehlAb();
            _streamEinstellungen = settings;
        }
        // Raised only when the settings were actually stored. Every throw above leaves this line
        // unreached.
        Updates?.Invoke(this, new AtemClientEvent.StreamingSettingsChanged());
        return Task.CompletedTask;
    }

    public Task<StreamingStatus> FetchStreamingStatusAsync()
    {
        PruefeStreamMoeglich();
        // The status is built fresh on every read, so two reads a minute apart under a moving
        // clock differ by 60 in DurationSeconds.
        lock (_schloss) return Task.FromResult(StreamStatusJetzt());
    }

    public Task StartStreamingAsync()
    {
        PruefeStreamMoeglich();
        StreamingStatus status;
        lock (_schloss)
        {
            GesendeteStreamBefehle.Add("start");
            // The one-shot rejection wins over the state check. A queued rejection is thrown even
            // when the stream is already active.
            NimmStreamBefehlAb();
            // Start is accepted only from Idle. Any other state, including one set by
            // StreamZustandSetzen, makes the command fail.
            if (_streamStatus.State != MediaTransportState.Idle)
                throw AtemClientException.OperationFailed("Streaming starten", unchecked((int)0x80004005));
            _streamBeginn = Zeit.GetUtcNow();
            // A new start clears any error left by StreamZustandSetzen.
            _streamStatus = _streamStatus with { State = MediaTransportState.Active, Error = StreamingError.None };
            status = StreamStatusJetzt();
        }
        Updates?.Invoke(this, new AtemClientEvent.StreamingStatusChanged(status));
        return Task.CompletedTask;
    }

    public Task StopStreamingAsync()
    {
        PruefeStreamMoeglich();
        StreamingStatus status;
        lock (_schloss)
        {
            GesendeteStreamBefehle.Add("stop");
            NimmStreamBefehlAb();
            // Stop is refused only when the state is Idle. Active and any other state set by hand
            // can be stopped.
            if (_streamStatus.State == MediaTransportState.Idle)
                throw AtemClientException.OperationFailed("Streaming stoppen", unchecked((int)0x80004005));
            // Clearing the start time makes StreamStatusJetzt report a duration of 0 from now on.
            _streamBeginn = null;
            _streamStatus = _streamStatus with { State = MediaTransportState.Idle };
            status = StreamStatusJetzt();
        }
        Updates?.Invoke(this, new AtemClientEvent.StreamingStatusChanged(status));
        return Task.CompletedTask;
    }

    public Task<RecordingSettings> FetchRecordingSettingsAsync()
    {
        PruefeAufnahmeMoeglich();
        // TargetDiskNames always comes from Datentraeger, not from stored settings, so disks
        // passed to SetRecordingSettingsAsync never show up on read.
        lock (_schloss) return Task.FromResult(_aufnahmeEinstellungen with
        {
            TargetDiskNames = Datentraeger.ToArray(),
        });
    }

    /// <summary>
    /// Keeps only FilenamePrefix. If settings with prefix "Show" and some disk names are sent, a
    /// later read returns prefix "Show" with the disks from Datentraeger.
    /// </summary>
    public Task SetRecordingSettingsAsync(RecordingSettings settings)
    {
        PruefeAufnahmeMoeglich();
        lock (_schloss)
        {
            GesendeteAufnahmeBefehle.Add("einstellungen");
            NimmAufnahmeBefehlAb();
            // Nur den Namen merken.
            _aufnahmeEinstellungen = new RecordingSettings { FilenamePrefix = settings.FilenamePrefix };
        }
        Updates?.Invoke(this, new AtemClientEvent.RecordingSettingsChanged());
        return Task.CompletedTask;
    }

    public Task<RecordingStatus> FetchRecordingStatusAsync()
    {
        PruefeAufnahmeMoeglich();
        // Adds the live DurationSeconds and RemainingSeconds through AufnahmeStatusJetzt.
        lock (_schloss) return Task.FromResult(AufnahmeStatusJetzt());
    }

    public Task StartRecordingAsync()
    {
        PruefeAufnahmeMoeglich();
        RecordingStatus status;
        lock (_schloss)
        {
            GesendeteAufnahmeBefehle.Add("start");
            NimmAufnahmeBefehlAb();
            // Same rule as for streaming: recording starts only from Idle.
            if (_aufnahmeStatus.State != MediaTransportState.Idle)
                throw AtemClientException.OperationFailed("Aufnahme starten", unchecked((int)0x80004005));
            _aufnahmeBeginn = Zeit.GetUtcNow();
            // Starting clears an earlier RecordingError and sets the clock base for duration and
            // remaining time.
            _aufnahmeStatus = _aufnahmeStatus with { State = MediaTransportState.Active, Error = RecordingError.None };
            status = AufnahmeStatusJetzt();
        }
        Updates?.Invoke(this, new AtemClientEvent.RecordingStatusChanged(status));
        return Task.CompletedTask;
    }

    public Task StopRecordingAsync()
    {
        PruefeAufnahmeMoeglich();
        RecordingStatus status;
        lock (_schloss)
        {
            GesendeteAufnahmeBefehle.Add("stop");
            NimmAufnahmeBefehlAb();
            // Stopping is refused only from Idle.
            if (_aufnahmeStatus.State == MediaTransportState.Idle)
                throw AtemClientException.OperationFailed("Aufnahme stoppen", unchecked((int)0x80004005));
            _aufnahmeBeginn = null;
            _aufnahmeStatus = _aufnahmeStatus with { State = MediaTransportState.Idle };
            status = AufnahmeStatusJetzt();
        }
        Updates?.Invoke(this, new AtemClientEvent.RecordingStatusChanged(status));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Setzt den Medienlauf von Hand — wie es der Mischer selbst tut, etwa wenn ein Fehler eintritt.
    /// </summary>
    public void StreamZustandSetzen(MediaTransportState zustand, StreamingError fehler = StreamingError.None)
    {
        // Unlike the commands, this does not touch GesendeteStreamBefehle or StreamBefehlAblehnen,
        // and it accepts any transition.
        PruefeStreamMoeglich();
        StreamingStatus status;
        lock (_schloss)
        {
            // Idle and Unknown stop the clock. Any other state keeps an existing start time
            // through ??=, so Active, then an error state, then Active again keeps counting from
            // the first start.
            if (zustand == MediaTransportState.Idle || zustand == MediaTransportState.Unknown)
                _streamBeginn = null;
            else
                _streamBeginn ??= Zeit.GetUtcNow();
            _streamStatus = _streamStatus with { State = zustand, Error = fehler };
            status = StreamStatusJetzt();
        }
        Updates?.Invoke(this, new AtemClientEvent.StreamingStatusChanged(status));
    }

    /// <inheritdoc cref="StreamZustandSetzen"/>
    public void AufnahmeZustandSetzen(MediaTransportState zustand, RecordingError fehler = RecordingError.None)
    {
        // Recording counterpart of StreamZustandSetzen, with the same clock rules.
        PruefeAufnahmeMoeglich();
        RecordingStatus status;
        lock (_schloss)
        {
            // As for streaming: only Idle and Unknown reset the recording clock.
            if (zustand == MediaTransportState.Idle || zustand == MediaTransportState.Unknown)
                _aufnahmeBeginn = null;
            else
                _aufnahmeBeginn ??= Zeit.GetUtcNow();
            _aufnahmeStatus = _aufnahmeStatus with { State = zustand, Error = fehler };
            status = AufnahmeStatusJetzt();
        }
        Updates?.Invoke(this, new AtemClientEvent.RecordingStatusChanged(status));
    }

    /// <summary>Der Stand zu diesem Zeitpunkt — aus der Uhr, so wie der Mischer die Zeit selbst misst.</summary>
    private StreamingStatus StreamStatusJetzt()
    {
        // "with" makes a copy, so the stored _streamStatus keeps its DurationSeconds.
        return _streamStatus with { DurationSeconds = _streamBeginn is { } b ? Gelaufen(b) : 0 };
    }

    /// <summary>
    /// Remaining time is the free seconds minus the elapsed seconds, never below 0. With 3600 free,
    /// 600 s elapsed gives 3000, and 4000 s elapsed gives 0.
    /// </summary>
    private RecordingStatus AufnahmeStatusJetzt()
    {
        var dauer = _aufnahmeBeginn is { } b ? Gelaufen(b) : 0;
        return _aufnahmeStatus with
        {
            DurationSeconds = dauer,
            RemainingSeconds = Math.Max(0, FreieAufnahmesekunden - dauer),
        };
    }

    /// <summary>
    /// Whole seconds, truncated, and clamped to 0 if the TimeProvider is set back behind the start.
    /// For example, 90.9 s becomes 90.
    /// </summary>
    private int Gelaufen(DateTimeOffset beginn) =>
        (int)Math.Max(0, (Zeit.GetUtcNow() - beginn).TotalSeconds);

    /// <summary>
    /// Connection is checked first, so a disconnected object throws NotConnected even when
    /// OhneStreaming is set.
    /// </summary>
    private void PruefeStreamMoeglich()
    {
        PruefeVerbunden();
        if (OhneStreaming)
            throw AtemClientException.FeatureUnavailable("Streaming");
    }

    /// <summary>
    /// Same order as for streaming: NotConnected takes precedence over
    /// FeatureUnavailable("Aufnahme").
    /// </summary>
    private void PruefeAufnahmeMoeglich()
    {
        PruefeVerbunden();
        if (OhneAufnahme)
            throw AtemClientException.FeatureUnavailable("Aufnahme");
    }

    /// <summary>
    /// Reads, clears and throws the queued exception. Only one command is rejected, and the next
    /// one passes unless a test sets the property again. Callers hold _schloss.
    /// </summary>
    private void NimmStreamBefehlAb()
    {
        var ablehnung = StreamBefehlAblehnen;
        if (ablehnung is null) return;
        StreamBefehlAblehnen = null;
        throw ablehnung;
    }

    /// <summary>
    /// Recording counterpart of NimmStreamBefehlAb. It is also called with _schloss held.
    /// </summary>
    private void NimmAufnahmeBefehlAb()
    {
        var ablehnung = AufnahmeBefehlAblehnen;
        if (ablehnung is null) return;
        AufnahmeBefehlAblehnen = null;
        throw ablehnung;
    }

    /// <summary>
    /// Connecting and Disconnected both count as not connected.
    /// </summary>
    private void PruefeVerbunden()
    {
        if (ConnectionState is not SwitcherConnectionState.Connected)
            throw AtemClientException.NotConnected();
    }

    /// <summary>
    /// Only the assignment runs under the lock. The event follows after release so handlers can
    /// read ConnectionState.
    /// </summary>
    private void SetzeZustand(SwitcherConnectionState neu)
    {
        lock (_schloss) _zustand = neu;
        Updates?.Invoke(this, new AtemClientEvent.ConnectionStateChanged(neu));
    }

    /// <summary>
    /// Returns an array snapshot. Later changes to the list do not show up in a result already
    /// returned.
    /// </summary>
    public Task<IReadOnlyList<SwitcherInput>> FetchInputsAsync()
    {
        PruefeVerbunden();
        lock (_schloss) return Task.FromResult<IReadOnlyList<SwitcherInput>>(_switcherEingaenge.ToArray());
    }

    /// <summary>
    /// Both name setters share SetzeNamen and differ only in the lang flag recorded in
    /// GesendeteNamen.
    /// </summary>
    public Task SetLongNameAsync(long inputId, string name) => SetzeNamen(inputId, name, lang: true);

    public Task SetShortNameAsync(long inputId, string name) => SetzeNamen(inputId, name, lang: false);

    /// <summary>
    /// One-shot. It rejects the next name after that name has been logged, then clears itself.
    /// </summary>
    public AtemClientException? NamenAblehnen { get; set; }
    /// <summary>
    /// If set, name writes wait on this task after logging and before storing, so a test can keep a
    /// rename pending and look at the state in between.
    /// </summary>
    public Task? NamenBremse { get; set; }

    /// <summary>
    /// Validation, id check, logging and rejection run under the first lock. The optional wait runs
    /// with no lock held, and the write happens in a second lock.
    /// </summary>
    private async Task SetzeNamen(long inputId, string name, bool lang)
    {
        PruefeVerbunden();
        // Runs before the lock. If the validator throws, nothing is logged and nothing changes.
        var bereinigt = SwitcherLabelValidator.PruefeFuerGeraet(name, lang);
        lock (_schloss)
        {
            // The id must already be in the input list, which is empty before connecting and after
            // disconnecting.
            if (_switcherEingaenge.FindIndex(e => e.Id == inputId) < 0)
                throw AtemClientException.UnknownInput(inputId);
            // The cleaned name is logged even if NamenAblehnen rejects it on the next line.
            GesendeteNamen.Add((inputId, lang, bereinigt));
            if (NamenAblehnen is { } ablehnung)
            {
                NamenAblehnen = null;
                throw ablehnung;
            }
        }
        // Awaited outside the lock so other calls can proceed while the rename is held.
        if (NamenBremse is { } gate)
            await gate.ConfigureAwait(false);

        lock (_schloss)
        {
            // The index is looked up again because the list may have been rebuilt by
            // ResetAllInputNamesAsync while the task was waiting.
            var i = _switcherEingaenge.FindIndex(e => e.Id == inputId);
            _switcherEingaenge[i] = lang
                ? _switcherEingaenge[i] with { LongName = bereinigt }
                : _switcherEingaenge[i] with { ShortName = bereinigt };
        }
        // Raised only after the name was stored. A rejection or unknown id never reaches this
        // line.
        Updates?.Invoke(this, new AtemClientEvent.InputChanged(inputId));
    }

    /// <summary>
    /// Schreibt alle Eingangsnamen auf die Vorgabe zurück, als wäre der Mischer frisch eingeschaltet.
    ///
    /// Die Attrappe baut dazu ihre Eingangsliste aus <see cref="BaueEingaenge"/> und den Hilfsausgängen neu auf; auch die
    /// PGM/PVW-Markierungen kehren damit auf die Vorgabe zurück. Gemeldet wird die Zahl der Eingänge davor.
    /// </summary>
    public Task<int> ResetAllInputNamesAsync()
    {
        // Before the rebuild, the ids and count are captured so that one InputChanged event goes
        // out per input that existed before.
        PruefeVerbunden();
        int anzahl;
        List<long> geaendert;
        lock (_schloss)
        {
            geaendert = _switcherEingaenge.Select(e => e.Id).ToList();
            // This is the count before the rebuild. A freshly connected object has 12 base inputs
            // plus 3 aux outputs, so it returns 15.
            anzahl = _switcherEingaenge.Count;
            _switcherEingaenge.Clear();
            BaueEingaenge();
            // Aux entries are rebuilt from the current aux output list, not from BaueAusgaenge, so
            // aux names and their selected sources survive the reset.
            _switcherEingaenge.AddRange(_auxAusgaenge.Select(a => new SwitcherInput { Id = a.Id, LongName = a.LongName, ShortName = a.ShortName, PortType = SwitcherPortType.AuxOutput }));
        }
        foreach (var id in geaendert)
            Updates?.Invoke(this, new AtemClientEvent.InputChanged(id));
        return Task.FromResult(anzahl);
    }

    public Task<IReadOnlyList<SwitcherAuxOutput>> FetchAuxOutputsAsync()
    {
        PruefeVerbunden();
        lock (_schloss) return Task.FromResult<IReadOnlyList<SwitcherAuxOutput>>(_auxAusgaenge.ToArray());
    }

    /// <summary>
    /// Both ids are checked. The source can be any input, including one of the aux outputs
    /// themselves, because ids 8001–8003 are also in the input list.
    /// </summary>
    public Task SetAuxSourceAsync(long auxId, long sourceId)
    {
        PruefeVerbunden();
        lock (_schloss)
        {
            var index = _auxAusgaenge.FindIndex(a => a.Id == auxId);
            if (index < 0)
                throw AtemClientException.UnknownInput(auxId);
            if (!_switcherEingaenge.Exists(e => e.Id == sourceId))
                throw AtemClientException.UnknownInput(sourceId);
            _auxAusgaenge[index] = _auxAusgaenge[index] with { SourceId = sourceId };
        }
        // Reported as an input change under the aux id. There is no separate aux event.
        Updates?.Invoke(this, new AtemClientEvent.InputChanged(auxId));
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<SwitcherMacro>> FetchMacrosAsync()
    {
        PruefeVerbunden();
        lock (_schloss) return Task.FromResult<IReadOnlyList<SwitcherMacro>>(_macros.ToArray());
    }

    /// <summary>
    /// Returns the stored macro status. It changes only through RunMacroAsync, StopMacroAsync and
    /// SetMacroLoopAsync.
    /// </summary>
    public Task<MacroRunStatus> FetchMacroRunStatusAsync()
    {
        PruefeVerbunden();
        lock (_schloss) return Task.FromResult(_macroStatus);
    }

    public Task RunMacroAsync(uint index)
    {
        PruefeVerbunden();
        lock (_schloss)
        {
            // Only an existing macro that is marked valid can run. An index with no entry fails
            // the same way.
            if (!_macros.Any(m => m.Index == index && m.IsValid))
                throw AtemClientException.OperationFailed($"Macro {index}", unchecked((int)0x80004005));
            // Hier läuft er in einem Schritt; die Anzeige soll den Lauf dennoch zeigen.
            _macroStatus = _macroStatus with { IsRunning = true, RunningIndex = index };
        }
        return Task.CompletedTask;
    }

    public Task StopMacroAsync()
    {
        PruefeVerbunden();
        lock (_schloss)
            _macroStatus = _macroStatus with { IsRunning = false };
        return Task.CompletedTask;
    }

    public Task SetMacroLoopAsync(bool loop)
    {
        PruefeVerbunden();
        lock (_schloss)
            _macroStatus = _macroStatus with { IsLooping = loop };
        return Task.CompletedTask;
    }

    /// <summary>
    /// DisconnectAsync does not reset this status, so a running or looping flag carries over to the
    /// next connection.
    /// </summary>
    private MacroRunStatus _macroStatus = new();

    /// <summary>
    /// Starts as Disconnected, so every call that checks the connection fails until ConnectAsync
    /// has finished.
    /// </summary>
    private SwitcherConnectionState _zustand = new SwitcherConnectionState.Disconnected();

    public SwitcherConnectionState ConnectionState
    {
        get { lock (_schloss) return _zustand; }
    }

    /// <inheritdoc />
    public async Task<string> ConnectAsync(string host, CancellationToken abbruch = default)
    {
        // Connecting is reported before the optional delay. If the token cancels the delay, the
        // exception propagates and the state stays Connecting with the old lists in place.
        SetzeZustand(new SwitcherConnectionState.Connecting());
        if (Verzoegerung > TimeSpan.Zero)
            await Task.Delay(Verzoegerung, abbruch);

        // The lists are cleared first so that repeated connects do not duplicate entries. Base
        // inputs are built before the aux outputs, so aux entries follow them in the input list.
        lock (_schloss)
        {
            _switcherEingaenge.Clear();
            _auxAusgaenge.Clear();
            _macros.Clear();
            BaueEingaenge();
            BaueAusgaenge();
            BaueMacros();
            // Multiviews and media pool slots are not built here. Their lists are filled lazily on
            // first access.
            _superSource = BaueSuperSource();
        }

        // Connected is reported only after all lists are filled, so a handler that fetches on this
        // event sees complete data.
        SetzeZustand(new SwitcherConnectionState.Connected());
        return ProductName;
    }

    /// <inheritdoc />
    public Task DisconnectAsync()
    {
        // Clears the switcher data and restores the stream and recording defaults. Test hooks such
        // as the rejection properties and the sent-command lists are kept.
        lock (_schloss)
        {
            _switcherEingaenge.Clear();
            _auxAusgaenge.Clear();
            _macros.Clear();
            _plaetze.Clear();
            _multiviews.Clear();
            // A blank SuperSource with no boxes until the next connect rebuilds it with
            // BaueSuperSource.
            _superSource = new SuperSourceState();
            _streamEinstellungen = StandardStream();
            _streamStatus = new StreamingStatus();
            _streamBeginn = null;
            _aufnahmeEinstellungen = StandardAufnahme();
            _aufnahmeStatus = new RecordingStatus();
            _aufnahmeBeginn = null;
        }
        SetzeZustand(new SwitcherConnectionState.Disconnected());
        return Task.CompletedTask;
    }

    // Die Multiviews werden beim ersten Zugriff angelegt.
    private readonly List<MultiviewStand> _multiviews = new();

    /// <summary>
    /// Built lazily under the lock, so concurrent first calls create the two multiviews only once.
    /// </summary>
    public Task<IReadOnlyList<MultiviewStand>> FetchMultiviewsAsync()
    {
        PruefeVerbunden();
        lock (_schloss)
        {
            if (_multiviews.Count == 0)
                BaueMultiviews();
            return Task.FromResult<IReadOnlyList<MultiviewStand>>(_multiviews.ToArray());
        }
    }

    /// <summary>
    /// The program and preview windows reject a new source. The throw happens inside AmMultiview's
    /// lock before the assignment, so nothing changes and no event is raised.
    /// </summary>
    public Task SetMultiviewWindowSourceAsync(int multiviewIndex, int windowIndex, long inputId) =>
        AmFenster(multiviewIndex, windowIndex, fenster => fenster.IstProgrammOderVorschau
            ? throw AtemClientException.OperationFailed("Programm- und Vorschaufenster sind vom Mischer fest belegt.")
            : fenster with { QuelleId = inputId });

    /// <summary>
    /// All three overlay flags are replaced together. There is no per-flag update.
    /// </summary>
    public Task SetMultiviewWindowOverlaysAsync(
        int multiviewIndex, int windowIndex, bool showSafeArea, bool showAudioMeter, bool showLabel) =>
        AmFenster(multiviewIndex, windowIndex, fenster => fenster with
        {
            ZeigtBildrandmarkierungen = showSafeArea,
            ZeigtPegel = showAudioMeter,
            ZeigtNamen = showLabel,
        });

    public Task SetMultiviewStyleAsync(int multiviewIndex, Multiviewaufteilung aufteilung) =>
        AmMultiview(multiviewIndex, stand => stand with { Aufteilung = aufteilung });

    public Task SetMultiviewProgramPreviewSwappedAsync(int multiviewIndex, bool swapped) =>
        AmMultiview(multiviewIndex, stand => stand with { ProgrammVorschauGetauscht = swapped });

    public Task SetMultiviewWindowBorderAsync(int multiviewIndex, int windowIndex, bool visible) =>
        AmFenster(multiviewIndex, windowIndex, fenster => fenster with { ZeigtRand = visible });

    /// <summary>
    /// Aus turns the markers off but keeps the previous Markierung, so switching them back on
    /// without a type shows the last one used.
    /// </summary>
    public Task SetMultiviewWindowSafeAreaTypeAsync(
        int multiviewIndex, int windowIndex, Bildrandmarkierung markierung) =>
        AmFenster(multiviewIndex, windowIndex, fenster => markierung == Bildrandmarkierung.Aus
            ? fenster with { ZeigtBildrandmarkierungen = false }
            : fenster with { ZeigtBildrandmarkierungen = true, Markierung = markierung });

    public Task SetMultiviewBorderColorAsync(int multiviewIndex, Randfarbe farbe) =>
        AmMultiview(multiviewIndex, stand => stand with { Randfarbe = farbe });

    public Task SetMultiviewAudioMeterOpacityAsync(int multiviewIndex, double opacity) =>
        AmMultiview(multiviewIndex, stand => stand with { Pegeldeckkraft = opacity });

    /// <summary>
    /// Builds the multiviews if needed, checks the index and replaces the whole MultiviewStand with
    /// the result of aendere. An index outside 0–1 throws FeatureUnavailable.
    /// </summary>
    private Task AmMultiview(int nummer, Func<MultiviewStand, MultiviewStand> aendere)
    {
        PruefeVerbunden();
        lock (_schloss)
        {
            if (_multiviews.Count == 0)
                BaueMultiviews();
            if (nummer < 0 || nummer >= _multiviews.Count)
                throw AtemClientException.FeatureUnavailable("diesen Multiview");
            _multiviews[nummer] = aendere(_multiviews[nummer]);
        }
        // A single MultiviewChanged per change, raised after the lock, including for window-level
        // changes.
        Updates?.Invoke(this, new AtemClientEvent.MultiviewChanged(nummer));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies the window list, swaps in the changed window and returns a new stand. AmMultiview
    /// stores that stand.
    /// </summary>
    private Task AmFenster(int nummer, int fensternummer, Func<MultiviewFenster, MultiviewFenster> aendere) =>
        AmMultiview(nummer, stand =>
        {
            if (fensternummer < 0 || fensternummer >= stand.Fenster.Count)
                throw AtemClientException.OperationFailed($"Dieses Multiview-Fenster gibt es nicht ({fensternummer + 1}).");
            var fenster = stand.Fenster.ToList();
            fenster[fensternummer] = aendere(fenster[fensternummer]);
            return stand with { Fenster = fenster };
        });

    /// <summary>
    /// Two multiviews with 16 windows each. Windows 0 and 1 are fixed, and the rest cycle through
    /// cameras 1–8.
    /// </summary>
    private void BaueMultiviews()
    {
        _multiviews.Clear();
        for (var nummer = 0; nummer < 2; nummer++)
        {
            var fenster = new List<MultiviewFenster>();
            for (var f = 0; f < 16; f++)
            {
                // Die ersten beiden Fenster sind die festen Programm- und Vorschaufenster (10010/10011),
                // die übrigen zeigen der Reihe nach die Kameras.
                var programmOderVorschau = f <= 1;
                fenster.Add(new MultiviewFenster
                {
                    Nummer = f,
                    QuelleId = programmOderVorschau ? (f == 0 ? 10010 : 10011) : (f - 2) % 8 + 1,
                    ZeigtNamen = true,
                    ZeigtPegel = programmOderVorschau,
                    ZeigtBildrandmarkierungen = false,
                    ZeigtRand = false,
                    Markierung = Bildrandmarkierung.Auf16zu9,
                    KannPegel = true,
                    KannBildrandmarkierungen = !programmOderVorschau,
                    KannNamen = true,
                    IstProgrammOderVorschau = programmOderVorschau,
                });
            }
            _multiviews.Add(new MultiviewStand
            {
                Nummer = nummer,
                Fenster = fenster,
                Aufteilung = Multiviewaufteilung.GrossOben,
                KannProgrammVorschauTauschen = true,
                KannPegelDeckkraft = true,
            });
        }
    }

    /// <summary>
    /// The 20 slots are created lazily on first access. The frame size reported is always
    /// 1920×1080.
    /// </summary>
    public Task<MediaPoolInfo> FetchMediaPoolAsync()
    {
        PruefeVerbunden();
        lock (_schloss)
        {
            if (_plaetze.Count == 0)
                BauePlaetze();
            return Task.FromResult(new MediaPoolInfo
            {
                FrameWidth = 1920,
                FrameHeight = 1080,
                Slots = _plaetze.ToArray(),
            });
        }
    }

    public Task UploadStillAsync(int slotIndex, string name, StillBild bild)
    {
        PruefeVerbunden();
        // The image length is checked before the lock. The message names the actual and the
        // expected byte counts from StillBild.
        if (!bild.IstHeil)
            throw AtemClientException.OperationFailed($"Das Bild hat {bild.Argb.Length} Bytes statt {bild.ErwarteteBytes}.");
        lock (_schloss)
        {
            if (_plaetze.Count == 0)
                BauePlaetze();
            // The range is 0–19. The message counts from 1, so index 20 is reported as (21).
            if (slotIndex < 0 || slotIndex >= _plaetze.Count)
                throw AtemClientException.OperationFailed($"Diesen Platz im Media Pool gibt es nicht ({slotIndex + 1}).");
            // Only the valid flag and the name are stored. The pixel data of bild is not kept.
            _plaetze[slotIndex] = _plaetze[slotIndex] with { IsValid = true, Name = name };
        }
        return Task.CompletedTask;
    }

    public Task SetMediaPlayerStillAsync(int playerIndex, int slotIndex)
    {
        PruefeVerbunden();
        // Only players 0 and 1 are accepted. Nothing is stored, so the selection has no visible
        // effect on later reads.
        if (playerIndex < 0 || playerIndex >= 2)
            throw AtemClientException.FeatureUnavailable("diesen Media Player");
        return Task.CompletedTask;
    }

    private void BauePlaetze()
    {
        _plaetze.Clear();
        // Slots 0 and 1 start filled as "Bild 1" and "Bild 2". Slots 2–19 are empty and invalid.
        for (var i = 0; i < 20; i++)
            _plaetze.Add(new MediaPoolSlot { Index = i, IsValid = i < 2, Name = i < 2 ? $"Bild {i + 1}" : "" });
    }

    private readonly List<MediaPoolSlot> _plaetze = new();

    /// <inheritdoc />
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Only indexes 0 and 1 exist after connecting. Both are valid, so RunMacroAsync accepts
    /// exactly these two until more are recorded.
    /// </summary>
    private void BaueMacros()
    {
        _macros.Add(new SwitcherMacro { Index = 0, Name = "Aufbau", Description = "Kameras auf den Multiview", IsValid = true });
        _macros.Add(new SwitcherMacro { Index = 1, Name = "Vier Fenster", Description = "SuperSource auf vier", IsValid = true });
    }

    private void BaueAusgaenge()
    {
        // Die Hilfsausgaenge fuehrt der Mischer ab Id 8001.
        for (var i = 1; i <= 3; i++)
        {
            // Ids run 8001, 8002, 8003. Aux i starts out showing camera i, so aux 1 shows input 1.
            var id = 8001 + i - 1;
            _auxAusgaenge.Add(new SwitcherAuxOutput { Id = id, LongName = $"Aux {i}", ShortName = $"Aux{i}", SourceId = i });
            // Jeder Hilfsausgang ist zugleich als Quelle wählbar.
            _switcherEingaenge.Add(new SwitcherInput { Id = id, LongName = $"Aux {i}", ShortName = $"Aux{i}", PortType = SwitcherPortType.AuxOutput });
        }
    }

    /// <summary>
    /// Cameras 1–8 are built with camera 1 on program and camera 2 on preview, followed by the
    /// fixed sources black, bars, media player and SuperSource.
    /// </summary>
    private void BaueEingaenge()
    {
        for (var i = 1; i <= 8; i++)
        {
            _switcherEingaenge.Add(new SwitcherInput
            {
                Id = i,
                LongName = $"Kamera {i}",
                ShortName = $"Kam{i}",
                PortType = SwitcherPortType.External,
                IsProgramTallied = i == 1, IsPreviewTallied = i == 2,
            });
        }
        _switcherEingaenge.Add(new SwitcherInput { Id = 0, LongName = "Schwarz", ShortName = "Blk", PortType = SwitcherPortType.Black });
        _switcherEingaenge.Add(new SwitcherInput { Id = 1000, LongName = "Farbbalken", ShortName = "Bars", PortType = SwitcherPortType.ColorBars });
        _switcherEingaenge.Add(new SwitcherInput { Id = 3010, LongName = "Media Player 1", ShortName = "MP1", PortType = SwitcherPortType.MediaPlayerFill });
        _switcherEingaenge.Add(new SwitcherInput { Id = 6000, LongName = "SuperSource", ShortName = "SSrc", PortType = SwitcherPortType.SuperSource });
    }

    /// <summary>Die SuperSource nach dem Verbinden: vier Boxen mit den ersten vier Kameras, zwei davon aufgeschaltet.</summary>
    private static SuperSourceState BaueSuperSource() => new()
    {
        Index = 0,
        InputId = 6000,
        FillInputId = 1000, // Farbbalken
        Boxes = new[]
        {
            new SuperSourceBoxState { Index = 0, Enabled = true, InputId = 1, PositionX = -8, PositionY = 4.5, Size = 0.5 },
            new SuperSourceBoxState { Index = 1, Enabled = true, InputId = 2, PositionX = 8, PositionY = 4.5, Size = 0.5 },
            new SuperSourceBoxState { Index = 2, Enabled = false, InputId = 3, PositionX = -8, PositionY = -4.5, Size = 0.5 },
            new SuperSourceBoxState { Index = 3, Enabled = false, InputId = 4, PositionX = 8, PositionY = -4.5, Size = 0.5 },
        },
    };

    /// <summary>
    /// Stays blank until ConnectAsync replaces it with BaueSuperSource.
    /// </summary>
    private SuperSourceState _superSource = new();

    public Task<IReadOnlyList<SuperSourceState>> FetchSuperSourcesAsync()
    {
        PruefeVerbunden();
        // Always a one-element list, because this object models exactly one SuperSource.
        lock (_schloss) return Task.FromResult<IReadOnlyList<SuperSourceState>>([_superSource]);
    }

    /// <summary>
    /// Only index 0 exists. A fillInputId of 0 or below keeps the current fill, so passing 0 leaves
    /// it at 1000.
    /// </summary>
    public Task SetSuperSourceArtAsync(long fillInputId, long cutInputId, bool foreground, bool preMultiplied, int superSourceIndex)
    {
        PruefeVerbunden();
        if (superSourceIndex != 0)
            throw AtemClientException.FeatureUnavailable("einen zweiten SuperSource");
        lock (_schloss)
        {
            _superSource = _superSource with
            {
                FillInputId = fillInputId > 0 ? fillInputId : _superSource.FillInputId,
                ArtIsForeground = foreground,
            };
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Merges partial box specs into the current boxes. A null field keeps the old value, and an
    /// index that is not among the four boxes is skipped.
    /// </summary>
    public Task ApplySuperSourceBoxesAsync(
        IReadOnlyList<SuperSourceBoxSpec> boxes, long? fillInputId, int superSourceIndex)
    {
        PruefeVerbunden();
        if (superSourceIndex != 0)
            throw AtemClientException.FeatureUnavailable("einen zweiten SuperSource");
        lock (_schloss)
        {
            var vorhandene = _superSource.Boxes.ToList();
            foreach (var wunsch in boxes)
            {
                var i = vorhandene.FindIndex(f => f.Index == wunsch.Index);
                if (i < 0) continue; // eine Box, die es nicht gibt

                var alt = vorhandene[i];
                // Example: a spec for index 2 with only Enabled = true turns box 2 on and keeps
                // its input 3, position (−8, −4.5) and size 0.5.
                vorhandene[i] = alt with
                {
                    Enabled = wunsch.Enabled ?? alt.Enabled,
                    InputId = wunsch.InputId ?? alt.InputId,
                    PositionX = wunsch.PositionX ?? alt.PositionX,
                    PositionY = wunsch.PositionY ?? alt.PositionY,
                    Size = wunsch.Size ?? alt.Size,
                    Cropped = wunsch.Cropped ?? alt.Cropped,
                    CropLeft = wunsch.CropLeft ?? alt.CropLeft,
                    CropRight = wunsch.CropRight ?? alt.CropRight,
                    CropTop = wunsch.CropTop ?? alt.CropTop,
                    CropBottom = wunsch.CropBottom ?? alt.CropBottom,
                };
            }
            _superSource = _superSource with
            {
                Boxes = vorhandene,
                FillInputId = fillInputId ?? _superSource.FillInputId,
            };
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Legt den Macro an oder ersetzt ihn am selben Platz und stellt die SuperSource auf den Stand
    /// seines letzten Schritts.
    /// </summary>
    public Task RecordSuperSourceMacroAsync(
        uint macroIndex, string name, string description,
        int superSourceIndex, IReadOnlyList<SuperSourceRecordingStep> steps)
    {
        // The macro is stored first, as a new entry or in place of one with the same index. Then
        // the SuperSource moves to the state of the last step.
        PruefeVerbunden();
        lock (_schloss)
        {
            var macro = new SwitcherMacro
            {
                Index = macroIndex,
                Name = name,
                Description = description,
                IsValid = true,
            };
            // Replacing in place keeps the list free of duplicate indexes, so RunMacroAsync finds
            // one entry per index.
            var bestehend = _macros.FindIndex(m => m.Index == macroIndex);
            if (bestehend < 0) _macros.Add(macro);
            else _macros[bestehend] = macro;
        }

        // Nach der Aufnahme steht die SuperSource auf dem Stand des letzten Schritts.
        var endzustand = steps.LastOrDefault();
        // Only the last step is applied and the earlier ones are ignored. With no steps, the
        // SuperSource is left unchanged. The index check in ApplySuperSourceBoxesAsync runs after
        // the macro was stored, so a superSourceIndex other than 0 throws with the macro already
        // recorded.
        return endzustand is null
            ? Task.CompletedTask
            : ApplySuperSourceBoxesAsync(endzustand.Boxes, endzustand.FillInputId, superSourceIndex);
    }
}
