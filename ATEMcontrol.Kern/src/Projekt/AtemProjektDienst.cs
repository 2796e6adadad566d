/*
 * Reads chosen parts of a connected switcher's state into an AtemProjekt (input labels,
 * multiviews, streaming, recording, and macros when they can be read) and writes a stored project
 * back onto a switcher. Reads go through Gelesen and GelesenWennVorhanden, which turn every
 * non-client exception into an AtemClientException; the optional variant turns a missing feature
 * into null. Writing handles one area at a time. Each area first reads the device's current state,
 * compares it with the stored values and issues a set call only where they differ. Outcomes go
 * into the ProjektBericht lists Geaendert, Uebersprungen and Probleme instead of being thrown, and
 * VersucheAsync wraps most individual set calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ATEMcontrol.Kern.Atem;
using static ATEMcontrol.Kern.Sprache.Localization;

namespace ATEMcontrol.Kern.Projekt;

/// <summary>Liest Beschriftungen, Multiview, Streaming und Aufnahme aus einem Gerät in ein
/// <see cref="AtemProjekt"/> und überträgt ein solches Projekt wieder.
/// <para>Teile, die das Gerät nicht kann, werden nicht in das Projekt geschrieben (beim Lesen) bzw.
/// erscheinen im <see cref="ProjektBericht"/> als „übersprungen" (beim Übertragen) — statt als Fehler.</para>
/// <para>Das Übertragen prüft gegen den frisch gelesenen Zustand, was sich geändert hat, und schreibt diese Stelle;
/// das vermeidet unnötige Schreibzugriffe. Weiche Fehler (ein nicht präsentes Fenster, ein nicht aufteilbarer Multiview)
/// werden gesammelt statt alles abzubrechen.</para></summary>
public static class AtemProjektDienst
{
    /// <summary>Normale Wartezeit zwischen dem Umstellen der Ansicht und dem Wiederlesen des Multiview, wenn der Aufrufer
    /// keine gibt.</summary>
    public static readonly TimeSpan StandardWartezeitNachAufteilung = TimeSpan.FromMilliseconds(400);

    /// <summary>Die Bereiche, die es unabhängig vom Gerätemodell gibt.</summary>
    public static IReadOnlyList<AtemProjektBereich> UnterstuetzteBereiche { get; } = new[]
    {
        AtemProjektBereich.Beschriftungen, AtemProjektBereich.Multiview, AtemProjektBereich.Streaming, AtemProjektBereich.Aufnahme,
    };

    /// <summary>Ob der Umfang <paramref name="bereich"/> übertragen wird und in einem Projekt steht.</summary>
    public static bool IstUnterstuetzt(AtemProjektBereich bereich) => bereich switch
    {
        AtemProjektBereich.Beschriftungen => true, AtemProjektBereich.Multiview => true,
        AtemProjektBereich.Streaming => true, AtemProjektBereich.Aufnahme => true,
        _ => false,
    };

    /// <summary>Liest die gewählten Bereiche aus dem verbundenen <paramref name="client"/> in ein Projekt.</summary>
    public static async Task<AtemProjekt> ErstellenAsync(IAtemClient client, string geraetName, string geraetAdresse, IEnumerable<AtemProjektBereich> bereiche)
    {
        // Unlike ZurueckspielenAsync, reading throws on null arguments and on a missing connection
        // instead of reporting into a result.
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(bereiche);
        if (!client.ConnectionState.IstVerbunden) { throw AtemClientException.NotConnected(); }

        // The set removes duplicate areas. Any area not selected stays null in the project, so a
        // later write-back skips it.
        var gewaehlt = bereiche.ToHashSet();
        IReadOnlyList<ProjektEingang>? eingaenge = null;
        if (gewaehlt.Contains(AtemProjektBereich.Beschriftungen))
        {
            // Labels and multiviews are read through Gelesen, so a missing feature here propagates
            // as an exception and aborts the whole read.
            var gelesen = await Gelesen(client.FetchInputsAsync);
            // Every read input is stored with signalDa set to true.
            eingaenge = gelesen.Select(e => ProjektEingang.AusSwitcherInput(e, signalDa: true)).ToList();
        }
        IReadOnlyList<ProjektMultiview>? multiviews = null;
        if (gewaehlt.Contains(AtemProjektBereich.Multiview))
        {
            var gelesen = await Gelesen(client.FetchMultiviewsAsync);
            multiviews = gelesen.Select(ProjektMultiview.AusMultiviewStand).ToList();
        }
        ProjektStreaming? streaming = null;
        // A FeatureUnavailable read yields null, so the pattern fails and streaming stays null.
        // Any other client error still propagates.
        if (gewaehlt.Contains(AtemProjektBereich.Streaming) &&
            await GelesenWennVorhanden(client.FetchStreamingSettingsAsync) is { } streamEinstellungen)
        {
            // The stream key is stored as an empty string rather than taken from the device. Only
            // the high bitrates are kept; the low bitrates are not part of the project.
            streaming = new ProjektStreaming
            {
                ServiceName = streamEinstellungen.ServiceName, Url = streamEinstellungen.Url, StreamKey = "",
                VideoBitrateBitsPerSecond = streamEinstellungen.VideoBitrateHighBitsPerSecond,
                AudioBitrateBitsPerSecond = streamEinstellungen.AudioBitrateHighBitsPerSecond,
            };
        }
        ProjektAufnahme? aufnahme = null;
        if (gewaehlt.Contains(AtemProjektBereich.Aufnahme) &&
            await GelesenWennVorhanden(client.FetchRecordingSettingsAsync) is { } aufnahmeEinstellungen)
        {
            // The target disk names are copied into a new list, so the project does not hold the
            // settings object's sequence.
            aufnahme = new ProjektAufnahme
            {
                FilenamePrefix = aufnahmeEinstellungen.FilenamePrefix, TargetDiskNames = aufnahmeEinstellungen.TargetDiskNames.ToList(),
            };
        }
        // Macros are read whatever areas are selected. Only an AtemClientException is swallowed;
        // an exception of another type from FetchMacrosAsync propagates.
        IReadOnlyList<ProjektMakro>? makros = null;
        try
        {
            var gelesen = await client.FetchMacrosAsync();
            // An empty macro list also leaves Makros null rather than storing an empty list.
            if (gelesen.Count > 0)
            {
                makros = gelesen.Select(m => new ProjektMakro
                {
                    Index = m.Index, Name = m.Name, Description = m.Description, IsValid = m.IsValid, IsUnsupported = m.HasUnsupportedOps,
                }).ToList();
            }
        }
        catch (AtemClientException) { }  // das Projekt enthält dann keine Makros

        return new AtemProjekt
        {
            GeraetName = geraetName, GeraetAdresse = geraetAdresse, Eingaenge = eingaenge, Multiviews = multiviews,
            Streaming = streaming, Aufnahme = aufnahme, Makros = makros,
        };
    }

    /// <summary>Überträgt die gespeicherten Werte des Projekts zurück auf das verbundene <paramref name="client"/>.
    /// <para>Geprüft wird jeweils gegen den frisch gelesenen Zustand: eine Stelle wird nur geschrieben, wenn sich dort
    /// etwas geändert hat. Teile, die diesem Gerät fehlen, oder eine nicht vorhandene Quelle
    /// sind keine Fehler des Ganzen, sondern landen gesammelt im <see cref="ProjektBericht"/>.
    /// Beim Multiview wird zwischen dem Umstellen der Ansicht und dem Lesen eine kurze <paramref name="wartezeitNachAufteilung"/>
    /// gewartet.</para></summary>
    public static async Task<ProjektBericht> ZurueckspielenAsync(
        IAtemClient client, AtemProjekt projekt, IEnumerable<AtemProjektBereich> bereiche,
        TimeSpan? wartezeitNachAufteilung = null)
    {
        // Null arguments still throw. A lost connection, by contrast, is reported as a single
        // problem and nothing is written.
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(projekt);
        ArgumentNullException.ThrowIfNull(bereiche);

        var bericht = new ProjektBericht();
        if (!client.ConnectionState.IstVerbunden)
        {
            bericht.Probleme.Add(L("Nicht verbunden — es wurde nichts übertragen."));
            return bericht;
        }

        // Areas are applied in a fixed order: labels, multiview, streaming, recording. An area
        // runs only if it is selected and the project holds data for it.
        var gewaehlt = bereiche.ToHashSet();
        if (gewaehlt.Contains(AtemProjektBereich.Beschriftungen) && projekt.Eingaenge is { } eingaenge)
        {
            await BeschriftungenAsync(client, eingaenge, bericht);
        }
        if (gewaehlt.Contains(AtemProjektBereich.Multiview) && projekt.Multiviews is { } multiviews)
        {
            // A null wait falls back to the 400 ms default.
            await MultiviewsAsync(client, multiviews, bericht, wartezeitNachAufteilung ?? StandardWartezeitNachAufteilung);
        }
        if (gewaehlt.Contains(AtemProjektBereich.Streaming) && projekt.Streaming is { } streaming)
        {
            await StreamingAsync(client, streaming, bericht);
        }
        if (gewaehlt.Contains(AtemProjektBereich.Aufnahme) && projekt.Aufnahme is { } aufnahme)
        {
            await AufnahmeAsync(client, aufnahme, bericht);
        }
        return bericht;
    }

    /// <summary>Bitrate, Dienst und Server des Streams — aber kein Auslösen des Streamstarts.</summary>
    private static async Task StreamingAsync(IAtemClient client, ProjektStreaming gespeichert, ProjektBericht bericht)
    {
        // A missing streaming feature counts as skipped, and any other read error counts as a
        // problem. Either way nothing is written.
        StreamingSettings aktuell;
        try { aktuell = await client.FetchStreamingSettingsAsync(); }
        catch (AtemClientException e) when (e.Kind == AtemClientErrorKind.FeatureUnavailable)
        {
            bericht.Uebersprungen.Add("Streaming gibt es an diesem Switcher nicht");
            return;
        }
        catch (Exception e) { bericht.Probleme.Add("Streaming — " + Meldung(e)); return; }

        // Stored bitrates are clamped into 0..int.MaxValue before the int cast. For example, -1
        // becomes 0, and any value above int.MaxValue becomes int.MaxValue.
        var hoch64 = Math.Clamp(gespeichert.VideoBitrateBitsPerSecond, 0, int.MaxValue);
        var heraus64 = Math.Clamp(gespeichert.AudioBitrateBitsPerSecond, 0, int.MaxValue);
        var hoch = (int)hoch64;
        var heraus = (int)heraus64;
        // The with-expression keeps every other current field. A low bitrate is pulled down to the
        // new high when it is larger: current low 8000000 with new high 6000000 gives low 6000000,
        // while a low of 3000000 stays.
        var soll = aktuell with
        {
            ServiceName = gespeichert.ServiceName, Url = gespeichert.Url,
            VideoBitrateHighBitsPerSecond = hoch, VideoBitrateLowBitsPerSecond = Math.Min(aktuell.VideoBitrateLowBitsPerSecond, hoch),
            AudioBitrateHighBitsPerSecond = heraus, AudioBitrateLowBitsPerSecond = Math.Min(aktuell.AudioBitrateLowBitsPerSecond, heraus),
        };
        // Record equality over all fields. When nothing differs, no call is made and no report
        // entry is added.
        if (soll == aktuell)
        {
            return;
        }
        // Only a successful set is listed as changed; a failure has already been recorded by
        // VersucheAsync.
        if (await VersucheAsync(bericht, "Streaming", () => client.SetStreamingSettingsAsync(soll)))
        {
            bericht.Geaendert.Add(L("Streaming-Einstellungen"));
        }
    }

    /// <summary>Der Präfix des Aufnahmedateinamens — kein Starten/Stoppen der Aufnahme.</summary>
    private static async Task AufnahmeAsync(IAtemClient client, ProjektAufnahme gespeichert, ProjektBericht bericht)
    {
        RecordingSettings aktuell;
        try { aktuell = await client.FetchRecordingSettingsAsync(); }
        catch (AtemClientException e) when (e.Kind == AtemClientErrorKind.FeatureUnavailable)
        {
            bericht.Uebersprungen.Add("Aufnahme gibt es an diesem Switcher nicht");
            return;
        }
        catch (Exception e) { bericht.Probleme.Add("Aufnahme — " + Meldung(e)); return; }

        // Only the filename prefix is compared and written. The stored target disk names are not
        // applied here.
        if (aktuell.FilenamePrefix == gespeichert.FilenamePrefix)
        {
            return;
        }
        var soll = aktuell with { FilenamePrefix = gespeichert.FilenamePrefix };
        if (await VersucheAsync(bericht, "Aufnahme", () => client.SetRecordingSettingsAsync(soll)))
        {
            bericht.Geaendert.Add(L("Aufnahme-Einstellungen"));
        }
    }

    /// <summary>
    /// Applies stored long and short names to inputs matched by id against a fresh read; a failed
    /// read ends the labels area with one problem.
    /// </summary>
    private static async Task BeschriftungenAsync(IAtemClient client, IReadOnlyList<ProjektEingang> gespeicherte, ProjektBericht bericht)
    {
        IReadOnlyList<SwitcherInput> aktuell;
        try { aktuell = await client.FetchInputsAsync(); }
        catch (Exception fehler) { bericht.Probleme.Add(Meldung(fehler)); return; }

        // If the device reports the same id twice, the later entry wins.
        var nachNummer = new Dictionary<long, SwitcherInput>();
        foreach (var eingang in aktuell) { nachNummer[eingang.Id] = eingang; }

        foreach (var gespeichert in gespeicherte)
        {
            var nummer = gespeichert.Id;
            // A stored input whose id the device lacks is skipped and noted, and the loop moves
            // on.
            if (!nachNummer.TryGetValue(nummer, out var eingang))
            {
                bericht.Uebersprungen.Add($"Eingang {nummer} gibt es an diesem Switcher nicht"); continue;
            }
            var was = $"Eingang {nummer}";
            // Long names are cut to 20 characters and short names to 4. The cut is noted as a hint
            // in Uebersprungen, but the shortened value is still written.
            var lang = ProjektNamen.Gekuerzt(gespeichert.LongName, 20, out var langGekuerzt);
            if (langGekuerzt) { bericht.Uebersprungen.Add(ProjektNamen.Hinweis(was, "Name", 20, lang)); }
            // The && short-circuits, so there is no set call when the name already matches. Only a
            // successful write is listed as changed.
            if (eingang.LongName != lang && await VersucheAsync(bericht, was, () => client.SetLongNameAsync(nummer, lang)))
            {
                bericht.Geaendert.Add($"Eingang {nummer}: „{lang}“");
            }
            var kurz = ProjektNamen.Gekuerzt(gespeichert.ShortName, 4, out var kurzGekuerzt);
            if (kurzGekuerzt) { bericht.Uebersprungen.Add(ProjektNamen.Hinweis(was, "Kurzname", 4, kurz)); }
            // A short-name change is not added to Geaendert; only a failure shows up, in Probleme.
            if (eingang.ShortName != kurz)
            {
                await VersucheAsync(bericht, was, () => client.SetShortNameAsync(nummer, kurz));
            }
        }
    }

    /// <summary>
    /// For each stored multiview, this changes the layout first, rereads the device so the window
    /// list matches the new layout, then applies the swap, per-window settings and border color.
    /// </summary>
    private static async Task MultiviewsAsync(IAtemClient client, IReadOnlyList<ProjektMultiview> gespeichert, ProjektBericht bericht, TimeSpan warten)
    {
        IReadOnlyList<MultiviewStand> aktuell;
        try { aktuell = await client.FetchMultiviewsAsync(); }
        catch (AtemClientException e) when (e.Kind == AtemClientErrorKind.FeatureUnavailable)
        {
            // Without the feature the list is empty, so every stored multiview is later reported
            // as not present.
            aktuell = Array.Empty<MultiviewStand>();
        }
        catch (Exception fehler) { bericht.Probleme.Add(Meldung(fehler)); return; }

        HashSet<long>? vorhandeneQuellen = null;  // ohne Eingangsliste gibt es keine Prüfung
        // The set of known input ids is used to check window sources before writing. If reading it
        // fails, the set is null and the check is dropped, leaving UnknownInput on the set call as
        // the only guard.
        try { vorhandeneQuellen = (await client.FetchInputsAsync()).Select(e => e.Id).ToHashSet(); }
        catch (Exception) { vorhandeneQuellen = null; }

        foreach (var soll in gespeichert)
        {
            var nummer = soll.MultiviewIndex;
            // Multiviews are matched by zero-based index. Messages show index+1, so index 0
            // appears as "Multiview 1".
            MultiviewStand? jetzt = aktuell.FirstOrDefault(s => s.Nummer == nummer);
            if (jetzt == null) { bericht.Uebersprungen.Add($"Multiview {nummer + 1} gibt es an diesem Switcher nicht"); continue; }
            var was = $"Multiview {nummer + 1}";
            var ziel = soll.ZuMultiviewStand();
            var live = jetzt;

            // The layout is changed only when it differs and the device allows it. neuGelesen
            // stays true only if the set call succeeded.
            bool neuGelesen = jetzt.Aufteilung != ziel.Aufteilung && jetzt.KannAufteilungAendern;
            if (neuGelesen) { neuGelesen = await VersucheAsync(bericht, was, () => client.SetMultiviewStyleAsync(nummer, ziel.Aufteilung)); }
            if (neuGelesen)
            {
                bericht.Geaendert.Add(was + ": Ansicht");
                // Nach dem Umstellen der Ansicht braucht der Switcher eine kurze Weile, bevor die Fenster neu gelesen werden.
                if (warten > TimeSpan.Zero) { await Task.Delay(warten); }
                // If the reread fails or no longer contains this multiview, the window comparison
                // falls back to the state from before the change.
                try { var gelesen = await client.FetchMultiviewsAsync(); live = gelesen.FirstOrDefault(s => s.Nummer == nummer) ?? jetzt; }
                catch (Exception) { live = jetzt; }
            }
            // The swap and border-color checks use the capabilities and values of the pre-change
            // state, while the window comparison uses live.
            if (jetzt.KannProgrammVorschauTauschen && jetzt.ProgrammVorschauGetauscht != ziel.ProgrammVorschauGetauscht)
            {
                await VersucheAsync(bericht, was, () => client.SetMultiviewProgramPreviewSwappedAsync(nummer, ziel.ProgrammVorschauGetauscht));
            }
            // Target windows that have no counterpart in the live state are silently ignored.
            foreach (var fenster in ziel.Fenster)
            {
                var dort = live.Fenster.FirstOrDefault(f => f.Nummer == fenster.Nummer);
                if (dort != null) { await FensterAsync(client, nummer, fenster, dort, vorhandeneQuellen, bericht); }
            }
            // The border color is compared with a per-channel tolerance (see FarbeGleich), not
            // exactly.
            if (jetzt.KannEinblendungenAendern && !FarbeGleich(jetzt.Randfarbe, ziel.Randfarbe))
            {
                await VersucheAsync(bericht, was, () => client.SetMultiviewBorderColorAsync(nummer, ziel.Randfarbe));
            }
        }
    }

    private static async Task FensterAsync(
        IAtemClient client, int multiview, MultiviewFenster soll, MultiviewFenster dort,
        HashSet<long>? vorhandeneQuellen, ProjektBericht bericht)
    {
        var nummer = soll.Nummer;
        var was = $"Multiview {multiview + 1}, Fenster {nummer + 1}";
        // A source is changed only when it differs and the window is not a program or preview
        // window.
        if (dort.QuelleId != soll.QuelleId && !dort.IstProgrammOderVorschau)
        {
            // If the known-input set is available and lacks the wanted id, the window is skipped
            // without any device call.
            if (vorhandeneQuellen != null && !vorhandeneQuellen.Contains(soll.QuelleId))
            {
                bericht.Uebersprungen.Add(QuelleFehlt(was, soll.QuelleId));
            }
            else
            {
                try
                {
                    await client.SetMultiviewWindowSourceAsync(multiview, nummer, soll.QuelleId);
                    bericht.Geaendert.Add(was);
                }
                catch (Exception fehler)
                {
                    // An UnknownInput error from the device is reported as skipped. Any other
                    // error becomes a problem carrying the client message.
                    var fehlerart = AtemClientException.Von(fehler);
                    // Eine inzwischen nicht mehr vorhandene Quelle ist kein Fehler, sondern wird übersprungen.
                    if (fehlerart.Kind == AtemClientErrorKind.UnknownInput)
                    {
                        bericht.Uebersprungen.Add(QuelleFehlt(was, soll.QuelleId));
                    }
                    else
                    {
                        bericht.Probleme.Add($"{was} — {fehlerart.Message}");
                    }
                }
            }
        }
        // All three overlay flags are sent together in one call whenever any of them differs.
        if (dort.ZeigtBildrandmarkierungen != soll.ZeigtBildrandmarkierungen
            || dort.ZeigtPegel != soll.ZeigtPegel || dort.ZeigtNamen != soll.ZeigtNamen)
        {
            await VersucheAsync(bericht, was, () => client.SetMultiviewWindowOverlaysAsync(multiview, nummer, soll.ZeigtBildrandmarkierungen, soll.ZeigtPegel, soll.ZeigtNamen));
        }
        if (dort.ZeigtRand != soll.ZeigtRand)
        {
            await VersucheAsync(bericht, was, () => client.SetMultiviewWindowBorderAsync(multiview, nummer, soll.ZeigtRand));
        }
        // A safe-area type is written only when markers are shown and the stored value is nonzero,
        // so 0 never overwrites the device value.
        if (soll.ZeigtBildrandmarkierungen && soll.Markierung != 0 && dort.Markierung != soll.Markierung)
        {
            await VersucheAsync(bericht, was, () => client.SetMultiviewWindowSafeAreaTypeAsync(multiview, nummer, soll.Markierung));
        }
    }

    /// <summary>
    /// Builds the skip message for a window whose wanted source id the device does not have.
    /// </summary>
    private static string QuelleFehlt(string fenster, long quelle) =>
        fenster + ": " + L("Eingang %@ gibt es an diesem Gerät nicht", quelle);

    /// <summary>Setzt alle Eingangsnamen des verbundenen Geräts auf die Werksnamen zurück.</summary>
    public static async Task<ProjektBericht> BeschriftungenZuruecksetzenAsync(IAtemClient client)
    {
        // Follows the same report pattern as ZurueckspielenAsync: null throws, while a lost
        // connection or a failed call ends up in Probleme.
        ArgumentNullException.ThrowIfNull(client);
        var bericht = new ProjektBericht();
        if (!client.ConnectionState.IstVerbunden)
        {
            bericht.Probleme.Add(L("Nicht verbunden — es wurde nichts geändert."));
            return bericht;
        }
        try
        {
            var zurueckgesetzt = await client.ResetAllInputNamesAsync();
            // A count of zero adds no change entry, so the report stays empty.
            if (zurueckgesetzt > 0)
            {
                bericht.Geaendert.Add(L("%@ Eingänge auf die Werksnamen zurückgesetzt", zurueckgesetzt));
            }
        }
        catch (Exception fehler) { bericht.Probleme.Add(Meldung(fehler)); }
        return bericht;
    }

    /// <summary>Führt eine Stelle aus und sammelt den Fehler statt das Ganze abzubrechen.</summary>
    private static async Task<bool> VersucheAsync(ProjektBericht bericht, string was, Func<Task> arbeit)
    {
        // The returned bool tells callers whether to list the change in Geaendert.
        try { await arbeit(); return true; }
        catch (Exception fehler) { bericht.Probleme.Add($"{was} — {Meldung(fehler)}"); return false; }
    }

    /// <summary>
    /// Any exception is passed through AtemClientException.Von, so report messages use the client's
    /// message text.
    /// </summary>
    private static string Meldung(Exception fehler) => AtemClientException.Von(fehler).Message;

    /// <summary>Liest einen Teil, den das Gerät nicht haben muss: ein Feature, das es nicht gibt, ist kein Fehler,
    /// sondern „dieses Modell kennt es nicht".
    /// Ein anderer Fehler bleibt ein Fehler.</summary>
    private static async Task<T?> GelesenWennVorhanden<T>(Func<Task<T>> lesen) where T : class
    {
        // A client error other than FeatureUnavailable propagates unchanged, and any non-client
        // exception is wrapped. Only a missing feature yields null.
        try { return await lesen(); }
        catch (AtemClientException e) when (e.Kind == AtemClientErrorKind.FeatureUnavailable) { return null; }
        catch (Exception fehler) when (fehler is not AtemClientException) { throw AtemClientException.Von(fehler); }
    }

    /// <summary>Liest einen Teil, den das Gerät haben muss; nicht vorhandene Features sind hier selbst ein Befund.</summary>
    private static async Task<T> Gelesen<T>(Func<Task<T>> lesen)
    {
        // Client exceptions, including FeatureUnavailable, propagate as they are; only non-client
        // exceptions are wrapped.
        try { return await lesen(); }
        catch (Exception fehler) when (fehler is not AtemClientException) { throw AtemClientException.Von(fehler); }
    }

    /// <summary>
    /// Channels count as equal within 1e-4. For example, 0.5 and 0.50005 match, but 0.5 and 0.5002
    /// do not.
    /// </summary>
    private static bool FarbeGleich(Randfarbe a, Randfarbe b) =>
        Math.Abs(a.Rot - b.Rot) < 1e-4 && Math.Abs(a.Gruen - b.Gruen) < 1e-4 && Math.Abs(a.Blau - b.Blau) < 1e-4 && Math.Abs(a.Alpha - b.Alpha) < 1e-4;
}
