/*
 * Reads and changes a mixer's streaming and recording outputs, starts and stops them, and turns
 * the mixer's COM callbacks into client events. StreamAufnahmeSteuerung checks once, in its
 * constructor, which of the two interfaces the mixer object implements. Each public operation then
 * calls that interface through Fuehre, which turns failing HRESULTs and foreign exceptions into
 * AtemClientException. The two callback classes only sort each notification into a settings change
 * or a status change and call the matching delegate, which hands the work to the injected queue.
 * MeldeRueckrufeAb sets a closed flag, so nothing queued or called back after it reports an event.
 */
using System.Runtime.InteropServices;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Zustand der Streaming-Ausgabe.
/// </summary>
public sealed record StreamingStatus
{
    public MediaTransportState State { get; init; }
    public StreamingError Error { get; init; }
    /// <summary>Sendedauer in Sekunden.</summary>
    public int DurationSeconds { get; init; }
    /// <summary>Bitrate des Programm-Ausgangs in Bit je Sekunde.</summary>
    public int EncodingBitrateBitsPerSecond { get; init; }
    /// <summary>Füllstand des Sendepuffers, zwischen 0.0 und 1.0.</summary>
    public double CacheUsed { get; init; }
    /// <summary>
    /// Defaults to true, and LiesStreamStatus also reports true when the availability query itself
    /// fails, so false only appears when the mixer answers that streaming is not possible.
    /// </summary>
    public bool IsAvailable { get; init; } = true;
}

/// <summary>
/// Einstellungen der Aufnahme-Ausgabe: Dateiname und die Ziel-Platten.
/// </summary>
public sealed record RecordingSettings
{
    /// <summary>Dateiname der Aufnahme.</summary>
    public string FilenamePrefix { get; init; } = "";
    /// <summary>
    /// Filled only when reading; SetzeAufnahmeEinstellungen writes the filename alone and ignores
    /// this list.
    /// </summary>
    public IReadOnlyList<string> TargetDiskNames { get; init; } = [];
}

/// <summary>
/// Zustand der Aufnahme-Ausgabe.
/// </summary>
public sealed record RecordingStatus
{
    public MediaTransportState State { get; init; }
    public RecordingError Error { get; init; }
    /// <summary>Aufnahmedauer in Sekunden.</summary>
    public int DurationSeconds { get; init; }
    /// <summary>Verbleibende Aufnahmezeit in Sekunden, sofern der Mischer sie liefert.</summary>
    public int? RemainingSeconds { get; init; }
    /// <summary>
    /// As with streaming, true also covers a failed availability query; only an explicit "not
    /// possible" answer from the mixer yields false.
    /// </summary>
    public bool IsAvailable { get; init; } = true;
}

/// <summary>
/// Rückruf des Streaming-Ablegers: leitet Änderungen an Einstellungen und Zustand an die Steuerung weiter.
/// </summary>
[ComVisible(true)]
public sealed class StreamRueckruf : IBMDSwitcherStreamRTMPCallback, IBMDSwitcherStreamRTMPCallbackAktuell
{
    /// <summary>
    /// Called for changes that require re-reading the output state; the delegate carries no data,
    /// so the receiver must query the current values itself.
    /// </summary>
    private readonly Action _beiStatus;
    private readonly Action _beiEinstellungen;

    internal StreamRueckruf(Action beiStatus, Action beiEinstellungen)
    {
        _beiStatus = beiStatus;
        _beiEinstellungen = beiEinstellungen;
    }

    /// <summary>
    /// Event codes in the first group call the settings delegate and those in the second group call
    /// the status delegate; any other code is ignored. Exceptions from the delegates are swallowed
    /// and S_OK is returned in every case, so a failing handler never throws back into the mixer's
    /// notification call.
    /// </summary>
    public int Notify(uint eventType)
    {
        try
        {
            switch (eventType)
            {
                case 1819238758:
                case 1918984803:
                case 1920164451:
                case 1920166755:
                case 1920167528:
                case 1920169315:
                case 1936093283:
                    _beiEinstellungen();
                    break;
                case 1920164707:
                case 1920164981:
                case 1920165219:
                case 1920229731:
                    _beiStatus();
                    break;
            }
        }
        catch (Exception)
        {
        }

        return RueckrufFenster.S_OK;
    }

    /// <summary>
    /// The passed state and error are ignored; the status delegate ends in LiesStreamStatus, which
    /// reads both again from the mixer.
    /// </summary>
    public int NotifyStatus(uint stateType, uint error)
    {
        try
        {
            _beiStatus();
        }
        catch (Exception)
        {
        }

        return RueckrufFenster.S_OK;
    }

    /// <summary>
    /// Destination notifications are acknowledged without raising any event.
    /// </summary>
    public int NotifyCloudStreamingDestination(uint eventType, uint id) => RueckrufFenster.S_OK;
}

/// <summary>
/// Rückruf des Aufnahme-Ablegers: siehe <see cref="StreamRueckruf"/>.
/// </summary>
[ComVisible(true)]
public sealed class AufnahmeRueckruf : IBMDSwitcherRecordAVCallback
{
    private readonly Action _beiStatus;
    private readonly Action _beiEinstellungen;

    internal AufnahmeRueckruf(Action beiStatus, Action beiEinstellungen)
    {
        _beiStatus = beiStatus;
        _beiEinstellungen = beiEinstellungen;
    }

    /// <summary>
    /// One code counts as a settings change and three codes as status changes; unknown codes are
    /// acknowledged and dropped.
    /// </summary>
    public int Notify(uint eventType)
    {
        try
        {
            switch (eventType)
            {
                case 1919772259:
                    _beiEinstellungen();
                    break;
                case 1919186275:
                case 1919770998:
                case 1919775843:
                    _beiStatus();
                    break;
            }
        }
        catch (Exception)
        {
        }

        return RueckrufFenster.S_OK;
    }

    /// <summary>
    /// A change in the working set alters the target disks that LiesAufnahmeEinstellungen reports,
    /// so it is treated as a settings change.
    /// </summary>
    public int NotifyWorkingSetChange(uint workingSetIndex, uint diskId)
    {
        try
        {
            _beiEinstellungen();
        }
        catch (Exception)
        {
        }

        return RueckrufFenster.S_OK;
    }

    /// <summary>
    /// Disk availability feeds into the remaining time and availability in the recording status, so
    /// it triggers a status report.
    /// </summary>
    public int NotifyDiskAvailability(uint eventType, uint diskId)
    {
        try
        {
            _beiStatus();
        }
        catch (Exception)
        {
        }

        return RueckrufFenster.S_OK;
    }

    public int NotifyStatus(uint stateType, uint error)
    {
        try
        {
            _beiStatus();
        }
        catch (Exception)
        {
        }

        return RueckrufFenster.S_OK;
    }
}

/// <summary>
/// Streaming- und Aufnahme-Funktionen des Mischers: nur verfügbar, wenn der Mischer die jeweilige
/// Schnittstelle anbietet; die Rückrufe werden weich angemeldet.
/// </summary>
internal sealed class StreamAufnahmeSteuerung
{
    /// <summary>
    /// Null when the mixer does not implement the interface; every operation on it then fails
    /// through Strom with FeatureUnavailable.
    /// </summary>
    private readonly IBMDSwitcherStreamRTMP? _stream;
    private readonly IBMDSwitcherRecordAV? _aufnahme;
    private readonly Action<AtemClientEvent> _melde;
    private readonly Action<Action> _einreihen;
    /// <summary>
    /// Optional factory for the disk iterator; without it, TargetDiskNames is always empty.
    /// </summary>
    private readonly Func<IBMDSwitcherRecordAV, IBMDSwitcherRecordDiskIterator?>? _plattenLaeufer;
    /// <summary>
    /// Called on every COM object fetched in LiesPlattennamen once it has been used; defaults to
    /// doing nothing.
    /// </summary>
    private readonly Action<object?> _freigeben;

    private StreamRueckruf? _streamRueckruf;
    private AufnahmeRueckruf? _aufnahmeRueckruf;
    // Je Art nur eine Statusmeldung auf einmal in der Warteschlange.
    private int _streamOffen;
    /// <summary>
    /// 0 means no recording status report is queued and 1 means one is waiting; it works like
    /// _streamOffen.
    /// </summary>
    private int _aufnahmeOffen;
    // Nach dem Abmelden: spätere Rückrufe dürfen keine Ereignisse mehr melden.
    private volatile bool _geschlossen;

    /// <summary>
    /// The interface casts happen only here; the mixer object itself is not stored.
    /// </summary>
    public StreamAufnahmeSteuerung(
        object mischer,
        Action<AtemClientEvent> melde,
        Action<Action> einreihen,
        Func<IBMDSwitcherRecordAV, IBMDSwitcherRecordDiskIterator?>? plattenLaeufer = null,
        Action<object?>? freigeben = null)
    {
        ArgumentNullException.ThrowIfNull(mischer);
        ArgumentNullException.ThrowIfNull(melde);
        ArgumentNullException.ThrowIfNull(einreihen);
        _stream = mischer as IBMDSwitcherStreamRTMP;
        _aufnahme = mischer as IBMDSwitcherRecordAV;
        _melde = melde;
        _einreihen = einreihen;
        _plattenLaeufer = plattenLaeufer;
        _freigeben = freigeben ?? (_ => { });
    }

    /// <summary>
    /// True as soon as at least one of the two registrations has succeeded.
    /// </summary>
    public bool RueckrufeAktiv => _streamRueckruf is not null || _aufnahmeRueckruf is not null;

    /// <summary>
    /// Each output is registered on its own. A failed registration leaves its field null, so
    /// MeldeRueckrufeAb skips removing that callback.
    /// </summary>
    public void MeldeRueckrufeAn()
    {
        var stream = _stream;
        if (stream is not null)
        {
            var rueckruf = new StreamRueckruf(StreamStatusAnstehend, StreamEinstellungenAnstehend);
            if (WeichAnmelden(() => stream.AddCallback(rueckruf)))
            {
                _streamRueckruf = rueckruf;
            }
        }

        var aufnahme = _aufnahme;
        if (aufnahme is not null)
        {
            var rueckruf = new AufnahmeRueckruf(AufnahmeStatusAnstehend, AufnahmeEinstellungenAnstehend);
            if (WeichAnmelden(() => aufnahme.AddCallback(rueckruf)))
            {
                _aufnahmeRueckruf = rueckruf;
            }
        }
    }

    // Ein Fehlschlag beim Anmelden wird nicht weitergereicht; die Funktion bleibt dann ohne Rückrufe.
    private static bool WeichAnmelden(Func<int> anmelden)
    {
        try
        {
            // A negative HRESULT counts as failure, just like an exception thrown by the call.
            return anmelden() >= 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The flag is set first, so callbacks that arrive while callbacks are being removed, and
    /// actions already queued, report nothing. The fields are cleared before each removal, so
    /// RueckrufeAktiv turns false even if RemoveCallback throws.
    /// </summary>
    public void MeldeRueckrufeAb()
    {
        _geschlossen = true;
        var stream = _stream;
        var streamRueckruf = _streamRueckruf;
        _streamRueckruf = null;
        if (stream is not null && streamRueckruf is not null)
        {
            try { stream.RemoveCallback(streamRueckruf); }
            catch (Exception) { }
        }

        var aufnahme = _aufnahme;
        var aufnahmeRueckruf = _aufnahmeRueckruf;
        _aufnahmeRueckruf = null;
        if (aufnahme is not null && aufnahmeRueckruf is not null)
        {
            try { aufnahme.RemoveCallback(aufnahmeRueckruf); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Reiht eine Statusmeldung ein; weitere Rückrufe bis zu deren Ausführung werden zusammengefasst.
    /// </summary>
    private void StreamStatusAnstehend()
    {
        if (_geschlossen) return;
        // Example: three status callbacks arrive before the queue runs. The first swaps 0 to 1 and
        // queues an action, and the other two see 1 and return. The queued action resets the flag
        // before reading, so a callback during that read queues a fresh report instead of being
        // lost.
        if (Interlocked.Exchange(ref _streamOffen, 1) == 1) return;
        _einreihen(() =>
        {
            Interlocked.Exchange(ref _streamOffen, 0);
            if (!_geschlossen) MeldeStreamStatus();
        });
    }

    private void AufnahmeStatusAnstehend()
    {
        if (_geschlossen) return;
        if (Interlocked.Exchange(ref _aufnahmeOffen, 1) == 1) return;
        _einreihen(() =>
        {
            Interlocked.Exchange(ref _aufnahmeOffen, 0);
            if (!_geschlossen) MeldeAufnahmeStatus();
        });
    }

    /// <summary>
    /// Settings notifications are not merged, so each callback queues its own data-free event.
    /// </summary>
    private void StreamEinstellungenAnstehend()
    {
        if (_geschlossen) return;
        _einreihen(() =>
        {
            if (!_geschlossen) _melde(new AtemClientEvent.StreamingSettingsChanged());
        });
    }

    private void AufnahmeEinstellungenAnstehend()
    {
        if (_geschlossen) return;
        _einreihen(() =>
        {
            if (!_geschlossen) _melde(new AtemClientEvent.RecordingSettingsChanged());
        });
    }

    /// <summary>
    /// Any failing getter aborts with OperationFailed naming that step. Null strings become empty,
    /// and the unsigned bitrates are clamped to int.
    /// </summary>
    public StreamingSettings LiesStreamEinstellungen() => Fuehre(() =>
    {
        var stream = Strom();
        Pruefe(stream.GetServiceName(out var dienst), "Streaming-Dienst lesen");
        Pruefe(stream.GetUrl(out var url), "Streaming-Adresse lesen");
        Pruefe(stream.GetKey(out var schluessel), "Stream-Schlüssel lesen");
        Pruefe(stream.GetVideoBitrates(out var videoNiedrig, out var videoHoch), "Video-Bitrate lesen");
        Pruefe(stream.GetAudioBitrates(out var audioNiedrig, out var audioHoch), "Audio-Bitrate lesen");
        return new StreamingSettings
        {
            ServiceName = dienst ?? "",
            Url = url ?? "",
            StreamKey = schluessel ?? "",
            VideoBitrateLowBitsPerSecond = Begrenze(videoNiedrig),
            VideoBitrateHighBitsPerSecond = Begrenze(videoHoch),
            AudioBitrateLowBitsPerSecond = Begrenze(audioNiedrig),
            AudioBitrateHighBitsPerSecond = Begrenze(audioHoch),
        };
    });

    /// <summary>
    /// The validation runs inside Fuehre, so its exceptions are wrapped too. The fields are written
    /// one after another, so a failure at a later step leaves the earlier values already set on the
    /// mixer. The event is raised directly, and only after every write has succeeded.
    /// </summary>
    public void SetzeStreamEinstellungen(StreamingSettings einstellungen)
    {
        ArgumentNullException.ThrowIfNull(einstellungen);
        Fuehre(() =>
        {
            einstellungen.PruefeFuerGeraet();
            var stream = Strom();
            Pruefe(stream.SetServiceName(einstellungen.ServiceName ?? ""), "Streaming-Dienst setzen");
            Pruefe(stream.SetUrl(einstellungen.Url ?? ""), "Streaming-Adresse setzen");
            Pruefe(stream.SetKey(einstellungen.StreamKey ?? ""), "Stream-Schlüssel setzen");
            Pruefe(
                stream.SetVideoBitrates(
                    (uint)einstellungen.VideoBitrateLowBitsPerSecond,
                    (uint)einstellungen.VideoBitrateHighBitsPerSecond),
                "Video-Bitrate setzen");
            Pruefe(
                stream.SetAudioBitrates(
                    (uint)einstellungen.AudioBitrateLowBitsPerSecond,
                    (uint)einstellungen.AudioBitrateHighBitsPerSecond),
                "Audio-Bitrate setzen");
        });
        _melde(new AtemClientEvent.StreamingSettingsChanged());
    }

    /// <summary>
    /// Only GetStatus must succeed. If their queries fail, duration, bitrate and buffer fill fall
    /// back to 0 and availability falls back to true. The result of RequestDuration is discarded,
    /// and GetDuration is read either way.
    /// </summary>
    public StreamingStatus LiesStreamStatus(bool dauerAnfordern) => Fuehre(() =>
    {
        var stream = Strom();
        Pruefe(stream.GetStatus(out var zustand, out var fehler), "Streaming-Zustand lesen");
        if (dauerAnfordern)
        {
            _ = stream.RequestDuration();
        }
        var dauer = stream.GetDuration(out var sekunden) >= 0 ? Begrenze(sekunden) : 0;
        var bitrate = stream.GetEncodingBitrate(out var bits) >= 0 ? Begrenze(bits) : 0;
        var fuellung = stream.GetCacheUsed(out var anteil) >= 0 ? anteil : 0d;
        var verfuegbar = stream.IsStreamingAvailable(out var moeglich) < 0 || moeglich;
        return new StreamingStatus
        {
            State = StreamAufnahmeWerte.LiesStreamZustand(zustand),
            Error = StreamAufnahmeWerte.LiesStreamFehler(fehler),
            DurationSeconds = dauer,
            EncodingBitrateBitsPerSecond = bitrate,
            CacheUsed = fuellung,
            IsAvailable = verfuegbar,
        };
    });

    /// <summary>
    /// A failing start throws before any status is reported. Afterwards the status is read and
    /// reported directly on the calling thread, not through the queue.
    /// </summary>
    public void StarteStream()
    {
        Fuehre(() => Pruefe(Strom().StartStreaming(), "Streaming starten"));
        MeldeStreamStatus();
    }

    public void StoppeStream()
    {
        Fuehre(() => Pruefe(Strom().StopStreaming(), "Streaming stoppen"));
        MeldeStreamStatus();
    }

    /// <summary>
    /// Only AtemClientException is caught; other exceptions thrown by _melde itself still propagate
    /// to the caller of start or stop.
    /// </summary>
    private void MeldeStreamStatus()
    {
        try
        {
            _melde(new AtemClientEvent.StreamingStatusChanged(LiesStreamStatus(dauerAnfordern: false)));
        }
        catch (AtemClientException)
        {
            /* Der Status nachträglich anzuzeigen ist eine Zugabe; der Befehl ist bereits abgesetzt. */
        }
    }

    /// <summary>
    /// Reads the filename and resolves the disk names; only the filename read can make this fail.
    /// </summary>
    public RecordingSettings LiesAufnahmeEinstellungen() => Fuehre(() =>
    {
        var aufnahme = Aufnahme();
        Pruefe(aufnahme.GetFilename(out var name), "Dateinamen lesen");
        return new RecordingSettings
        {
            FilenamePrefix = name ?? "",
            TargetDiskNames = LiesPlattennamen(aufnahme),
        };
    });

    /// <summary>
    /// Only the filename is written; TargetDiskNames in the argument has no effect.
    /// </summary>
    public void SetzeAufnahmeEinstellungen(RecordingSettings einstellungen)
    {
        ArgumentNullException.ThrowIfNull(einstellungen);
        Fuehre(() =>
        {
            var aufnahme = Aufnahme();
            Pruefe(aufnahme.SetFilename(einstellungen.FilenamePrefix ?? ""), "Dateinamen setzen");
        });
        _melde(new AtemClientEvent.RecordingSettingsChanged());
    }

    /// <summary>
    /// RemainingSeconds becomes null when its query fails, which keeps "unknown" apart from a
    /// reported 0.
    /// </summary>
    public RecordingStatus LiesAufnahmeStatus(bool dauerAnfordern) => Fuehre(() =>
    {
        var aufnahme = Aufnahme();
        Pruefe(aufnahme.GetStatus(out var zustand, out var fehler), "Aufnahme-Zustand lesen");
        if (dauerAnfordern)
        {
            _ = aufnahme.RequestDuration();
        }
        var dauer = aufnahme.GetDuration(out var sekunden) >= 0 ? Begrenze(sekunden) : 0;
        var frei = aufnahme.GetTotalRecordingTimeAvailable(out var freiSekunden) >= 0
            ? Begrenze(freiSekunden)
            : (int?)null;
        var verfuegbar = aufnahme.IsProgramRecordingAvailable(out var moeglich) < 0 || moeglich;
        return new RecordingStatus
        {
            State = StreamAufnahmeWerte.LiesAufnahmeZustand(zustand),
            Error = StreamAufnahmeWerte.LiesAufnahmeFehler(fehler),
            DurationSeconds = dauer,
            RemainingSeconds = frei,
            IsAvailable = verfuegbar,
        };
    });

    public void StarteAufnahme()
    {
        Fuehre(() => Pruefe(Aufnahme().StartRecording(), "Aufnahme starten"));
        MeldeAufnahmeStatus();
    }

    public void StoppeAufnahme()
    {
        Fuehre(() => Pruefe(Aufnahme().StopRecording(), "Aufnahme stoppen"));
        MeldeAufnahmeStatus();
    }

    private void MeldeAufnahmeStatus()
    {
        try
        {
            _melde(new AtemClientEvent.RecordingStatusChanged(LiesAufnahmeStatus(dauerAnfordern: false)));
        }
        catch (AtemClientException)
        {
            /* Der Status nachträglich anzuzeigen ist eine Zugabe; der Befehl ist bereits abgesetzt. */
        }
    }

    /// <summary>
    /// The working set limit gives the number of disk slots. Each slot is mapped to a disk id and
    /// resolved through the iterator, and slots that fail to resolve or have a blank volume name
    /// are skipped. Example: with a limit of 2, slot 0 on a disk named A and a failed lookup for
    /// slot 1, the result is the list with A alone. The list is empty without a factory, after a
    /// failed limit query or with a limit of 0.
    /// </summary>
    private IReadOnlyList<string> LiesPlattennamen(IBMDSwitcherRecordAV aufnahme)
    {
        if (_plattenLaeufer is null || aufnahme.GetWorkingSetLimit(out var arbeitsmenge) < 0 || arbeitsmenge == 0)
        {
            return [];
        }

        var platten = _plattenLaeufer(aufnahme);
        if (platten is null)
        {
            return [];
        }

        var namen = new List<string>();
        try
        {
            for (uint index = 0; index < arbeitsmenge; index++)
            {
                if (aufnahme.GetWorkingSetDisk(index, out var id) < 0
                    || platten.GetById(id, out var platte) < 0
                    || platte is null)
                {
                    continue;
                }

                try
                {
                    if (platte.GetVolumeName(out var name) >= 0 && !string.IsNullOrWhiteSpace(name))
                    {
                        namen.Add(name);
                    }
                }
                finally
                {
                    // Each disk object is released even when GetVolumeName throws; the iterator is
                    // released in the outer finally after the loop.
                    _freigeben(platte);
                }
            }
        }
        finally
        {
            _freigeben(platten);
        }

        return namen;
    }

    /// <summary>
    /// The thrown exception is an AtemClientException, so Fuehre passes it on unwrapped.
    /// </summary>
    private IBMDSwitcherStreamRTMP Strom() => _stream
        ?? throw AtemClientException.FeatureUnavailable("Streaming");

    private IBMDSwitcherRecordAV Aufnahme() => _aufnahme
        ?? throw AtemClientException.FeatureUnavailable("Aufnahme");

    /// <summary>
    /// Follows the COM convention that only negative HRESULTs are errors, so positive success codes
    /// pass as well.
    /// </summary>
    private static void Pruefe(int hr, string was)
    {
        if (hr < 0)
        {
            throw AtemClientException.OperationFailed(was, hr);
        }
    }

    /// <summary>
    /// Clamps instead of letting the value wrap, so for example 3,000,000,000 becomes 2,147,483,647
    /// rather than a negative number.
    /// </summary>
    private static int Begrenze(ulong wert) => (int)Math.Min(wert, int.MaxValue);

    private static int Begrenze(uint wert) => (int)Math.Min(wert, int.MaxValue);

    /// <summary>
    /// The filter lets AtemClientException through unchanged, so the callers' own failures keep
    /// their step names, while every other exception is wrapped once.
    /// </summary>
    private static T Fuehre<T>(Func<T> arbeit)
    {
        try
        {
            return arbeit();
        }
        catch (Exception ausnahme) when (ausnahme is not AtemClientException)
        {
            throw AtemClientException.Von(ausnahme, false);
        }
    }

    /// <summary>
    /// Adapts void work to the generic overload with a dummy result, so both overloads share the
    /// same exception handling.
    /// </summary>
    private static void Fuehre(Action arbeit) => Fuehre(() => { arbeit(); return 0; });
}
