/*
 * Wraps the switcher's COM SDK behind async methods. Each device operation is packed into a
 * delegate by Ausfuehren and queued on a BlockingCollection. A single background MTA thread
 * (Arbeite) drains that queue, so SDK calls never overlap, and each call's Task is completed from
 * that thread. ConnectAsync stores the switcher in _mischer and builds a StreamAufnahmeSteuerung
 * that shares the queue through Einreihen. The other calls read _mischer, walk SDK iterators over
 * inputs, multiviews, super sources and boxes, and release each COM object in finally blocks via
 * Freigeben. DisposeAsync disconnects and then closes the queue, so the thread ends with a last
 * TrenneIntern.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ATEMcontrol.Kern.Modelle;
using ATEMcontrol.Kern.SuperSource;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Die Verbindung zum Mischer über das ATEM-SDK (COM); alle Aufrufe laufen auf einem eigenen Faden.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AtemComVerbindung : IAtemClient, IAsyncDisposable
{
    /// <summary>
    /// Work items for the SDK thread, run one at a time in the order added. After CompleteAdding,
    /// Add throws InvalidOperationException; Ausfuehren and Einreihen both catch it.
    /// </summary>
    private readonly BlockingCollection<Action> _auftraege = new();
    private readonly Thread _faden;
    /// <summary>
    /// Guards only _zustand, which is read from any thread. The other fields are written from
    /// inside queued work.
    /// </summary>
    private readonly object _schloss = new();

    /// <summary>
    /// The connected switcher, or null when disconnected. Freigeben skips this exact reference, so
    /// helper cleanup never releases it; only TrenneIntern does.
    /// </summary>
    private IBMDSwitcher? _mischer;
    /// <summary>
    /// Starts as Disconnected until the first ConnectAsync.
    /// </summary>
    private SwitcherConnectionState _zustand = new SwitcherConnectionState.Disconnected();
    /// <summary>
    /// Created on connect and cleared on disconnect. StreamAufnahme() turns null into a
    /// NotConnected error.
    /// </summary>
    private StreamAufnahmeSteuerung? _streamAufnahme;

    /// <summary>ARGB mit acht Bit je Farbkanal.</summary>
    private const uint PixelformatArgb = 0x61726762;

    /// <summary>Quellenart Standbild am Media Player.</summary>
    private const uint QuellenartStandbild = 0x736D7073;

    /// <summary>Der Pfad des verwendeten SDKs — zur Anzeige in der Verbindungszeile.</summary>
    public string SdkWeg { get; private set; } = string.Empty;

    /// <summary>
    /// Raised inside queued work for input and multiview changes, and after a connect or disconnect
    /// step from the thread that continues the await. Handlers must not assume a particular thread.
    /// </summary>
    public event EventHandler<AtemClientEvent>? Updates;

    /// <summary>
    /// True only while a controller exists and reports its callbacks as active. Reads the field
    /// without the lock.
    /// </summary>
    public bool StreamAufnahmeRueckrufeAktiv => _streamAufnahme is { RueckrufeAktiv: true };

    public AtemComVerbindung()
    {
        // Background so the thread does not keep the process alive if the queue is never
        // completed.
        _faden = new Thread(Arbeite) { IsBackground = true, Name = "ATEM-SDK" };
        // The apartment must be set before Start; the thread's apartment state cannot be changed
        // once it runs.
        _faden.SetApartmentState(ApartmentState.MTA);
        _faden.Start();
    }

    public SwitcherConnectionState ConnectionState
    {
        // Taken so a reader on another thread sees the state last written by SetzeZustand.
        get { lock (_schloss) return _zustand; }
    }

    // ───────────────────────── Verbindung ─────────────────────────

    public async Task<string> ConnectAsync(string host, CancellationToken abbruch = default)
    {
        // Cancellation is checked once here, before any state change. Later cancellation does not
        // interrupt the queued connect.
        abbruch.ThrowIfCancellationRequested();
        // Connecting is reported before the work is queued, so listeners see it even while earlier
        // work still runs.
        SetzeZustand(new SwitcherConnectionState.Connecting());
        try
        {
            // The whole connect runs on the SDK thread. beimVerbinden makes Ausfuehren translate
            // failures in a connect context.
            var name = await Ausfuehren(() =>
            {
                // Drops any earlier switcher first, so a second connect replaces the old
                // connection instead of leaking it.
                TrenneIntern();
                // A null discovery object means the SDK could not be created, reported as
                // SdkUnavailable. The path is kept even if the connect below then fails.
                var (disco, weg) = AtemSdkFabrik.Erzeuge();
                if (disco is null) throw AtemClientException.SdkUnavailable();
                SdkWeg = weg;
                try
                {
                    // Fails on a negative HRESULT or a missing switcher. VerbindungsGrund turns
                    // the refusal code and HRESULT into the message.
                    var hr = disco.ConnectTo(host, out var mischer, out var grund);
                    if (hr < 0 || mischer is null)
                        throw AtemClientException.ConnectionFailed(VerbindungsGrund(grund, hr));
                    // _mischer is set before the controller is built, so queued work from its
                    // callbacks finds a connected switcher.
                    _mischer = mischer;
                    // The controller gets the switcher and a sink forwarding its events to
                    // Updates. It also gets Einreihen to put its own work on this thread, a
                    // disk-iterator factory, and Freigeben for releasing what it obtains.
                    _streamAufnahme = new StreamAufnahmeSteuerung(
                        mischer,
                        e => Updates?.Invoke(this, e),
                        Einreihen,
                        ErzeugePlattenLaeufer,
                        Freigeben);
                    _streamAufnahme.MeldeRueckrufeAn();
                    // Falls back to "ATEM" when the product name cannot be read.
                    return mischer.GetProductName(out var produkt) >= 0 ? produkt! : "ATEM";
                }
                finally
                {
                    // The discovery object is released whether or not the connect worked. It is
                    // never _mischer, so Freigeben does release it.
                    Freigeben(disco);
                }
            }, beimVerbinden: true);
            // Connected is set only after the queued work has finished without error.
            SetzeZustand(new SwitcherConnectionState.Connected());
            return name;
        }
        catch (OperationCanceledException) when (abbruch.IsCancellationRequested)
        {
            // A cancelled connect ends in Disconnected, not Failed.
            SetzeZustand(new SwitcherConnectionState.Disconnected());
            throw;
        }
        catch (Exception fehler)
        {
            // Errors from Ausfuehren already pass through Von once. The Failed state carries the
            // final message.
            var gedeutet = AtemClientException.Von(fehler, beimVerbinden: true);
            SetzeZustand(new SwitcherConnectionState.Failed(gedeutet.Message));
            // Rethrowing with throw keeps the stack trace when Von returned the same exception
            // object.
            if (gedeutet == fehler) throw;
            throw gedeutet;
        }
    }

    public async Task DisconnectAsync()
    {
        // Returns 0 only because Ausfuehren needs a result. Once the queue is closed, this faults
        // with NotConnected and the state below is not set.
        await Ausfuehren(() => { TrenneIntern(); return 0; });
        SetzeZustand(new SwitcherConnectionState.Disconnected());
    }

    // ───────────────────────── Eingänge ─────────────────────────

    public Task<IReadOnlyList<SwitcherInput>> FetchInputsAsync() => Ausfuehren<IReadOnlyList<SwitcherInput>>(() =>
    {
        var eingaenge = new List<SwitcherInput>();
        MitEingaengen(eingang =>
        {
            // The HRESULTs of these getters are not checked. Null names become empty strings
            // below.
            eingang.GetInputId(out var id);
            eingang.GetLongName(out var lang);
            eingang.GetShortName(out var kurz);
            eingang.GetPortType(out var port);
            eingang.IsProgramTallied(out var programm);
            eingang.IsPreviewTallied(out var vorschau);
            eingaenge.Add(new SwitcherInput
            {
                Id = id,
                LongName = lang ?? string.Empty,
                ShortName = kurz ?? string.Empty,
                PortType = PortArtLeser.Lies(port),
                IsProgramTallied = programm,
                IsPreviewTallied = vorschau,
            });
        });
        // Sorted by id so the list does not depend on the iterator's order.
        eingaenge.Sort((a, b) => a.Id.CompareTo(b.Id));
        return eingaenge;
    });

    public Task SetLongNameAsync(long inputId, string name)
    {
        string sauber;
        // Validation runs on the calling thread before anything is queued; true selects the
        // long-name rules.
        try { sauber = SwitcherLabelValidator.PruefeFuerGeraet(name, true); }
        catch (AtemClientException fehler) { return Task.FromException(fehler); }
        // MitEingang raises InputChanged for this id after the name is set.
        return MitEingang(inputId, e => Pruefe(e.SetLongName(sauber), "Name setzen"));
    }

    public Task SetShortNameAsync(long inputId, string name)
    {
        string sauber;
        // false selects the short-name rules of the validator.
        try { sauber = SwitcherLabelValidator.PruefeFuerGeraet(name, false); }
        catch (AtemClientException fehler) { return Task.FromException(fehler); }
        return MitEingang(inputId, e => Pruefe(e.SetShortName(sauber), "Kurzname setzen"));
    }

    public Task<int> ResetAllInputNamesAsync() => Ausfuehren(() =>
    {
        var anzahl = 0;
        MitEingaengen(eingang =>
        {
            // Counts only inputs whose reset returned a non-negative HRESULT; failures are skipped
            // silently. For example, 20 inputs with 2 failures give 18.
            if (eingang.ResetNames() >= 0) anzahl++;
        });
        return anzahl;
    });

    // ───────────────────────── Ausgänge (Aux) ─────────────────────────

    public Task<IReadOnlyList<SwitcherAuxOutput>> FetchAuxOutputsAsync() =>
        Ausfuehren<IReadOnlyList<SwitcherAuxOutput>>(() =>
    {
        var ausgaenge = new List<SwitcherAuxOutput>();
        MitEingaengen(eingang =>
        {
            // Only inputs that also expose the aux interface count as outputs; all others are
            // skipped and released by MitEingaengen.
            if (eingang is not IBMDSwitcherInputAux aux) return;
            eingang.GetInputId(out var id);
            eingang.GetLongName(out var lang);
            eingang.GetShortName(out var kurz);
            // <c>GetInputSource</c> liefert die Quelle, die gerade ausgegeben wird.
            aux.GetInputSource(out var quelle);
            ausgaenge.Add(new SwitcherAuxOutput
            {
                Id = id, LongName = lang ?? string.Empty, ShortName = kurz ?? string.Empty, SourceId = quelle,
            });
        });
        // Sorted by id, as for inputs.
        ausgaenge.Sort((a, b) => a.Id.CompareTo(b.Id));
        return ausgaenge;
    });

    public Task SetAuxSourceAsync(long auxId, long sourceId)
        => MitEingang(auxId, eingang =>
    {
        // An id that exists but is no aux output is reported as FeatureUnavailable, not as an
        // unknown input.
        if (eingang is not IBMDSwitcherInputAux aux)
            throw AtemClientException.FeatureUnavailable($"Eingang {auxId} als Aux-Ausgang");
        Pruefe(aux.SetInputSource(sourceId), "Aux-Quelle setzen");
    });

    // ───────────────────────── Macros ─────────────────────────

    public Task<IReadOnlyList<SwitcherMacro>> FetchMacrosAsync() =>
        Ausfuehren<IReadOnlyList<SwitcherMacro>>(() =>
    {
        // The pool is the switcher object itself cast to another COM interface, so it is the same
        // reference as _mischer and is deliberately not released.
        var speicher = TeilAmMischer<IBMDSwitcherMacroPool>("den Macro-Speicher");
        Pruefe(speicher.GetMaxCount(out var anzahl), "Macro-Anzahl lesen");
        var liste = new List<SwitcherMacro>();
        // Walks every slot from 0 to max-1 and keeps only occupied ones, so Index stays the device
        // slot number. For example, slots 0 and 3 used gives Index 0 and 3.
        for (uint nummer = 0; nummer < anzahl; nummer++)
        {
            speicher.IsValid(nummer, out var belegt);
            if (!belegt) continue;
            speicher.GetName(nummer, out var name);
            speicher.GetDescription(nummer, out var beschreibung);
            speicher.HasUnsupportedOps(nummer, out var nichtUnterstuetzt);
            // IsValid is always true here because empty slots were skipped.
            liste.Add(new SwitcherMacro
            {
                Index = nummer,
                Name = name ?? string.Empty,
                Description = beschreibung ?? string.Empty,
                IsValid = true,
                HasUnsupportedOps = nichtUnterstuetzt,
            });
        }
        return liste;
    });

    public Task<MacroRunStatus> FetchMacroRunStatusAsync() => Ausfuehren<MacroRunStatus>(() =>
    {
        var steuerung = TeilAmMischer<IBMDSwitcherMacroControl>("die Macro-Steuerung");
        // A failed status read throws. The loop flag and running index come straight from the
        // device.
        Pruefe(steuerung.GetRunStatus(out var zustand, out var wiederholt, out var laufend), "Macro-Zustand lesen");
        return new MacroRunStatus
        {
            IsRunning = zustand == 0x72756E6E,        // "runn"
            IsWaitingForUser = zustand == 0x77616974, // "wait"
            IsLooping = wiederholt,
            RunningIndex = laufend,
        };
    });

    /// <summary>
    /// Run and StopMacroAsync and SetMacroLoopAsync throw on a negative HRESULT through Pruefe.
    /// </summary>
    public Task RunMacroAsync(uint index) => MitMacroSteuerung(s => Pruefe(s.Run(index), $"Macro {index} starten"));

    public Task StopMacroAsync() => MitMacroSteuerung(s => Pruefe(s.StopRunning(), "Macro anhalten"));

    public Task SetMacroLoopAsync(bool loop)
        => MitMacroSteuerung(s => Pruefe(s.SetLoop(loop), "Wiederholung setzen"));

    // ───────────────────────── SuperSource ─────────────────────────

    public Task<IReadOnlyList<SuperSourceState>> FetchSuperSourcesAsync()
        => Ausfuehren<IReadOnlyList<SuperSourceState>>(() =>
    {
        var liste = new List<SuperSourceState>();
        // Counts super-source inputs in iterator order, the same order HoleSuperSource uses. An
        // Index returned here can be passed back as superSourceIndex.
        var nummer = 0;
        MitEingaengen(eingang =>
        {
            // Inputs without the super-source interface are skipped and do not advance the
            // counter.
            if (eingang is not IBMDSwitcherInputSuperSource superSource) return;
            eingang.GetInputId(out var id);
            superSource.GetInputFill(out var hintergrund);
            superSource.GetArtOption(out var lage);
            liste.Add(new SuperSourceState
            {
                Index = nummer++,
                InputId = id,
                FillInputId = hintergrund,
                ArtIsForeground = lage == 0x66726764, // "frgd"
                Boxes = LiesFenster(superSource),
            });
        });
        return liste;
    });

    public Task SetSuperSourceArtAsync(
        long fillInputId, long cutInputId, bool foreground, bool preMultiplied, int superSourceIndex)
        => Ausfuehren(() =>
    {
        // HoleSuperSource keeps its result alive, so this method must release it in the finally
        // below.
        var superSource = HoleSuperSource(superSourceIndex);
        try
        {
            // Fill and cut are written only for a positive fill id; art placement and
            // premultiplication are always written.
            if (fillInputId > 0)
            {
                Pruefe(superSource.SetInputFill(fillInputId), "Grafikquelle setzen");
                Pruefe(superSource.SetInputCut(cutInputId), "Stanze der Grafik setzen");
            }
            // One of two placement codes is chosen by the foreground flag.
            Pruefe(superSource.SetArtOption(foreground ? 0x66726764u : 0x626B6764u), // "frgd" / "bkgd"
                   "Lage der Grafik setzen");
            Pruefe(superSource.SetPreMultiplied(preMultiplied), "Alphakanal der Grafik setzen");
            return 0;
        }
        finally { Freigeben(superSource); }
    });

    public Task ApplySuperSourceBoxesAsync(
        IReadOnlyList<SuperSourceBoxSpec> boxes, long? fillInputId, int superSourceIndex)
        => Ausfuehren(() =>
    {
        var superSource = HoleSuperSource(superSourceIndex);
        // Boxes are written through SetzeFenster, so only fields that are set in each spec change.
        try { SetzeFenster(superSource, boxes, fillInputId); return 0; }
        finally { Freigeben(superSource); }
    });

    public Task RecordSuperSourceMacroAsync(
        uint macroIndex,
        string name,
        string description,
        int superSourceIndex,
        IReadOnlyList<SuperSourceRecordingStep> steps) => Ausfuehren(() =>
    {
        // Fetched before the macro control; the finally below releases only the super source.
        var superSource = HoleSuperSource(superSourceIndex);
        // The macro control is the switcher cast to another interface and needs no release.
        var steuerung = TeilAmMischer<IBMDSwitcherMacroControl>("die Macro-Steuerung");
        try
        {
            // Starts recording into macroIndex. Every box change made until StopRecording is
            // captured into that macro.
            Pruefe(steuerung.Record(macroIndex, name, description), "Aufzeichnung starten");
            try
            {
                foreach (var schritt in steps)
                {
                    // Steps are applied in list order. A pause in frames is recorded only when it
                    // is greater than zero, so zero means the next step follows at once.
                    SetzeFenster(superSource, schritt.Boxes, schritt.FillInputId);
                    if (schritt.PauseFrames > 0)
                        Pruefe(steuerung.RecordPause(schritt.PauseFrames), "Pause aufzeichnen");
                }
            }
            finally
            {
                // Eine begonnene Aufzeichnung immer beenden — sonst läge das Gerät fest.
                steuerung.StopRecording();
            }
            return 0;
        }
        finally { Freigeben(superSource); }
    });

    // ───────────────────────── Media Pool ─────────────────────────

    public Task<MediaPoolInfo> FetchMediaPoolAsync() => Ausfuehren<MediaPoolInfo>(() =>
    {
        // The switcher is needed below for the video mode that gives the frame size.
        var mischer = _mischer ?? throw AtemClientException.NotConnected();
        var pool = TeilAmMischer<IBMDSwitcherMediaPool>("den Media Pool");
        // The stills object is separate from the switcher and is released in the finally.
        Pruefe(pool.GetStills(out var stellen), "Media Pool lesen");
        if (stellen is null) throw AtemClientException.FeatureUnavailable("den Media Pool");
        try
        {
            Pruefe(stellen.GetCount(out var anzahl), "Media Pool zählen");
            var liste = new List<MediaPoolSlot>((int)anzahl);
            for (uint i = 0; i < anzahl; i++)
            {
                // Empty slots are listed too, with IsValid false, so Index equals the slot number.
                // Unchecked getter results are used as returned.
                stellen.IsValid(i, out var belegt);
                stellen.GetName(i, out var name);
                liste.Add(new MediaPoolSlot { Index = (int)i, IsValid = belegt, Name = name ?? string.Empty });
            }
            mischer.GetVideoMode(out var modus);
            // Frame width and height come from the current video mode through
            // Videomodus.Bildgroesse.
            var (breite, hoehe) = Videomodus.Bildgroesse(modus);
            return new MediaPoolInfo { FrameWidth = breite, FrameHeight = hoehe, Slots = liste };
        }
        finally { Freigeben(stellen); }
    });

    public Task UploadStillAsync(int slotIndex, string name, StillBild bild) => Ausfuehren(() =>
    {
        // Rejects an image whose byte count differs from the expected one before anything on the
        // device is touched.
        if (!bild.IstHeil)
            throw AtemClientException.OperationFailed(
                $"Das Bild passt nicht: {bild.Argb.Length} Bytes statt {bild.ErwarteteBytes}.");

        var pool = TeilAmMischer<IBMDSwitcherMediaPool>("den Media Pool");
        Pruefe(pool.GetStills(out var stellen), "Media Pool öffnen");
        if (stellen is null) throw AtemClientException.FeatureUnavailable("den Media Pool");

        // Both helpers are disposed when the method leaves, after the finally below has undone the
        // lock and callback.
        using var sperre = new SperrRueckruf();
        using var rueckruf = new UebertragungsRueckruf();
        // These flags let the finally undo only the steps that actually succeeded.
        var gesperrt = false;
        var angemeldet = false;
        try
        {
            // The callback is registered before locking and uploading, so the completion cannot
            // arrive before anyone listens.
            Pruefe(stellen.AddCallback(rueckruf), "Übertragung anmelden");
            angemeldet = true;
            // Lock completes through the lock callback. The wait below gives up after 20 seconds
            // with an error.
            Pruefe(stellen.Lock(sperre), "Media Pool sperren");
            gesperrt = true;

            if (!sperre.Warte(TimeSpan.FromSeconds(20)))
                throw AtemClientException.OperationFailed(
                    "Der Media Pool bleibt gesperrt — arbeitet jemand anderes gerade daran?");

            // Der Bildspeicher hat ARGB-Reihen der angegebenen Breite / Höhe.
            Pruefe(pool.CreateFrame(PixelformatArgb,
                                    (uint)bild.Breite,
                                    (uint)bild.Hoehe,
                                    out var rahmen), "Bildspeicher anlegen");
            // A successful HRESULT with no frame is still treated as failure.
            if (rahmen is null) throw AtemClientException.OperationFailed("Der Bildspeicher ließ sich nicht anlegen.");
            try
            {
                // GetBytes exposes the frame's raw memory; it is written directly with
                // Marshal.Copy.
                Pruefe(rahmen.GetBytes(out var ziel), "Bildspeicher beschreiben");
                if (ziel == IntPtr.Zero)
                    throw AtemClientException.OperationFailed("Der Bildspeicher ließ sich nicht beschreiben.");
                // Unsere Reihen können kürzer sein, als der Speicher sie will —
                // zeilenweise schreiben, nicht alles hintereinander.
                var gerade = rahmen.GetRowBytes();
                // Source rows are width times four bytes, and the target stride comes from
                // GetRowBytes. For width 1920, each source row is 7680 bytes. If the stride were
                // 7936, row y would be copied from y*7680 to y*7936.
                var zeile = bild.Breite * 4;
                for (var y = 0; y < bild.Hoehe; y++)
                    Marshal.Copy(bild.Argb, y * zeile, ziel + y * gerade, zeile);

                // The frame is released right after Upload, before the wait for the result.
                Pruefe(stellen.Upload((uint)slotIndex, name, rahmen), "Bild übertragen");
            }
            finally { Freigeben(rahmen); }

            // Das Upload-Ergebnis trifft erst im Rückruf ein.
            if (!rueckruf.Warte(TimeSpan.FromSeconds(120)))
                throw AtemClientException.OperationFailed("Die Übertragung kam nicht zum Ende.");
            // Any result other than the completion code fails. Cancellation gets its own message;
            // everything else is a plain failure.
            if (rueckruf.Ergebnis != 0x636D7074) // "cmpt"
                throw AtemClientException.OperationFailed(
                    rueckruf.Ergebnis == 0x636E636C // "cncl"
                        ? "Die Übertragung wurde abgebrochen."
                        : "Die Übertragung ist fehlgeschlagen.");
            return 0;
        }
        finally
        {
            // Undone in reverse order: unlock, remove the callback, then release the stills
            // object.
            if (gesperrt) stellen.Unlock(sperre);
            if (angemeldet) stellen.RemoveCallback(rueckruf);
            Freigeben(stellen);
        }
    });

    public Task SetMediaPlayerStillAsync(int playerIndex, int slotIndex) => Ausfuehren(() =>
    {
        var mischer = _mischer ?? throw AtemClientException.NotConnected();
        var kennung = typeof(IBMDSwitcherMediaPlayerIterator).GUID;
        // The iterator comes back as a raw IUnknown pointer.
        Pruefe(mischer.CreateIterator(ref kennung, out var iterZ), "Media Player auflisten");
        // GetObjectForIUnknown takes its own reference for the wrapper, so the raw pointer's
        // reference is released at once.
        var media = (IBMDSwitcherMediaPlayerIterator)Marshal.GetObjectForIUnknown(iterZ);
        Marshal.Release(iterZ);
        try
        {
            IBMDSwitcherMediaPlayer? player = null;
            // Runs playerIndex+1 times and releases the previous player each step. For playerIndex
            // 1, the first Next gives player 0, and the second releases it and gives player 1. A
            // negative index or too few players leaves player null.
            for (var i = 0; i <= playerIndex; i++)
            {
                Freigeben(player);
                player = null;
                if (media.Next(out player) < 0 || player is null) break;
            }
            if (player is null) throw AtemClientException.FeatureUnavailable("diesen Media Player");
            try
            {
                // Points the player at a still of the given slot, using the source-type constant.
                Pruefe(player.SetSource(QuellenartStandbild, (uint)slotIndex), "Media Player setzen");
                return 0;
            }
            finally { Freigeben(player); }
        }
        finally { Freigeben(media); }
    });

    public Task<IReadOnlyList<MultiviewStand>> FetchMultiviewsAsync() => Ausfuehren<IReadOnlyList<MultiviewStand>>(() =>
    {
        var gefunden = new List<MultiviewStand>();
        // Each multiview is read while the iterator holds it and released right after.
        MitMultiviews((multiview, nummer) => gefunden.Add(LiesMultiview(multiview, nummer)));
        return gefunden;
    });

    public Task SetMultiviewWindowSourceAsync(int multiviewIndex, int windowIndex, long inputId)
        => AmMultiview(multiviewIndex, multiview =>
            Pruefe(multiview.SetWindowInput((uint)windowIndex, inputId), "Multiview-Quelle setzen"));

    public Task SetMultiviewWindowOverlaysAsync(
        int multiviewIndex,
        int windowIndex,
        bool showSafeArea,
        bool showAudioMeter,
        bool showLabel)
        => AmMultiview(multiviewIndex, multiview =>
    {
        // All three setters run even if an earlier one fails. The first negative HRESULT, in the
        // order safe area, meters, labels, is reported.
        var ergebnis = multiview.SetSafeAreaEnabled((uint)windowIndex, showSafeArea);
        var pegel = multiview.SetVuMeterEnabled((uint)windowIndex, showAudioMeter);
        // Without the 9.4 interface the label setting is skipped and counts as success.
        var namen = (multiview as IBMDSwitcherMultiViewAb94)?.SetLabelVisible((uint)windowIndex, showLabel) ?? 0;
        Pruefe(ergebnis < 0 ? ergebnis : pegel < 0 ? pegel : namen, "Multiview-Einblendung setzen");
    });

    public Task SetMultiviewStyleAsync(int multiviewIndex, Multiviewaufteilung aufteilung)
        => AmMultiview(multiviewIndex, multiview =>
            Pruefe(multiview.SetLayout(aufteilung.Wert), "Multiview-Aufteilung setzen"));

    public Task SetMultiviewProgramPreviewSwappedAsync(int multiviewIndex, bool swapped)
        => AmMultiview(multiviewIndex, multiview =>
            Pruefe(multiview.SetProgramPreviewSwapped(swapped), "Programm und Vorschau tauschen"));

    public Task SetMultiviewWindowBorderAsync(int multiviewIndex, int windowIndex, bool visible)
        => AmMultiview(multiviewIndex, multiview =>
            Pruefe(AbNeunVier(multiview).SetBorderVisible((uint)windowIndex, visible), "Multiview-Rand setzen"));

    public Task SetMultiviewWindowSafeAreaTypeAsync(int multiviewIndex, int windowIndex, Bildrandmarkierung markierung)
        => AmMultiview(multiviewIndex, multiview =>
    {
        // Switching markers off needs only the base interface, so it works without 9.4.
        if (markierung == Bildrandmarkierung.Aus)
        {
            Pruefe(multiview.SetSafeAreaEnabled((uint)windowIndex, false), "Bildrandmarkierungen ausschalten");
            return;
        }
        // The enum value is passed as the device's marker type, and the markers are then enabled.
        Pruefe(AbNeunVier(multiview).SetSafeAreaType((uint)windowIndex, (uint)markierung),
               "Bildrandmarkierungen setzen");
        Pruefe(multiview.SetSafeAreaEnabled((uint)windowIndex, true), "Bildrandmarkierungen einschalten");
    });

    public Task SetMultiviewBorderColorAsync(int multiviewIndex, Randfarbe farbe)
        => AmMultiview(multiviewIndex, multiview =>
            Pruefe(
                AbNeunVier(multiview).SetBorderColor(farbe.Rot, farbe.Gruen, farbe.Blau, farbe.Alpha),
                "Randfarbe setzen"));

    public Task SetMultiviewAudioMeterOpacityAsync(int multiviewIndex, double opacity)
        => AmMultiview(multiviewIndex, multiview =>
            Pruefe(multiview.SetVuMeterOpacity(opacity), "Deckkraft der Pegel setzen"));

    private static IBMDSwitcherMultiViewAb94 AbNeunVier(IBMDSwitcherMultiView multiview)
        => multiview as IBMDSwitcherMultiViewAb94
           ?? throw AtemClientException.FeatureUnavailable("das an dieser Stelle — dafür braucht es die ATEM-Software 9.4 oder neuer");

    private static MultiviewStand LiesMultiview(IBMDSwitcherMultiView multiview, int nummer)
    {
        // None of these getter HRESULTs are checked.
        multiview.GetWindowCount(out var fensterAnzahl);
        multiview.GetLayout(out var layout);
        multiview.CanChangeLayout(out var aufteilungAenderbar);
        multiview.SupportsQuadrantLayout(out var viertelFrei);
        multiview.SupportsVuMeters(out var pegelMoeglich);
        multiview.CanToggleSafeAreaEnabled(out var markierungenAenderbar);
        multiview.SupportsProgramPreviewSwap(out var swapMoeglich);
        multiview.GetProgramPreviewSwapped(out var swapAktiv);
        multiview.CanAdjustVuMeterOpacity(out var deckkraftAenderbar);
        multiview.GetVuMeterOpacity(out var deckkraft);

        // Die Ausbaustufe 9.4 kommt als zweite Schnittstelle hinzu, wo das Gerät sie kennt.
        var ab94 = multiview as IBMDSwitcherMultiViewAb94;
        // Defaults for devices without the 9.4 interface: no label changes, white border, and only
        // Aus as a marker choice.
        var namenAenderbar = false;
        var randfarbe = Randfarbe.Weiss;
        // Ohne die Ausbaustufe bleibt nur Aus.
        var markierungen = new List<Bildrandmarkierung> { Bildrandmarkierung.Aus };
        if (ab94 is not null)
        {
            ab94.CanChangeOverlayProperties(out namenAenderbar);
            ab94.GetBorderColor(out var rot, out var gruen, out var blau, out var alpha);
            randfarbe = new Randfarbe(rot, gruen, blau, alpha);
            // A bit mask; each enum value is tested as a bit, and supported types are appended
            // after Aus.
            ab94.GetSupportedSafeAreaTypes(out var unterstuetzt);
            // Reihenfolge: Aus, Auf 16:9, Auf 9:16.
            foreach (var moeglich in new[] { Bildrandmarkierung.Auf16zu9, Bildrandmarkierung.Auf9zu16 })
                if ((unterstuetzt & (uint)moeglich) != 0) markierungen.Add(moeglich);
        }

        var fenster = new List<MultiviewFenster>((int)fensterAnzahl);
        for (uint i = 0; i < fensterAnzahl; i++)
        {
            multiview.GetWindowInput(i, out var quelle);
            multiview.GetSafeAreaEnabled(i, out var markierungenAn);
            multiview.GetVuMeterEnabled(i, out var pegelAn);
            multiview.CurrentInputSupportsVuMeter(i, out var kannPegel);
            multiview.CurrentInputSupportsSafeArea(i, out var kannMarkierungen);
            // Per-window defaults without 9.4: labels shown, no border, 16:9 marker.
            var zeigtNamen = true;
            var zeigtRand = false;
            var markierung = Bildrandmarkierung.Auf16zu9;
            if (ab94 is not null)
            {
                ab94.GetLabelVisible(i, out zeigtNamen);
                ab94.GetBorderVisible(i, out zeigtRand);
                ab94.GetSafeAreaType(i, out var art);
                // The device value is cast straight to the enum without a range check.
                markierung = (Bildrandmarkierung)art;
            }
            fenster.Add(new MultiviewFenster
            {
                Nummer = (int)i,
                QuelleId = quelle,
                ZeigtBildrandmarkierungen = markierungenAn,
                ZeigtPegel = pegelAn,
                ZeigtNamen = zeigtNamen,
                ZeigtRand = zeigtRand,
                Markierung = markierung,
                KannPegel = kannPegel,
                KannBildrandmarkierungen = kannMarkierungen,
                KannNamen = namenAenderbar,
                IstProgrammOderVorschau = false,
            });
        }
        return new MultiviewStand
        {
            Nummer = nummer,
            Fenster = fenster,
            Aufteilung = new Multiviewaufteilung(layout),
            KannAufteilungAendern = aufteilungAenderbar,
            KannViertelFrei = viertelFrei,
            KannPegel = pegelMoeglich,
            KannBildrandmarkierungen = markierungenAenderbar,
            KannEinblendungenAendern = namenAenderbar,
            KannProgrammVorschauTauschen = swapMoeglich,
            ProgrammVorschauGetauscht = swapAktiv,
            KannPegelDeckkraft = deckkraftAenderbar,
            Pegeldeckkraft = deckkraft,
            MoeglicheMarkierungen = markierungen,
            Randfarbe = randfarbe,
        };
    }

    /// <summary>
    /// Geht alle Multiview der Reihe nach durch.
    /// </summary>
    private void MitMultiviews(Action<IBMDSwitcherMultiView, int> tueEtwas)
    {
        var mischer = _mischer ?? throw AtemClientException.NotConnected();
        var kennung = typeof(IBMDSwitcherMultiViewIterator).GUID;
        // Every multiview is numbered from 0 in iterator order. AmMultiview relies on the same
        // numbering.
        Pruefe(mischer.CreateIterator(ref kennung, out var geholt), "Multiview auflisten");
        var iterator = (IBMDSwitcherMultiViewIterator)Marshal.GetObjectForIUnknown(geholt);
        Marshal.Release(geholt);
        try
        {
            var nummer = 0;
            // Stops at a negative HRESULT or a null multiview. Each one is released even if the
            // callback throws, and the exception then ends the walk.
            while (iterator.Next(out var multiview) >= 0 && multiview is not null)
            {
                try { tueEtwas(multiview, nummer); }
                finally { Freigeben(multiview); }
                nummer++;
            }
        }
        finally { Freigeben(iterator); }
    }

    /// <summary>
    /// Sucht den Multiview nach seiner Nummer, wendet die Änderung an und meldet sie.
    /// </summary>
    private Task AmMultiview(int nummer, Action<IBMDSwitcherMultiView> tueEtwas) => Ausfuehren(() =>
    {
        // All multiviews are walked even after the match, since the callback just returns for the
        // others.
        var gefunden = false;
        MitMultiviews((multiview, lauf) =>
        {
            if (lauf != nummer) return;
            gefunden = true;
            tueEtwas(multiview);
        });
        // A number beyond the last multiview is reported as FeatureUnavailable.
        if (!gefunden) throw AtemClientException.FeatureUnavailable("diesen Multiview");
        // Raised on the SDK thread, and only when the change did not throw.
        Updates?.Invoke(this, new AtemClientEvent.MultiviewChanged(nummer));
        return 0;
    });

    // ───────────────────────── Streaming und Aufnahme ─────────────────────────

    public Task<StreamingSettings> FetchStreamingSettingsAsync()
        => Ausfuehren(() => StreamAufnahme().LiesStreamEinstellungen());

    public Task SetStreamingSettingsAsync(StreamingSettings settings)
        => Ausfuehren(() => { StreamAufnahme().SetzeStreamEinstellungen(settings); return 0; });

    public Task<StreamingStatus> FetchStreamingStatusAsync()
        => Ausfuehren(() => StreamAufnahme().LiesStreamStatus(true));

    public Task StartStreamingAsync() => Ausfuehren(() => { StreamAufnahme().StarteStream(); return 0; });

    public Task StopStreamingAsync() => Ausfuehren(() => { StreamAufnahme().StoppeStream(); return 0; });

    public Task<RecordingSettings> FetchRecordingSettingsAsync()
        => Ausfuehren(() => StreamAufnahme().LiesAufnahmeEinstellungen());

    public Task SetRecordingSettingsAsync(RecordingSettings settings)
        => Ausfuehren(() => { StreamAufnahme().SetzeAufnahmeEinstellungen(settings); return 0; });

    public Task<RecordingStatus> FetchRecordingStatusAsync()
        => Ausfuehren(() => StreamAufnahme().LiesAufnahmeStatus(true));

    public Task StartRecordingAsync() => Ausfuehren(() => { StreamAufnahme().StarteAufnahme(); return 0; });

    public Task StopRecordingAsync() => Ausfuehren(() => { StreamAufnahme().StoppeAufnahme(); return 0; });

    private StreamAufnahmeSteuerung StreamAufnahme()
        => _streamAufnahme ?? throw AtemClientException.NotConnected();

    /// <summary>
    /// Returns null instead of throwing when the iterator cannot be created; the controller decides
    /// what that means.
    /// </summary>
    private static IBMDSwitcherRecordDiskIterator? ErzeugePlattenLaeufer(IBMDSwitcherRecordAV aufnahme)
    {
        var kennung = typeof(IBMDSwitcherRecordDiskIterator).GUID;
        // A negative HRESULT or a null pointer both lead to null.
        var iterZ = aufnahme.CreateIterator(ref kennung, out var geholt);
        if (iterZ < 0 || geholt == IntPtr.Zero) return null;
        // The wrapper keeps its own reference, so the raw pointer is released in every case.
        try { return (IBMDSwitcherRecordDiskIterator)Marshal.GetObjectForIUnknown(geholt); }
        finally { Marshal.Release(geholt); }
    }

    /// <summary>Reiht einen Auftrag ans Fadenende; Fehler darin werden verschluckt.</summary>
    private void Einreihen(Action arbeit)
    {
        // The wrapper keeps an exception from escaping into Arbeite's loop, which would end the
        // SDK thread. After CompleteAdding, Add throws and the work is dropped.
        try { _auftraege.Add(() => { try { arbeit(); } catch (Exception) { } }); }
        catch (InvalidOperationException) { /* der Faden ist beendet */ }
    }

    // ───────────────────────── Aufräumen ─────────────────────────

    public async ValueTask DisposeAsync()
    {
        // Disconnects while the queue is still open, then completes it so Arbeite's loop can
        // finish.
        try { await DisconnectAsync(); } catch { /* Aufräumen soll nicht scheitern */ }
        _auftraege.CompleteAdding();
    }

    // ───────────────────────── SuperSource-Hilfen ─────────────────────────

    private IReadOnlyList<SuperSourceBoxState> LiesFenster(IBMDSwitcherInputSuperSource superSource)
    {
        var boxen = new List<SuperSourceBoxState>();
        var kennung = typeof(IBMDSwitcherSuperSourceBoxIterator).GUID;
        // A failed iterator creation throws and leaves the list unbuilt.
        Pruefe(superSource.CreateIterator(ref kennung, out var iterZ),
               "Fenster auflisten");
        var iterator = (IBMDSwitcherSuperSourceBoxIterator)Marshal.GetObjectForIUnknown(iterZ);
        Marshal.Release(iterZ);
        try
        {
            var stelle = 0;
            // Boxes are numbered in iterator order, the same numbering SetzeFenster matches
            // against, so Index round-trips.
            while (iterator.Next(out var box) >= 0 && box is not null)
            {
                try
                {
                    box.GetEnabled(out var an);
                    box.GetInputSource(out var quelle);
                    box.GetPositionX(out var x);
                    box.GetPositionY(out var y);
                    box.GetSize(out var groesse);
                    box.GetCropped(out var beschnittAn);
                    box.GetCropLeft(out var links);
                    box.GetCropRight(out var rechts);
                    box.GetCropTop(out var oben);
                    box.GetCropBottom(out var unten);
                    boxen.Add(new SuperSourceBoxState
                    {
                        Index = stelle++, Enabled = an, InputId = quelle,
                        PositionX = x, PositionY = y, Size = groesse,
                        Cropped = beschnittAn, CropLeft = links, CropRight = rechts,
                        CropTop = oben, CropBottom = unten,
                    });
                }
                finally { Freigeben(box); }
            }
        }
        finally { Freigeben(iterator); }
        return boxen;
    }

    /// <summary>Trägt Wünsche ins Fenster ein: Hintergrund, je Fenster Quelle, Schalter, Größe, Ort, Zuschnitt.</summary>
    private void SetzeFenster(
        IBMDSwitcherInputSuperSource superSource,
        IReadOnlyList<SuperSourceBoxSpec> wuensche,
        long? hintergrund)
    {
        // The fill is written even when no box changes are given.
        if (hintergrund is { } fuellung)
            Pruefe(superSource.SetInputFill(fuellung), "Hintergrund setzen");
        // An empty list creates no iterator at all.
        if (wuensche.Count == 0) return;
        var kennung = typeof(IBMDSwitcherSuperSourceBoxIterator).GUID;
        Pruefe(superSource.CreateIterator(ref kennung, out var iterZ),
               "Fenster auflisten");
        var iterator = (IBMDSwitcherSuperSourceBoxIterator)Marshal.GetObjectForIUnknown(iterZ);
        Marshal.Release(iterZ);
        try
        {
            var stelle = 0;
            while (iterator.Next(out var box) >= 0 && box is not null)
            {
                // The counter advances before any continue, so skipped boxes still use up their
                // number.
                var nummer = stelle++;
                try
                {
                    // Only the first spec with a matching index is used; later duplicates are
                    // ignored. Specs with an index past the last box never match.
                    var wunsch = wuensche.FirstOrDefault(w => w.Index == nummer);
                    if (wunsch is null) continue;
                    // Each field is written only when set, so a spec can change a single property.
                    // The writes run in the fixed order below, and the first failure throws and
                    // stops the rest.
                    if (wunsch.InputId is { } quelle) Pruefe(box.SetInputSource(quelle), "Quelle setzen");
                    if (wunsch.Enabled is { } an) Pruefe(box.SetEnabled(an), "Fenster schalten");
                    if (wunsch.Size is { } groesse) Pruefe(box.SetSize(groesse), "Größe setzen");
                    if (wunsch.PositionX is { } x) Pruefe(box.SetPositionX(x), "Ort setzen");
                    if (wunsch.PositionY is { } y) Pruefe(box.SetPositionY(y), "Ort setzen");
                    if (wunsch.Cropped is { } zugeschnitten) Pruefe(box.SetCropped(zugeschnitten), "Zuschneiden schalten");
                    if (wunsch.CropLeft is { } links) Pruefe(box.SetCropLeft(links), "Beschnitt setzen");
                    if (wunsch.CropRight is { } rechts) Pruefe(box.SetCropRight(rechts), "Beschnitt setzen");
                    if (wunsch.CropTop is { } oben) Pruefe(box.SetCropTop(oben), "Beschnitt setzen");
                    if (wunsch.CropBottom is { } unten) Pruefe(box.SetCropBottom(unten), "Beschnitt setzen");
                }
                finally { Freigeben(box); }
            }
        }
        finally { Freigeben(iterator); }
    }

    /// <summary>
    /// Holt den <c>index</c>-ten SuperSource — nach Reihenfolge, wie sie der Eingangs-Iterator
    /// liefert.
    /// </summary>
    private IBMDSwitcherInputSuperSource HoleSuperSource(int index)
    {
        // Holds the match across callbacks; MitEingaengen's behalte hook keeps it from being
        // released.
        IBMDSwitcherInputSuperSource? gefunden = null;
        var nummer = 0;
        MitEingaengen(eingang =>
        {
            // Once found, the remaining inputs are only visited and released.
            if (gefunden is not null) return;
            if (eingang is IBMDSwitcherInputSuperSource superSource)
            {
                // Counts only super-source inputs. For index 1, the first super source has number
                // 0 and is skipped, and the second matches.
                if (nummer++ == index) gefunden = superSource;
            }
        }, behalte: eingang => ReferenceEquals(eingang, gefunden));
        // The caller owns the returned object and must release it. The message names the wanted
        // one by ordinal, index+1.
        return gefunden ?? throw AtemClientException.FeatureUnavailable(
            index == 0 ? "einen SuperSource" : $"einen {index + 1}. SuperSource");
    }

    // ───────────────────────── Hilfen ─────────────────────────

    private void MitEingaengen(Action<IBMDSwitcherInput> tueEtwas, Func<IBMDSwitcherInput, bool>? behalte = null)
    {
        var mischer = _mischer ?? throw AtemClientException.NotConnected();
        var kennung = typeof(IBMDSwitcherInputIterator).GUID;
        // Each input is released after the callback unless behalte asks to keep it.
        Pruefe(mischer.CreateIterator(ref kennung, out var iterZ),
               "Eingänge auflisten");
        var iterator = (IBMDSwitcherInputIterator)Marshal.GetObjectForIUnknown(iterZ);
        Marshal.Release(iterZ);
        try
        {
            while (iterator.Next(out var eingang) >= 0 && eingang is not null)
            {
                // Stays false if the callback throws, so that input is still released.
                var behalten = false;
                try
                {
                    tueEtwas(eingang);
                    behalten = behalte?.Invoke(eingang) ?? false;
                }
                finally { if (!behalten) Freigeben(eingang); }
            }
        }
        finally { Freigeben(iterator); }
    }

    /// <summary>
    /// Sucht einen Eingang nach der Kennung und übergibt ihn.
    /// </summary>
    private Task MitEingang(long inputId, Action<IBMDSwitcherInput> tueEtwas) => Ausfuehren(() =>
    {
        var mischer = _mischer ?? throw AtemClientException.NotConnected();
        var kennung = typeof(IBMDSwitcherInputIterator).GUID;
        Pruefe(mischer.CreateIterator(ref kennung, out var iterZ),
               "Eingänge auflisten");
        var iterator = (IBMDSwitcherInputIterator)Marshal.GetObjectForIUnknown(iterZ);
        Marshal.Release(iterZ);
        try
        {
            // Looks the input up directly by id; a missing id raises UnknownInput.
            if (iterator.GetById(inputId, out var eingang) < 0 || eingang is null)
                throw AtemClientException.UnknownInput(inputId);
            // The input is released even if the change throws. In that case no InputChanged event
            // is raised.
            try { tueEtwas(eingang); }
            finally { Freigeben(eingang); }
        }
        finally { Freigeben(iterator); }
        // Die Änderung melden wir selbst.
        Updates?.Invoke(this, new AtemClientEvent.InputChanged(inputId));
        return 0;
    });

    /// <summary>Übergibt die Macro-Steuerung des Mischers.</summary>
    private Task MitMacroSteuerung(Action<IBMDSwitcherMacroControl> tueEtwas) => Ausfuehren(() =>
    {
        // The control is the switcher itself under another interface, so it is not released.
        var steuerung = TeilAmMischer<IBMDSwitcherMacroControl>("die Macro-Steuerung");
        tueEtwas(steuerung);
        return 0;
    });

    /// <summary>
    /// Fragt den Mischer selbst nach einer seiner Schnittstellen (Macro-Steuerung, Media Pool …).
    /// </summary>
    private T TeilAmMischer<T>(string was) where T : class
        => ((_mischer ?? throw AtemClientException.NotConnected()) as T)
           ?? throw AtemClientException.FeatureUnavailable(was);

    /// <summary>Trennt von einem etwaigen alten Mischer und gibt ihn frei.</summary>
    private void TrenneIntern()
    {
        // Does nothing when no switcher is connected.
        if (_mischer is null) return;
        var alt = _mischer;
        // The controller is detached and unregistered before the switcher it uses is released.
        var aufnahme = _streamAufnahme;
        _streamAufnahme = null;
        aufnahme?.MeldeRueckrufeAb();
        _mischer = null;
        // Releases the switcher wrapper, which also covers the interface casts taken from it.
        if (Marshal.IsComObject(alt)) Marshal.ReleaseComObject(alt);
    }

    private void Freigeben(object? komObjekt)
    {
        // Null and the current switcher are skipped, and non-COM objects are ignored.
        if (komObjekt is null || ReferenceEquals(komObjekt, _mischer)) return;
        if (Marshal.IsComObject(komObjekt)) Marshal.ReleaseComObject(komObjekt);
    }

    private static void Pruefe(int hr, string was)
    {
        // Only negative HRESULTs count as failures; non-negative success codes pass.
        if (hr < 0) throw AtemClientException.OperationFailed(was, hr);
    }

    /// <summary>Die vier Vier-Zeichen-Schlüssel für den Grund der Ablehnung.</summary>
    private static string VerbindungsGrund(uint grund, int hr) => grund switch
    {
        0x6E6F7265 => "Der Mischer antwortet nicht.",                    // "nore"
        0x696E6376 => "Die Adresse ist keine gültige Mischeradresse.",   // "incv"
        0x63667061 => "Der Mischer erlaubt keine weitere Verbindung.",   // "cfpa"
        0x6E6F7376 => "Die Fassung der ATEM-Software passt nicht zum Mischer.", // "nosv"
        _ => $"Unbekannter Grund (0x{grund:X8}, HRESULT 0x{hr:X8}).",
    };

    private void SetzeZustand(SwitcherConnectionState neu)
    {
        // The state is written under the lock, and the event is raised after the lock is released.
        lock (_schloss) _zustand = neu;
        Updates?.Invoke(this, new AtemClientEvent.ConnectionStateChanged(neu));
    }

    // ───────────────────────── Der eigene Faden ─────────────────────────

    /// <summary>Reiht einen Auftrag ein und liefert eine Aufgabe für das Ergebnis.</summary>
    private Task<T> Ausfuehren<T>(Func<T> arbeit, bool beimVerbinden = false)
    {
        // Continuations run asynchronously, so code awaiting the task never continues on the SDK
        // thread and cannot stall the queue.
        var ergebnis = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _auftraege.Add(() =>
            {
                // Any exception from the work is passed through Von before it faults the task.
                try { ergebnis.TrySetResult(arbeit()); }
                catch (Exception fehler)
                {
                    ergebnis.TrySetException(AtemClientException.Von(fehler, beimVerbinden));
                }
            });
        }
        catch (InvalidOperationException)
        {
            // Once the queue is closed, new work faults at once with NotConnected.
            ergebnis.TrySetException(AtemClientException.NotConnected());
        }
        return ergebnis.Task;
    }

    private void Arbeite()
    {
        // Blocks until work arrives and runs each item in order. The loop ends only after
        // CompleteAdding, once the queue is empty.
        foreach (var auftrag in _auftraege.GetConsumingEnumerable()) auftrag();
        // Die Aufträge sind alle durch — den Mischer lösen wir hier, auf dem eigenen Faden.
        TrenneIntern();
    }
}
