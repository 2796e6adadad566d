/*
 * An in-memory switcher that answers the IAtemClient calls by rewriting one immutable ArbeitsStand
 * record instead of talking to a device. Each changing call first checks the connection, builds a
 * replacement record under _schloss and swaps it into _inhalt, then, outside the lock, raises
 * Updates and hands the current state to BeiAenderung through Fertig and Melde. Streaming and
 * recording live in separate fields beside the record; they are reset whenever a saved state is
 * loaded or the equipment changes, and their durations are derived from the injected TimeProvider.
 * LeererStand and its two helpers build the factory state, while Uebernehmen and
 * AusstattungWechseln replace the whole record. Apart from connecting, disconnecting and
 * disposing, every Fetch and Set call throws NotConnected until ConnectAsync has run.
 */
using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.Modelle;
using ATEMcontrol.Kern.SuperSource;

namespace ATEMcontrol.Kern.Simulator;

/// <summary>
/// Ein ganzer Mischer, den es gar nicht gibt — nur im Speicher.
///
/// Er ist nicht zum Testen da, sondern zum <b>Arbeiten</b>: Wer den SuperSource oder die Ansichten
/// eines Mischers vorbereiten will, braucht dafür kein echtes Gerät.
///
/// <para>
/// Er nimmt am Vertrag von <see cref="IAtemClient"/> teil und an nichts sonst: Er schiebt nichts in
/// den Pufferspeicher und hat keine Macros.
/// </para>
///
/// <para>
/// Der Stand liegt in einem einzigen unveränderlichen Record. Jede Änderung baut einen neuen und
/// ersetzt ihn in einem Rutsch unter <c>lock</c> — so sieht nie einer einen halbfertigen Zwischenstand.
/// Ob er aufgeschrieben wird, entscheidet nicht er, sondern wer <see cref="BeiAenderung"/> setzt.
/// </para>
/// </summary>
public sealed class SimulierterAtem : IAtemClient, IAsyncDisposable
{
    /// <summary>
    /// Clock used only for the start times and elapsed seconds of streaming and recording. A caller
    /// can pass its own TimeProvider so those durations can be controlled.
    /// </summary>
    private readonly TimeProvider _zeit;
    /// <summary>
    /// Guards _inhalt, _zustand and the streaming and recording fields. Events and BeiAenderung are
    /// always raised after the lock is released, so handlers never run while it is held.
    /// </summary>
    private readonly object _schloss = new();

    /// <summary>
    /// Replaced as a whole and never modified in place. A reference taken earlier therefore stays a
    /// consistent snapshot, even after later changes.
    /// </summary>
    private ArbeitsStand _inhalt;
    /// <summary>
    /// Starts disconnected, so every connection check throws until ConnectAsync has been called.
    /// </summary>
    private SwitcherConnectionState _zustand = new SwitcherConnectionState.Disconnected();

    /// <summary>
    /// Streaming settings and status are kept outside ArbeitsStand, so they never reach
    /// BeiAenderung. _streamBeginn is null while idle, and the duration is computed when asked
    /// instead of being stored.
    /// </summary>
    private StreamingSettings _streamEinstellungen = new();
    private StreamingStatus _streamStatus = new();
    private DateTimeOffset? _streamBeginn;

    /// <summary>
    /// Same arrangement as for streaming. _aufnahmeBeginn is set only while a recording is running.
    /// </summary>
    private RecordingSettings _aufnahmeEinstellungen = new();
    private RecordingStatus _aufnahmeStatus = new();
    private DateTimeOffset? _aufnahmeBeginn;

    /// <summary>
    /// Fixed budget from which the remaining recording time counts down. After 600 s, 3000 s
    /// remain; after more than 3600 s, 0 is reported.
    /// </summary>
    private const int FreieAufnahmesekunden = 3600;

    /// <summary>
    /// Code passed with every rejected start or stop. unchecked is needed because the hex literal
    /// lies above int.MaxValue and has to wrap into a negative int.
    /// </summary>
    private const int AllgemeinerFehler = unchecked((int)0x80004005);

    /// <summary>
    /// Der gesamte Stand des Mischers — alles, was in einer Sicherung landen soll.
    /// </summary>
    public sealed record ArbeitsStand
    {
        /// <summary>
        /// This default is used only when a record is created without setting Ausstattung;
        /// LeererStand always sets it.
        /// </summary>
        public AtemAusstattung Ausstattung { get; init; } = AtemModelle.Ausstattung(AtemModelle.Voreinstellung);

        public IReadOnlyList<MultiviewStand> Multiviews { get; init; } = Array.Empty<MultiviewStand>();

        public IReadOnlyList<SuperSourceState> SuperSources { get; init; } = Array.Empty<SuperSourceState>();
    }

    /// <summary>
    /// The new simulator begins in the factory state of the given equipment and falls back to the
    /// system clock when no TimeProvider is passed.
    /// </summary>
    public SimulierterAtem(AtemAusstattung ausstattung, TimeProvider? zeit = null)
    {
        _inhalt = LeererStand(ausstattung);
        _zeit = zeit ?? TimeProvider.System;
    }

    /// <summary>Der Werkszustand einer Ausstattung: Standardansichten und Standardbelegung der SuperSources.</summary>
    public static ArbeitsStand LeererStand(AtemAusstattung ausstattung) => new()
    {
        Ausstattung = ausstattung,
        Multiviews = Enumerable.Range(0, ausstattung.MultiviewCount)
            .Select(n => Multiview(n, ausstattung))
            .ToList(),
        SuperSources = ausstattung.SuperSourceInputIds
            .Select((nummer, stelle) => SuperSource(stelle, nummer, ausstattung))
            .ToList(),
    };

    /// <summary>
    /// Die Ansicht, die der Werkszustand anlegt: zuerst Programm und Vorschau, danach die externen
    /// Eingänge.
    /// </summary>
    public static MultiviewStand Multiview(int nummer, AtemAusstattung ausstattung)
    {
        // Windows from position 2 on take the external inputs in list order.
        var quellen = ausstattung.ExterneEingaenge;
        // Every view gets exactly ten windows, numbered 0 to 9, whatever the equipment.
        var fenster = Enumerable.Range(0, 10).Select(stelle =>
        {
            bool programmOderVorschau = stelle < 2;
            // Windows 0 and 1 get source 0. With three external inputs, window 2 gets quellen[0]
            // and window 4 gets quellen[2], while windows 5 to 9 fall back to 0.
            long quelle = programmOderVorschau
                ? 0
                : stelle - 2 < quellen.Count ? quellen[stelle - 2].Id : 0;

            // Audio meters are on only for program and preview. Safe-area markings are offered
            // only on the other windows, with 16:9 preselected but not shown.
            return new MultiviewFenster
            {
                Nummer = stelle,
                QuelleId = quelle,
                ZeigtNamen = true,
                ZeigtPegel = programmOderVorschau,
                Markierung = Bildrandmarkierung.Auf16zu9,
                KannBildrandmarkierungen = !programmOderVorschau,
                IstProgrammOderVorschau = programmOderVorschau,
            };
        }).ToList();

        // Swapping program and preview and setting meter opacity are always allowed in the
        // simulator; style, colour and swap stay at the record's defaults.
        return new MultiviewStand
        {
            Nummer = nummer,
            Fenster = fenster,
            KannProgrammVorschauTauschen = true,
            KannPegelDeckkraft = true,
        };
    }

    /// <summary>Die Standardbelegung des SuperSource: Art hinter den Kästen, vier Kästen auf den Ecken.</summary>
    public static SuperSourceState SuperSource(int stelle, long inputId, AtemAusstattung ausstattung)
    {
        // The four boxes take the first four external inputs; with fewer inputs, the rest get
        // source 0.
        var quellen = ausstattung.ExterneEingaenge;
        (double X, double Y)[] ecken =
        [
            (-8, 4.5),
            (8, 4.5),
            (-8, -4.5),
            (8, -4.5),
        ];

        // The art input is the SuperSource input id at position stelle, with no fill and the art
        // behind the boxes. The four boxes sit at X = ±8 and Y = ±4.5 with size 0.5, all enabled.
        return new SuperSourceState
        {
            Index = stelle,
            InputId = inputId,
            FillInputId = 0,
            ArtIsForeground = false,
            Boxes = ecken.Select((ort, kasten) => new SuperSourceBoxState
            {
                Index = kasten,
                Enabled = true,
                InputId = kasten < quellen.Count ? quellen[kasten].Id : 0,
                Size = 0.5,
                PositionX = ort.X,
                PositionY = ort.Y,
            }).ToList(),
        };
    }

    /// <summary>
    /// Only the reference is read under the lock. Because the record is immutable, the caller can
    /// keep using it safely while newer states replace it.
    /// </summary>
    public ArbeitsStand Stand { get { lock (_schloss) return _inhalt; } }

    /// <summary>
    /// Reads through Stand, so it always reflects the equipment of the latest record.
    /// </summary>
    public AtemAusstattung Ausstattung => Stand.Ausstattung;

    /// <summary>
    /// Lädt einen gesicherten Stand — so kommt der Simulator dahin, wo er beim letzten Mal
    /// aufgehört hat, statt wieder bei null anzufangen. Die Oberflächen erfahren es über die
    /// üblichen Ereignisse, und der Stand wird <b>nicht</b> erneut gemeldet.
    /// </summary>
    public void Uebernehmen(ArbeitsStand gespeichert)
    {
        // The list is captured inside the lock, so the events below name exactly the views of the
        // state just loaded, even if another thread replaces _inhalt in between.
        IReadOnlyList<MultiviewStand> multiviews;
        lock (_schloss)
        {
            // The saved record is taken as it is, without any check against the equipment it
            // contains.
            _inhalt = gespeichert;
            multiviews = _inhalt.Multiviews;
            // Streaming und Aufnahme sind flüchtig — sie gehören nicht in die Sicherung.
            SetzeStreamUndAufnahmeZurueck();
        }
        // InputChanged with id 0 is raised for changes not tied to one input, followed by one
        // MultiviewChanged per loaded view. Melde is not called, so BeiAenderung is not triggered
        // by a load.
        Updates?.Invoke(this, new AtemClientEvent.InputChanged(0));
        foreach (var multiview in multiviews)
            Updates?.Invoke(this, new AtemClientEvent.MultiviewChanged(multiview.Nummer));
    }

    /// <summary>
    /// Wechselt auf eine <b>andere Ausstattung</b>. Eingänge, Aux-Ausgänge, Ansichten und SuperSources
    /// stammen aus dem Werkszustand der neuen Ausstattung; was der bisherige Stand davon schon
    /// eingestellt hatte und was noch passt, wird übernommen.
    /// </summary>
    public void AusstattungWechseln(AtemAusstattung neue)
    {
        IReadOnlyList<MultiviewStand> multiviews;
        lock (_schloss)
        {
            // The old state is captured once, so every merge step below compares against the same
            // snapshot.
            var alt = _inhalt;
            // The factory state of the new equipment decides which inputs, aux outputs, views and
            // SuperSources exist at all. Anything that exists only in the old state is dropped.
            var werk = LeererStand(neue);

            // Die Eingänge stammen aus dem Werkszustand des neuen Geräts — bis auf die Namen, die
            // der bisherige Stand schon vergeben hatte.
            var eingaenge = werk.Ausstattung.Inputs
                .Select(e =>
                {
                    // Inputs are matched by Id. A matching old input passes on only its two names;
                    // inputs new to this equipment keep their factory names.
                    var früher = alt.Ausstattung.Inputs.FirstOrDefault(f => f.Id == e.Id);
                    return früher is null ? e : e with { LongName = früher.LongName, ShortName = früher.ShortName };
                })
                .ToList();
            var auxOutputs = werk.Ausstattung.AuxOutputs
                .Select(a =>
                {
                    var früher = alt.Ausstattung.AuxOutputs.FirstOrDefault(f => f.Id == a.Id);
                    // Aux outputs keep their old names and their old SourceId when their Id still
                    // exists.
                    return früher is null ? a : a with { LongName = früher.LongName, ShortName = früher.ShortName, SourceId = früher.SourceId };
                })
                .ToList();

            // Ansichten und SuperSources werden übernommen; was auf die neue Ausstattung nicht mehr
            // passt, fällt auf den Werkszustand zurück.
            var vorhanden = eingaenge.Select(e => e.Id).ToHashSet();
            // Views are matched by Nummer. A view that is new on this equipment stays at its
            // factory state. vorhanden holds the input ids of the new equipment.
            var neueMultiviews = werk.Multiviews
                .Select(ansicht =>
                {
                    var frueher = alt.Multiviews.FirstOrDefault(f => f.Nummer == ansicht.Nummer);
                    if (frueher is null) return ansicht;

                    var fenster = ansicht.Fenster
                        .Select(f =>
                        {
                            // Windows are matched by Nummer inside the matched view; a window with
                            // no old counterpart keeps its factory settings.
                            var früher = frueher.Fenster.FirstOrDefault(a => a.Nummer == f.Nummer);
                            if (früher is null) return f;

                            // Die frühere Quelle bleibt nur, wenn es sie an der neuen Ausstattung gibt.
                            var quelle = !f.IstProgrammOderVorschau && vorhanden.Contains(früher.QuelleId)
                                ? früher.QuelleId
                                : f.QuelleId;
                            // Apart from the source, all overlay settings and the marking type are
                            // copied from the old window unconditionally.
                            return f with
                            {
                                QuelleId = quelle,
                                ZeigtPegel = früher.ZeigtPegel,
                                ZeigtBildrandmarkierungen = früher.ZeigtBildrandmarkierungen,
                                ZeigtNamen = früher.ZeigtNamen,
                                ZeigtRand = früher.ZeigtRand,
                                Markierung = früher.Markierung,
                            };
                        })
                        .ToList();
                    // Layout, swap, border colour and meter opacity carry over from the old view.
                    return ansicht with
                    {
                        Fenster = fenster,
                        Aufteilung = frueher.Aufteilung,
                        ProgrammVorschauGetauscht = frueher.ProgrammVorschauGetauscht,
                        Randfarbe = frueher.Randfarbe,
                        Pegeldeckkraft = frueher.Pegeldeckkraft,
                    };
                })
                .ToList();
            var supersources = werk.SuperSources
                .Select(q =>
                {
                    // SuperSources are matched by Index. The art input id always comes from the
                    // new factory state, and the boxes are taken over whole.
                    var frueher = alt.SuperSources.FirstOrDefault(f => f.Index == q.Index);
                    if (frueher is null) return q;
                    return q with
                    {
                        Boxes = frueher.Boxes,
                        ArtIsForeground = frueher.ArtIsForeground,
                        FillInputId = vorhanden.Contains(frueher.FillInputId) ? frueher.FillInputId : q.FillInputId,
                    };
                })
                .ToList();

            // Builds the final record from the new equipment with the merged inputs and aux
            // outputs. Every other equipment field comes from the new equipment.
            _inhalt = werk with
            {
                Ausstattung = werk.Ausstattung with { Inputs = eingaenge, AuxOutputs = auxOutputs },
                Multiviews = neueMultiviews,
                SuperSources = supersources,
            };
            // The merged list is kept so the events below name exactly these views.
            multiviews = neueMultiviews;
            // Streaming und Aufnahme sind flüchtig — wie bei Uebernehmen auch.
            SetzeStreamUndAufnahmeZurueck();
        }

        // The same events as after a load are raised. Unlike Uebernehmen, this is followed by
        // Melde, so the changed state reaches BeiAenderung.
        Updates?.Invoke(this, new AtemClientEvent.InputChanged(0));
        foreach (var multiview in multiviews)
            Updates?.Invoke(this, new AtemClientEvent.MultiviewChanged(multiview.Nummer));
        Melde(); // der veränderte Stand wird gemeldet, damit er gesichert werden kann.
    }

    // --- IAtemClient: Verbindung ---

    public SwitcherConnectionState ConnectionState { get { lock (_schloss) return _zustand; } }

    /// <summary>Verbindet sofort, gleich welcher Host genannt ist, und liefert den Modellnamen.</summary>
    public Task<string> ConnectAsync(string host, CancellationToken abbruch = default)
    {
        // Both host and abbruch are ignored, and the connection succeeds at once.
        string modell;
        lock (_schloss)
        {
            _zustand = new SwitcherConnectionState.Connected();
            modell = _inhalt.Ausstattung.ModellName;
        }
        // The state is read again through ConnectionState after the lock is released, so it is
        // passed on without holding _schloss. The following InputChanged(0) lets listeners reload
        // everything.
        Updates?.Invoke(this, new AtemClientEvent.ConnectionStateChanged(ConnectionState));
        Updates?.Invoke(this, new AtemClientEvent.InputChanged(0));
        return Task.FromResult(modell);
    }

    /// <summary>
    /// Only the connection state changes. The working state and any running stream or recording
    /// stay as they are, and the next call after this throws NotConnected.
    /// </summary>
    public Task DisconnectAsync()
    {
        lock (_schloss) _zustand = new SwitcherConnectionState.Disconnected();
        Updates?.Invoke(this, new AtemClientEvent.ConnectionStateChanged(ConnectionState));
        return Task.CompletedTask;
    }

    // --- Eingänge ---

    public Task<IReadOnlyList<SwitcherInput>> FetchInputsAsync()
    {
        PruefeVerbunden();
        // Returns the list held by the current record; a later change builds a new list and leaves
        // this one untouched.
        lock (_schloss) return Task.FromResult(Stand.Ausstattung.Inputs);
    }

    public Task SetLongNameAsync(long inputId, string name) => SetzeNamen(inputId, name, lang: true);

    public Task SetShortNameAsync(long inputId, string name) => SetzeNamen(inputId, name, lang: false);

    /// <summary>
    /// The shared worker behind both name setters; lang chooses between the long and the short
    /// name.
    /// </summary>
    private Task SetzeNamen(long inputId, string name, bool lang)
    {
        PruefeVerbunden();
        string sauber;
        SwitcherLabelValidationError? fehler;
        // Validation happens before the lock is taken. The validator returns the cleaned text and
        // an optional error, and only the cleaned text is stored.
        if (lang)
            (sauber, fehler) = SwitcherLabelValidator.ValidateLongName(name);
        else
            (sauber, fehler) = SwitcherLabelValidator.ValidateShortName(name);
        if (fehler is not null) throw AtemClientException.InvalidLabel(fehler);

        lock (_schloss)
        {
            // The existence check and the replacement run under the same lock, so they see the
            // same state.
            if (_inhalt.Ausstattung.Inputs.All(e => e.Id != inputId))
                throw AtemClientException.UnknownInput(inputId);

            _inhalt = MitEingaengen(_inhalt.Ausstattung.Inputs
                .Select(e => e.Id != inputId
                    ? e
                    : lang ? e with { LongName = sauber } : e with { ShortName = sauber })
                .ToList());
        }
        // Raises InputChanged for this one input, then reports the state through Melde.
        Fertig(new AtemClientEvent.InputChanged(inputId));
        return Task.CompletedTask;
    }

    public Task<int> ResetAllInputNamesAsync()
    {
        PruefeVerbunden();
        var geaendert = new List<long>();
        lock (_schloss)
        {
            // Jede Bezeichnung wird anhand der werksseitigen Liste des erkannten Modells
            // zurückgesetzt, nicht auf "Input N".
            var modell = AtemModelle.Alle.FirstOrDefault(m => m.Name == _inhalt.Ausstattung.ModellName);
            // A model name not found in AtemModelle.Alle returns 0 without events or Melde.
            if (modell is null) return Task.FromResult(0); // unbekanntes Modell: nichts zurückzusetzen
            var werkswerte = AtemModelle.Ausstattung(modell).Inputs.ToDictionary(e => e.Id);
            var neu = _inhalt.Ausstattung.Inputs.Select(e =>
            {
                // Inputs that have no factory entry, or that already carry both factory names,
                // stay untouched and are not counted. For example, with eight inputs of which two
                // were renamed, the result is 2, with two events and one Melde.
                if (!werkswerte.TryGetValue(e.Id, out var standard)) return e;
                if (e.LongName == standard.LongName && e.ShortName == standard.ShortName) return e;
                geaendert.Add(e.Id);
                return e with { LongName = standard.LongName, ShortName = standard.ShortName };
            }).ToList();
            // The record is replaced only when something changed, so a reset with nothing to do
            // reports nothing.
            if (geaendert.Count > 0) _inhalt = MitEingaengen(neu);
        }
        if (geaendert.Count > 0)
        {
            // Wie am echten Mischer: je geändertem Eingang ein Ereignis.
            foreach (var id in geaendert)
                Updates?.Invoke(this, new AtemClientEvent.InputChanged(id));
            Melde();
        }
        return Task.FromResult(geaendert.Count);
    }

    // --- Aux-Ausgänge ---

    public Task<IReadOnlyList<SwitcherAuxOutput>> FetchAuxOutputsAsync()
    {
        PruefeVerbunden();
        // Returns the aux list held by the current record.
        lock (_schloss) return Task.FromResult(Stand.Ausstattung.AuxOutputs);
    }

    public Task SetAuxSourceAsync(long auxId, long sourceId)
    {
        PruefeVerbunden();
        lock (_schloss)
        {
            // An unknown aux id is reported as UnknownInput with that aux id.
            if (_inhalt.Ausstattung.AuxOutputs.All(a => a.Id != auxId))
                throw AtemClientException.UnknownInput(auxId);
            // Source 0 is accepted without lookup; any other source must be an existing input.
            if (sourceId != 0 && _inhalt.Ausstattung.Inputs.All(e => e.Id != sourceId))
                throw AtemClientException.UnknownInput(sourceId);

            _inhalt = _inhalt with
            {
                Ausstattung = _inhalt.Ausstattung with
                {
                    AuxOutputs = _inhalt.Ausstattung.AuxOutputs
                        .Select(a => a.Id != auxId ? a : a with { SourceId = sourceId })
                        .ToList(),
                },
            };
        }
        // The event carries the aux id as its input id.
        Fertig(new AtemClientEvent.InputChanged(auxId));
        return Task.CompletedTask;
    }

    // --- Macros ---
    //
    // Der Simulator hat keine Macros. Er darf auch keine erfinden: Eine Liste mit erfundenen
    // Einträgen täuscht jedem etwas vor, der am Rechner probiert. Ehrlich ist: Es gibt keine,
    // er kann keine aufzeichnen und keine abspielen.

    public Task<IReadOnlyList<SwitcherMacro>> FetchMacrosAsync()
    {
        // Always an empty list, to match the fact that RunMacroAsync and
        // RecordSuperSourceMacroAsync always fail.
        PruefeVerbunden();
        return Task.FromResult<IReadOnlyList<SwitcherMacro>>(Array.Empty<SwitcherMacro>());
    }

    public Task<MacroRunStatus> FetchMacroRunStatusAsync()
    {
        PruefeVerbunden();
        // A default run status, since nothing can ever be running.
        return Task.FromResult(new MacroRunStatus());
    }

    public Task RunMacroAsync(uint index)
    {
        PruefeVerbunden();
        // This throws after the connection check, so a disconnected caller gets NotConnected
        // instead.
        throw AtemClientException.OperationFailed("Ein Simulator hat keine Macros — er kann keine aufzeichnen und keine abspielen.");
    }

    /// <summary>
    /// Es gibt nichts zum Anhalten, also nichts zu tun — aber die Frage danach ist erlaubt und
    /// bleibt ein No-op.
    /// </summary>
    public Task StopMacroAsync()
    {
        PruefeVerbunden();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The loop flag is neither checked nor stored.
    /// </summary>
    public Task SetMacroLoopAsync(bool loop)
    {
        PruefeVerbunden();
        return Task.CompletedTask;
    }

    // --- SuperSource ---

    public Task<IReadOnlyList<SuperSourceState>> FetchSuperSourcesAsync()
    {
        PruefeVerbunden();
        lock (_schloss) return Task.FromResult(Stand.SuperSources);
    }

    /// <summary>
    /// Only the fill and the foreground flag are stored; cutInputId and preMultiplied are ignored.
    /// </summary>
    public Task SetSuperSourceArtAsync(long fillInputId, long cutInputId, bool foreground, bool preMultiplied, int superSourceIndex)
    {
        PruefeVerbunden();
        lock (_schloss)
        {
            // This runs inside the lock, so the check and the replacement see the same
            // SuperSources.
            PruefeSuperSource(superSourceIndex);
            _inhalt = MitSuperSource(superSourceIndex, q => q with
            {
                // 0 heißt „nicht anfassen" — die bisherige Füllung bleibt stehen.
                FillInputId = fillInputId > 0 ? fillInputId : q.FillInputId,
                ArtIsForeground = foreground,
            });
        }
        Fertig(new AtemClientEvent.InputChanged(0));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The merge is partial: every null field in a box spec keeps the box's previous value.
    /// </summary>
    public Task ApplySuperSourceBoxesAsync(IReadOnlyList<SuperSourceBoxSpec> boxes, long? fillInputId, int superSourceIndex)
    {
        PruefeVerbunden();
        lock (_schloss)
        {
            PruefeSuperSource(superSourceIndex);
            _inhalt = MitSuperSource(superSourceIndex, quelle =>
            {
                // Works on a copy, because the old record must stay unchanged for anyone still
                // holding it.
                var list = quelle.Boxes.ToList();
                foreach (var wunsch in boxes)
                {
                    // Einen Kasten außerhalb des Bereichs übergeht der Simulator ohne Fehler.
                    int stelle = list.FindIndex(f => f.Index == wunsch.Index);
                    if (stelle < 0) continue;
                    var vorher = list[stelle];
                    list[stelle] = vorher with
                    {
                        Enabled = wunsch.Enabled ?? vorher.Enabled,
                        InputId = wunsch.InputId ?? vorher.InputId,
                        PositionX = wunsch.PositionX ?? vorher.PositionX,
                        PositionY = wunsch.PositionY ?? vorher.PositionY,
                        Size = wunsch.Size ?? vorher.Size,
                        Cropped = wunsch.Cropped ?? vorher.Cropped,
                        CropLeft = wunsch.CropLeft ?? vorher.CropLeft,
                        CropRight = wunsch.CropRight ?? vorher.CropRight,
                        CropTop = wunsch.CropTop ?? vorher.CropTop,
                        CropBottom = wunsch.CropBottom ?? vorher.CropBottom,
                    };
                }
                // A null fill keeps the old one. Unlike SetSuperSourceArtAsync, a fill of 0 is
                // stored here as given.
                return quelle with { Boxes = list, FillInputId = fillInputId ?? quelle.FillInputId };
            });
        }
        Fertig(new AtemClientEvent.InputChanged(0));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Der Simulator nimmt kein Macro auf — das geht nur am echten Mischer.
    /// </summary>
    public Task RecordSuperSourceMacroAsync(uint macroIndex, string name, string description, int superSourceIndex, IReadOnlyList<SuperSourceRecordingStep> steps)
    {
        PruefeVerbunden();
        throw AtemClientException.OperationFailed(
            "Ein Simulator kann keine Macros aufzeichnen — das geht nur am echten Mischer.");
    }

    // --- Media-Pool ---

    public Task<MediaPoolInfo> FetchMediaPoolAsync()
    {
        // Media pool information comes straight from the equipment and is never changed by the
        // simulator.
        PruefeVerbunden();
        return Task.FromResult(Stand.Ausstattung.MediaPoolInfo);
    }

    public Task UploadStillAsync(int slotIndex, string name, StillBild bild)
    {
        // Only the byte count is checked; slotIndex and name are neither validated nor used.
        PruefeVerbunden();
        // Stimmt die Byte-Zahl nicht, ist das Bild falsch gebaut — das schluckt auch der Simulator nicht.
        if (!bild.IstHeil)
            throw AtemClientException.OperationFailed(
                $"Das Bild hat {bild.Argb.Length} Bytes statt {bild.ErwarteteBytes}.");
        // Das Standbild selbst wird nirgends abgelegt.
        return Task.CompletedTask;
    }

    public Task SetMediaPlayerStillAsync(int playerIndex, int slotIndex)
    {
        PruefeVerbunden();
        // Only the player index is checked against MediaPlayerCount. Valid player indices run from
        // 0 to MediaPlayerCount - 1, slotIndex is not checked, and nothing is stored.
        if (playerIndex < 0 || playerIndex >= Stand.Ausstattung.MediaPlayerCount)
            throw AtemClientException.OperationFailed("Diesen Media Player gibt es an diesem Mischer nicht.");
        return Task.CompletedTask;
    }

    // --- Multiviews ---

    public Task<IReadOnlyList<MultiviewStand>> FetchMultiviewsAsync()
    {
        PruefeVerbunden();
        lock (_schloss) return Task.FromResult(Stand.Multiviews);
    }

    /// <summary>
    /// The lambda runs inside AmMultiview's lock. Its read of Stand takes the lock again on the
    /// same thread, which Monitor allows.
    /// </summary>
    public Task SetMultiviewWindowSourceAsync(int multiviewIndex, int windowIndex, long inputId)
        => AmFenster(multiviewIndex, windowIndex, fenster =>
        {
            // Program and preview windows reject any new source.
            if (fenster.IstProgrammOderVorschau)
                throw AtemClientException.OperationFailed("Programm und Vorschau legt der Mischer selbst fest.");
            if (Stand.Ausstattung.Inputs.All(e => e.Id != inputId))
                throw AtemClientException.UnknownInput(inputId);
            return fenster with { QuelleId = inputId };
        });

    /// <summary>
    /// All three flags are set together. The marking type itself is untouched, so enabling markings
    /// here shows whatever type is already stored.
    /// </summary>
    public Task SetMultiviewWindowOverlaysAsync(int multiviewIndex, int windowIndex, bool showSafeArea, bool showAudioMeter, bool showLabel)
        => AmFenster(multiviewIndex, windowIndex, fenster => fenster with
        {
            ZeigtBildrandmarkierungen = showSafeArea,
            ZeigtPegel = showAudioMeter,
            ZeigtNamen = showLabel,
        });

    public Task SetMultiviewStyleAsync(int multiviewIndex, Multiviewaufteilung aufteilung)
        => AmMultiview(multiviewIndex, stand => stand with { Aufteilung = aufteilung });

    public Task SetMultiviewProgramPreviewSwappedAsync(int multiviewIndex, bool swapped)
        => AmMultiview(multiviewIndex, stand => stand with { ProgrammVorschauGetauscht = swapped });

    public Task SetMultiviewWindowBorderAsync(int multiviewIndex, int windowIndex, bool visible)
        => AmFenster(multiviewIndex, windowIndex, fenster => fenster with { ZeigtRand = visible });

    /// <summary>
    /// Aus only hides the markings and leaves the stored type unchanged. Any other value both shows
    /// the markings and stores the new type.
    /// </summary>
    public Task SetMultiviewWindowSafeAreaTypeAsync(int multiviewIndex, int windowIndex, Bildrandmarkierung markierung)
        => AmFenster(multiviewIndex, windowIndex, fenster => markierung != Bildrandmarkierung.Aus
            ? fenster with { ZeigtBildrandmarkierungen = true, Markierung = markierung }
            : fenster with { ZeigtBildrandmarkierungen = false });

    public Task SetMultiviewBorderColorAsync(int multiviewIndex, Randfarbe farbe)
        => AmMultiview(multiviewIndex, stand => stand with { Randfarbe = farbe });

    /// <summary>
    /// Opacity is clamped to the range 0 to 1. For example, 1.4 is stored as 1 and -0.2 as 0.
    /// </summary>
    public Task SetMultiviewAudioMeterOpacityAsync(int multiviewIndex, double opacity)
        => AmMultiview(multiviewIndex, stand => stand with { Pegeldeckkraft = Math.Min(Math.Max(opacity, 0), 1) });

    // --- Streaming und Aufnahme ---

    public Task<StreamingSettings> FetchStreamingSettingsAsync()
    {
        // Whether streaming exists depends only on the model name in the current equipment.
        PruefeStreamMoeglich();
        lock (_schloss) return Task.FromResult(_streamEinstellungen);
    }

    public Task SetStreamingSettingsAsync(StreamingSettings settings)
    {
        PruefeStreamMoeglich();
        // The settings are validated before they are stored; if the check throws, the previous
        // settings stay in place.
        settings.PruefeFuerGeraet();
        lock (_schloss) _streamEinstellungen = settings;
        Updates?.Invoke(this, new AtemClientEvent.StreamingSettingsChanged());
        return Task.CompletedTask;
    }

    public Task<StreamingStatus> FetchStreamingStatusAsync()
    {
        PruefeStreamMoeglich();
        lock (_schloss) return Task.FromResult(StreamStatusJetzt());
    }

    public Task StartStreamingAsync()
    {
        PruefeStreamMoeglich();
        StreamingStatus status;
        lock (_schloss)
        {
            // A start is allowed only from Idle; any other state fails with AllgemeinerFehler.
            if (_streamStatus.State != MediaTransportState.Idle)
                throw AtemClientException.OperationFailed("Streaming starten", AllgemeinerFehler);
            // The start time is taken from _zeit, and any previous error is cleared.
            _streamBeginn = _zeit.GetUtcNow();
            _streamStatus = _streamStatus with { State = MediaTransportState.Active, Error = StreamingError.None };
            // The status is captured inside the lock, so the event reports the state of this
            // start.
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
            // A stop is accepted from any state other than Idle. The error field is left as it
            // was.
            if (_streamStatus.State == MediaTransportState.Idle)
                throw AtemClientException.OperationFailed("Streaming stoppen", AllgemeinerFehler);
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
        // The answer always names one target disk. This is done on a copy, so the stored settings
        // stay untouched.
        lock (_schloss) return Task.FromResult(_aufnahmeEinstellungen with { TargetDiskNames = ["Disk 1"] });
    }

    public Task SetRecordingSettingsAsync(RecordingSettings settings)
    {
        PruefeAufnahmeMoeglich();
        // Only the filename prefix is taken over; every other field reverts to its default.
        lock (_schloss) _aufnahmeEinstellungen = new RecordingSettings { FilenamePrefix = settings.FilenamePrefix };
        Updates?.Invoke(this, new AtemClientEvent.RecordingSettingsChanged());
        return Task.CompletedTask;
    }

    public Task<RecordingStatus> FetchRecordingStatusAsync()
    {
        PruefeAufnahmeMoeglich();
        lock (_schloss) return Task.FromResult(AufnahmeStatusJetzt());
    }

    public Task StartRecordingAsync()
    {
        PruefeAufnahmeMoeglich();
        RecordingStatus status;
        lock (_schloss)
        {
            // A recording can start only from Idle; otherwise it fails with AllgemeinerFehler.
            if (_aufnahmeStatus.State != MediaTransportState.Idle)
                throw AtemClientException.OperationFailed("Aufnahme starten", AllgemeinerFehler);
            _aufnahmeBeginn = _zeit.GetUtcNow();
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
            // A stop is accepted from any state other than Idle. Clearing the start time resets
            // the reported duration to 0.
            if (_aufnahmeStatus.State == MediaTransportState.Idle)
                throw AtemClientException.OperationFailed("Aufnahme stoppen", AllgemeinerFehler);
            _aufnahmeBeginn = null;
            _aufnahmeStatus = _aufnahmeStatus with { State = MediaTransportState.Idle };
            status = AufnahmeStatusJetzt();
        }
        Updates?.Invoke(this, new AtemClientEvent.RecordingStatusChanged(status));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reports a duration of 0 while no stream is running.
    /// </summary>
    private StreamingStatus StreamStatusJetzt()
        => _streamStatus with { DurationSeconds = _streamBeginn is { } b ? Gelaufen(b) : 0 };

    private RecordingStatus AufnahmeStatusJetzt()
    {
        // For example, 90 s after the start this reports 90 elapsed and 3510 remaining; when idle,
        // it reports 0 and 3600.
        int sekunden = _aufnahmeBeginn is { } b ? Gelaufen(b) : 0;
        return _aufnahmeStatus with
        {
            DurationSeconds = sekunden,
            RemainingSeconds = Math.Max(0, FreieAufnahmesekunden - sekunden),
        };
    }

    /// <summary>
    /// The cast truncates, so 59.9 s becomes 59. Math.Max keeps the result at 0 if the clock
    /// returns a time before the start.
    /// </summary>
    private int Gelaufen(DateTimeOffset beginn)
        => (int)Math.Max(0, (_zeit.GetUtcNow() - beginn).TotalSeconds);

    /// <summary>
    /// Both checks are identical except for the feature name that appears in the error.
    /// </summary>
    private void PruefeStreamMoeglich()
    {
        PruefeVerbunden();
        if (!AtemModelle.KannStreamenUndAufnehmen(Stand.Ausstattung.ModellName))
            throw AtemClientException.FeatureUnavailable("Streaming");
    }

    private void PruefeAufnahmeMoeglich()
    {
        PruefeVerbunden();
        if (!AtemModelle.KannStreamenUndAufnehmen(Stand.Ausstattung.ModellName))
            throw AtemClientException.FeatureUnavailable("Aufnahme");
    }

    /// <summary>
    /// Setzt Streaming und Aufnahme samt ihrer Zeitstempel auf den Anfang zurück — sie sind
    /// flüchtig und gehören nicht zum gesicherten Stand.
    /// </summary>
    private void SetzeStreamUndAufnahmeZurueck()
    {
        // Called only while _schloss is held. Settings, status and start times all go back to
        // their defaults.
        _streamEinstellungen = new StreamingSettings();
        _streamStatus = new StreamingStatus();
        _streamBeginn = null;
        _aufnahmeEinstellungen = new RecordingSettings();
        _aufnahmeStatus = new RecordingStatus();
        _aufnahmeBeginn = null;
    }

    // --- Hilfsmittel ---

    private void PruefeVerbunden()
    {
        // Goes through ConnectionState, which takes the lock again; Monitor allows that on the
        // same thread.
        if (!ConnectionState.IstVerbunden) throw AtemClientException.NotConnected();
    }

    private void PruefeSuperSource(int nummer)
    {
        // Index 0 and any other index produce different messages.
        if (_inhalt.SuperSources.All(q => q.Index != nummer))
            throw AtemClientException.FeatureUnavailable(nummer == 0 ? "einen SuperSource" : "einen zweiten SuperSource");
    }

    /// <summary>
    /// Reads _inhalt, so every caller shown here invokes it while holding _schloss.
    /// </summary>
    private ArbeitsStand MitEingaengen(IReadOnlyList<SwitcherInput> eingaenge)
        => _inhalt with { Ausstattung = _inhalt.Ausstattung with { Inputs = eingaenge } };

    /// <summary>
    /// Only the SuperSource with a matching Index passes through aendern; all others are kept as
    /// they are.
    /// </summary>
    private ArbeitsStand MitSuperSource(int nummer, Func<SuperSourceState, SuperSourceState> aendern)
        => _inhalt with
        {
            SuperSources = _inhalt.SuperSources
                .Select(q => q.Index == nummer ? aendern(q) : q)
                .ToList(),
        };

    /// <summary>
    /// If aendern throws, the assignment is never reached, so _inhalt stays unchanged and no event
    /// is raised.
    /// </summary>
    private Task AmMultiview(int nummer, Func<MultiviewStand, MultiviewStand> aendern)
    {
        PruefeVerbunden();
        lock (_schloss)
        {
            if (_inhalt.Multiviews.All(a => a.Nummer != nummer))
                throw AtemClientException.FeatureUnavailable("diesen Multiview");
            _inhalt = _inhalt with
            {
                Multiviews = _inhalt.Multiviews
                    .Select(a => a.Nummer == nummer ? aendern(a) : a)
                    .ToList(),
            };
        }
        Fertig(new AtemClientEvent.MultiviewChanged(nummer));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The window number in the message is shown one-based; window 4 appears as "(5)".
    /// </summary>
    private Task AmFenster(int nummer, int fensternummer, Func<MultiviewFenster, MultiviewFenster> aendern)
        => AmMultiview(nummer, stand =>
        {
            if (stand.Fenster.All(f => f.Nummer != fensternummer))
                throw AtemClientException.OperationFailed($"Dieses Multiview-Fenster gibt es nicht ({fensternummer + 1}).");
            return stand with
            {
                Fenster = stand.Fenster.Select(f => f.Nummer == fensternummer ? aendern(f) : f).ToList(),
            };
        });

    /// <summary>
    /// The specific event is raised first and Melde runs after it.
    /// </summary>
    private void Fertig(AtemClientEvent ereignis)
    {
        Updates?.Invoke(this, ereignis);
        Melde();
    }

    /// <summary>
    /// Reads Stand again at the moment of the call, so BeiAenderung gets whatever state is current
    /// then.
    /// </summary>
    private void Melde() => BeiAenderung?.Invoke(Stand);

    /// <summary>
    /// Ereignisse genauso wie am echten Mischer.
    /// </summary>
    public event EventHandler<AtemClientEvent>? Updates;

    /// <summary>
    /// Wird bei jeder Änderung am Stand aufgerufen, damit er gesichert werden kann.
    /// </summary>
    public Action<ArbeitsStand>? BeiAenderung { get; set; }

    /// <summary>
    /// Nothing is released, and disposing does not disconnect.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
