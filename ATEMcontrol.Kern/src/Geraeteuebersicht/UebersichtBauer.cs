/*
 * Turns already collected device data into printable table sheets and a matching list of contents,
 * without touching the user interface or any device. Bauen and Inhalt walk the input in the same
 * fixed order: each ATEM, then each Videohub, then each panel, then the HyperDecks as one block.
 * As a result, every table has exactly one contents line. The private helpers share the dash
 * placeholder and the EinZeilig normalisation, so empty or multi-line values look the same in
 * every table. Panel tables also read the Videohub and ATEM data, so that router ports can show
 * names instead of bare numbers.
 */
using System.Globalization;
using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.HyperDeck;
using ATEMcontrol.Kern.Panel;
using ATEMcontrol.Kern.Sprache;
using ATEMcontrol.Kern.Videohub;

namespace ATEMcontrol.Kern.Geraeteuebersicht;

/// <summary>
/// Baut aus den Angaben fertige Tabellenblätter.
///
/// Bewusst eine <b>reine</b> Funktion: keine Oberfläche, kein Zugang zum Gerät.
/// Sie liest nur, was die gereichten Angaben bereits enthalten.
/// </summary>
public static class UebersichtBauer
{
    /// <summary>Was an der Stelle erscheint, wo für das Gerät nichts vorliegt.</summary>
    private const string Strich = "—";

    /// <summary>Stellt die vollständige Übersicht zusammen — in fester Gerätefolge.</summary>
    public static UebersichtBlatt Bauen(UebersichtEingabe eingabe)
    {
        // Tables appear in the order of the input lists, device kind by device kind, and Inhalt
        // must keep this same order so that its contents lines match the sheets.
        var tabellen = new List<UebersichtTabelle>();

        foreach (var atem in eingabe.Atems)
            tabellen.Add(EingangsTabelle(atem));

        foreach (var hub in eingabe.Videohubs)
        {
            // Each Videohub gives two adjacent tables, labels first and routing second, and Inhalt
            // adds its two lines for a hub in that same order.
            tabellen.Add(BeschriftungsTabelle(hub));
            tabellen.Add(RoutingTabelle(hub));
        }

        foreach (var panel in eingabe.Panels)
            tabellen.Add(TastenTabelle(panel, eingabe));

        // All HyperDecks share a single table, and with no decks at all that table is left out
        // entirely. Inhalt uses the same condition, so the contents never list a table that was
        // not built.
        if (eingabe.HyperDecks.Count > 0)
            tabellen.Add(HyperDeckTabelle(eingabe));

        return new UebersichtBlatt(eingabe.Erstellt, tabellen);
    }

    /// <summary>
    /// Was auf der ersten Seite steht: je Quelle, wie viel geladen ist.
    /// </summary>
    public static IReadOnlyList<UebersichtInhaltszeile> Inhalt(UebersichtEingabe eingabe)
    {
        // Each contents line corresponds to one table from Bauen: one line per ATEM, two per
        // Videohub, one per panel, and at most one for all HyperDecks.
        var zeilen = new List<UebersichtInhaltszeile>();

        foreach (var atem in eingabe.Atems)
            zeilen.Add(Eintrag(Localization.L("ATEM „%@“ — Ein- und Ausgänge", new object[] { atem.Name }), atem.Verbunden,
                atem.Eingaenge.Count, Localization.L("Einträge")));

        foreach (var hub in eingabe.Videohubs)
        {
            // A missing snapshot counts as empty, so a hub that has not delivered data yet shows
            // zero rows instead of failing.
            var stand = hub.Stand ?? new VideohubSnapshot();
            zeilen.Add(Eintrag(Localization.L("Videohub „%@“ — Beschriftung", new object[] { hub.Name }), hub.Verbunden,
                Math.Max(stand.InputLabels.Count, stand.OutputLabels.Count), Localization.L("Zeilen")));
            zeilen.Add(Eintrag(Localization.L("Videohub „%@“ — Routing", new object[] { hub.Name }), hub.Verbunden, stand.OutputLabels.Count,
                Localization.L("Ausgänge")));
        }

        foreach (var panel in eingabe.Panels)
        {
            var stand = panel.Stand ?? new PanelSnapshot();
            zeilen.Add(Eintrag(Localization.L("Smart Control „%@“ — Tastenbelegung", new object[] { panel.Name }), panel.Verbunden, stand.Buttons.Count,
                Localization.L("Tasten")));
        }

        if (eingabe.HyperDecks.Count > 0)
        {
            // The line counts as connected as soon as at least one deck is connected, and the
            // count shows only connected decks. With 3 decks of which 1 is connected, the text
            // ends in "1" plus the unit; with none connected it says not connected.
            var verbundene = eingabe.HyperDecks.Count(d => d.Verbunden);
            zeilen.Add(Eintrag(Localization.L("HyperDeck — Geräte und Einschübe"), verbundene > 0, verbundene,
                Localization.L("verbundene Geräte")));
        }

        return zeilen;
    }

    /// <summary>
    /// A count is only shown for a connected device. For a disconnected device, the count and unit
    /// are dropped and the line is flagged false, so a stale number is never printed as current.
    /// </summary>
    private static UebersichtInhaltszeile Eintrag(string titel, bool verbunden, int anzahl, string einheit) =>
        verbunden
            ? new UebersichtInhaltszeile(
                Localization.L("%1$@: %2$@ %3$@", new object[] { titel, anzahl.ToString(CultureInfo.InvariantCulture), einheit }),
                true)
            : new UebersichtInhaltszeile(Localization.L("%@: nicht verbunden", new object[] { titel }), false);

    // ------------------------------------------------------------------ ATEM

    private static UebersichtTabelle EingangsTabelle(AtemAngaben atem)
    {
        // Rows are sorted by input Id, not kept in the order received, and empty names become the
        // dash through Text.
        var zeilen = atem.Eingaenge
            .OrderBy(e => e.Id)
            .Select(e => (IReadOnlyList<string>)new[]
            {
                e.Id.ToString(CultureInfo.InvariantCulture),
                Text(e.LongName),
                Text(e.ShortName),
                PortArtName(e.PortType),
            })
            .ToList();

        // Hinweis gives the disconnected message priority over the empty-table message, so a
        // disconnected ATEM never reads as "no inputs loaded".
        return new UebersichtTabelle(
            Localization.L("ATEM „%@“ — Ein- und Ausgänge", new object[] { EinZeilig(atem.Name) }),
            Untertitel(atem.Adresse, atem.Modell, atem.Simulator),
            Hinweis(atem.Verbunden, zeilen.Count == 0,
                Localization.L("Keine Eingänge geladen.")),
            new[]
            {
                new UebersichtSpalte(Localization.L("Nr."), 0.7, UebersichtAusrichtung.Rechts),
                new UebersichtSpalte(Localization.L("Name (lang)"), 4, UebersichtAusrichtung.Links),
                new UebersichtSpalte(Localization.L("Kurz"), 1.2, UebersichtAusrichtung.Links),
                new UebersichtSpalte(Localization.L("Art"), 2.8, UebersichtAusrichtung.Links),
            },
            zeilen);
    }

    /// <summary>
    /// Die Anschlussart, für den Ausdruck.
    /// </summary>
    public static string PortArtName(SwitcherPortType art) => art switch
    {
        SwitcherPortType.External => Localization.L("Eingang"),
        SwitcherPortType.ExternalDirect => Localization.L("Eingang (direkt)"),
        SwitcherPortType.Black => Localization.L("Schwarz"),
        SwitcherPortType.ColorBars => Localization.L("Farbbalken"),
        SwitcherPortType.ColorGenerator => Localization.L("Farbgenerator"),
        SwitcherPortType.MediaPlayerFill => Localization.L("Media Player"),
        SwitcherPortType.MediaPlayerCut => Localization.L("Media Player (Key)"),
        SwitcherPortType.SuperSource => Localization.L("SuperSource"),
        SwitcherPortType.MeOutput => Localization.L("Ausgang (ME)"),
        SwitcherPortType.AuxOutput => Localization.L("Ausgang (Aux)"),
        SwitcherPortType.KeyCutOutput => Localization.L("Ausgang (Key-Cut)"),
        SwitcherPortType.Multiview => Localization.L("Ausgang (Multiview)"),
        SwitcherPortType.AudioMonitor => Localization.L("Audio-Monitor"),
        _ => Localization.L("unbekannt"),
    };

    // -------------------------------------------------------------- Videohub

    private static UebersichtTabelle BeschriftungsTabelle(VideohubAngaben hub)
    {
        // Both label lists are sorted by index and then paired by position, not by matching index.
        // Row i holds the i-th input and the i-th output, even where their indices differ.
        var stand = hub.Stand ?? new VideohubSnapshot();
        var eingaenge = NachNummer(stand.InputLabels);
        var ausgaenge = NachNummer(stand.OutputLabels);
        var anzahl = Math.Max(eingaenge.Count, ausgaenge.Count);

        var zeilen = new List<IReadOnlyList<string>>(anzahl);
        for (var i = 0; i < anzahl; i++)
        {
            // The shorter list runs out first and leaves blank cells, not dashes. With 3 inputs
            // and 5 outputs, rows 4 and 5 have empty input columns.
            var eingang = i < eingaenge.Count ? eingaenge[i] : null;
            var ausgang = i < ausgaenge.Count ? ausgaenge[i] : null;
            // Indices are shown 1-based; index 0 is printed as "1".
            zeilen.Add(new[]
            {
                eingang is null ? "" : (eingang.Index + 1).ToString(CultureInfo.InvariantCulture),
                eingang is null ? "" : Text(eingang.Label),
                ausgang is null ? "" : (ausgang.Index + 1).ToString(CultureInfo.InvariantCulture),
                ausgang is null ? "" : Text(ausgang.Label),
            });
        }

        return new UebersichtTabelle(
            Localization.L("Videohub „%@“ — Beschriftung", new object[] { EinZeilig(hub.Name) }),
            Untertitel(hub.Adresse, stand.Device?.ModelName ?? "", hub.Simulator),
            Hinweis(hub.Verbunden, zeilen.Count == 0,
                Localization.L("Keine Beschriftungen geladen.")),
            new[]
            {
                new UebersichtSpalte(Localization.L("Nr."), 0.7, UebersichtAusrichtung.Rechts),
                new UebersichtSpalte(Localization.L("Eingang"), 4, UebersichtAusrichtung.Links),
                new UebersichtSpalte(Localization.L("Nr."), 0.7, UebersichtAusrichtung.Rechts),
                new UebersichtSpalte(Localization.L("Ausgang"), 4, UebersichtAusrichtung.Links),
            },
            zeilen);
    }

    /// <summary>
    /// Gives one row per output label, sorted by index. The routed input and its name are found
    /// through two dictionaries keyed by protocol index.
    /// </summary>
    private static UebersichtTabelle RoutingTabelle(VideohubAngaben hub)
    {
        var stand = hub.Stand ?? new VideohubSnapshot();
        var ausgaenge = NachNummer(stand.OutputLabels);

        // Ein Ausgang ohne Eintrag in der Belegung bekommt einen Strich.
        var eingangsName = new Dictionary<int, string>();
        // If an index appears twice, the later label wins.
        foreach (var name in stand.InputLabels)
            eingangsName[name.Index] = name.Label;

        var geroutet = new Dictionary<int, int>();
        // If several routes name the same output, the last one in the list is the one shown.
        foreach (var belegung in stand.Routes)
            geroutet[belegung.Output] = belegung.Input;

        var zeilen = ausgaenge.Select(a =>
        {
            // An output with no route gets a dash in both input columns, not a blank cell.
            var liegt = geroutet.TryGetValue(a.Index, out var eingang);
            return (IReadOnlyList<string>)new[]
            {
                (a.Index + 1).ToString(CultureInfo.InvariantCulture),
                Text(a.Label),
                liegt ? (eingang + 1).ToString(CultureInfo.InvariantCulture) : Strich,
                liegt ? Text(eingangsName.GetValueOrDefault(eingang) ?? "") : Strich,
                SperrName(stand.Locks.TryGetValue(a.Index, out var zustand) ? zustand : null),
            };
        }).ToList();

        // Unlike the label table, the subtitle here gives no address or model. It shows only the
        // simulator note or a fixed description.
        return new UebersichtTabelle(
            Localization.L("Videohub „%@“ — Routing", new object[] { EinZeilig(hub.Name) }),
            hub.Simulator
                ? Localization.L("Simulator — Planung, kein Gerät")
                : Localization.L("Welcher Eingang auf welchem Ausgang liegt."),
            Hinweis(hub.Verbunden, zeilen.Count == 0,
                Localization.L("Kein Routing geladen.")),
            new[]
            {
                new UebersichtSpalte(Localization.L("Ausgang"), 0.9, UebersichtAusrichtung.Rechts),
                new UebersichtSpalte(Localization.L("Ausgangsname"), 3.5, UebersichtAusrichtung.Links),
                new UebersichtSpalte(Localization.L("Eingang"), 0.9, UebersichtAusrichtung.Rechts),
                new UebersichtSpalte(Localization.L("Eingangsname"), 3.5, UebersichtAusrichtung.Links),
                new UebersichtSpalte(Localization.L("Sperre"), 1.4, UebersichtAusrichtung.Links),
            },
            zeilen);
    }

    /// <summary>
    /// Der Sperrzustand, für den Ausdruck.
    /// </summary>
    private static string SperrName(VideohubLockState? zustand) => zustand switch
    {
        null => Strich,
        VideohubLockState.Unlocked => Strich,
        VideohubLockState.OwnedByUs => Localization.L("von dieser App"),
        VideohubLockState.LockedByOther => Localization.L("von anderer Stelle"),
        _ => Localization.L("unbekannt"),
    };

    /// <summary>
    /// Die Namen nach Nummer — <i>nicht</i> in Protokollreihenfolge.
    /// </summary>
    private static List<VideohubPortLabel> NachNummer(IReadOnlyList<VideohubPortLabel> namen) =>
        namen.OrderBy(n => n.Index).ToList();

    // ------------------------------------ Tastenbelegung des Routers (Panel)

    /// <summary>
    /// Was eine Routertaste bindet — je Ebene, mit den <i>Namen des Routers</i>,
    /// wo sie vorliegen; sonst bleibt die Nummer.
    /// </summary>
    private static UebersichtTabelle TastenTabelle(PanelAngaben panel, UebersichtEingabe eingabe)
    {
        // A missing snapshot counts as empty, so the table shows no buttons, and PanelUntertitel
        // receives a default router.
        var stand = panel.Stand ?? new PanelSnapshot();
        // Names are resolved once per panel and reused for all four level columns of every button.
        var namen = AnschlussNamen(panel, stand, eingabe);

        // Buttons are sorted by index and numbered from 1. Each level column shows the port bound
        // on that level, with its name where one is known.
        var zeilen = stand.Buttons
            .OrderBy(t => t.Index)
            .Select(t => (IReadOnlyList<string>)new[]
            {
                (t.Index + 1).ToString(CultureInfo.InvariantCulture),
                TastenArt(t.Kind),
                AnschlussText(t.PortA, namen),
                AnschlussText(t.PortB, namen),
                AnschlussText(t.PortC, namen),
                AnschlussText(t.PortD, namen),
            })
            .ToList();

        return new UebersichtTabelle(
            Localization.L("Smart Control „%@“ — Tastenbelegung", new object[] { EinZeilig(panel.Name) }),
            PanelUntertitel(panel, stand),
            Hinweis(panel.Verbunden, zeilen.Count == 0,
                Localization.L("Keine Tasten geladen.")),
            new[]
            {
                new UebersichtSpalte(Localization.L("Taste"), 0.8, UebersichtAusrichtung.Rechts),
                new UebersichtSpalte(Localization.L("Art"), 1.2, UebersichtAusrichtung.Links),
                new UebersichtSpalte(PanelLevelExtensions.DisplayName(PanelLevel.A), 2.5, UebersichtAusrichtung.Links),
                new UebersichtSpalte(PanelLevelExtensions.DisplayName(PanelLevel.B), 2.5, UebersichtAusrichtung.Links),
                new UebersichtSpalte(PanelLevelExtensions.DisplayName(PanelLevel.C), 2.5, UebersichtAusrichtung.Links),
                new UebersichtSpalte(PanelLevelExtensions.DisplayName(PanelLevel.D), 2.5, UebersichtAusrichtung.Links),
            },
            zeilen);
    }

    /// <summary>
    /// Die Art der Taste, ausgeschrieben.
    /// </summary>
    private static string TastenArt(PanelButtonKind art) => art switch
    {
        PanelButtonKind.Source => Localization.L("Quelle"),
        PanelButtonKind.Destination => Localization.L("Ziel"),
        _ => Localization.L("Unbekannt"),
    };

    /// <summary>
    /// A simulated panel shows only the simulator note. Otherwise the subtitle joins the panel
    /// address (a dash if blank) with the router as address and port, or with "Router unbekannt"
    /// when the router address is blank.
    /// </summary>
    private static string PanelUntertitel(PanelAngaben panel, PanelSnapshot stand)
    {
        if (panel.Simulator)
            return Localization.L("Simulator — Planung, kein Gerät");

        var adresse = EinZeilig(panel.Adresse);
        var router = stand.Router.Address.Trim().Length == 0
            ? Localization.L("Router unbekannt")
            : "Router " + EinZeilig(stand.Router.Address) + ":"
              + stand.Router.Port.ToString(CultureInfo.InvariantCulture);
        return "Panel " + (adresse.Length == 0 ? Strich : adresse) + " · " + router;
    }

    /// <summary>
    /// Der Anschluss mit seinem Namen — nur die Nummer, wo kein Name vorliegt.
    /// </summary>
    private static string AnschlussText(int anschluss, IReadOnlyDictionary<int, string> namen)
    {
        // A negative port means nothing is bound on this level, and it is shown as the dash
        // instead of a number.
        if (anschluss < 0)
            return Strich;
        // Ports are 0-based and printed 1-based. Port 4 with the name "Cam 5" gives "5 — Cam 5",
        // and without a name just "5".
        var nummer = (anschluss + 1).ToString(CultureInfo.InvariantCulture);
        var name = namen.TryGetValue(anschluss, out var wert) ? EinZeilig(wert) : "";
        return name.Length == 0 ? nummer : nummer + " — " + name;
    }

    /// <summary>
    /// Der Name je Router-Eingang — ohne passendes verbundenes Gerät ein leeres Wörterbuch.
    /// </summary>
    private static IReadOnlyDictionary<int, string> AnschlussNamen(PanelAngaben panel, PanelSnapshot stand,
        UebersichtEingabe eingabe)
    {
        // Without a router address no device can be matched, so the empty dictionary makes every
        // port fall back to its number.
        var adresse = stand.Router.Address.Trim();
        var namen = new Dictionary<int, string>();
        if (adresse.Length == 0)
            return namen;

        // Only a real, connected Videohub whose address matches, ignoring surrounding spaces and
        // letter case, counts. The first such hub wins, and its input labels are keyed by their
        // protocol index.
        var hub = eingabe.Videohubs.FirstOrDefault(h => !h.Simulator && h.Verbunden && GleicheAdresse(h.Adresse, adresse));
        if (hub is not null)
        {
            foreach (var label in (hub.Stand ?? new VideohubSnapshot()).InputLabels)
                namen[label.Index] = label.Label;
            return namen;
        }

        // An ATEM is only tried when no Videohub matches, and an ATEM match on the same terms
        // takes the place of a hub.
        var atem = eingabe.Atems.FirstOrDefault(a => !a.Simulator && a.Verbunden && GleicheAdresse(a.Adresse, adresse));
        if (atem is not null)
        {
            var nummer = 0;
            // ATEM inputs are keyed by position after sorting by Id, not by Id itself. Ids 1, 2, 3
            // and 1000 become keys 0, 1, 2 and 3.
            foreach (var eingabeport in atem.Eingaenge.OrderBy(e => e.Id))
                namen[nummer++] = eingabeport.LongName;
        }
        return namen;
    }

    /// <summary>
    /// Both sides are trimmed and compared ignoring case, so addresses that differ only in outer
    /// spaces or letter case still match.
    /// </summary>
    private static bool GleicheAdresse(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    // ------------------------------------------------------------- HyperDeck

    /// <summary>
    /// Die angelegten Recorder als Tabelle — je Zeile eines.
    /// </summary>
    private static UebersichtTabelle HyperDeckTabelle(UebersichtEingabe eingabe)
    {
        // Every deck produces exactly one row, so the table has as many rows as there are decks,
        // connected or not.
        var zeilen = eingabe.HyperDecks.Select(deck =>
        {
            // A disconnected deck shows its name, its short name, "Simuliert" or "nicht
            // verbunden", and dashes in the three slot columns, because no current snapshot is
            // used for it.
            if (!deck.Verbunden)
                return (IReadOnlyList<string>)new[]
                {
                    Text(deck.Name), Text(deck.Kuerzel),
                    deck.Simulator
                        ? Localization.L("Simuliert")
                        : Localization.L("nicht verbunden"), Strich, Strich, Strich,
                };
            // A missing snapshot counts as empty. Without an active slot, the slot number, volume
            // name and remaining time each become the dash.
            var stand = deck.Stand ?? new HyperDeckSnapshot();
            var einschub = stand.ActiveSlot;
            // The transport status is matched in lower case. An empty status prints as the dash,
            // and an unknown value is printed exactly as the device sent it.
            return (IReadOnlyList<string>)new[]
            {
                Text(deck.Name), Text(deck.Kuerzel),
                TransportText(stand.Transport.Status),
                einschub is null ? Strich : einschub.Id.ToString(CultureInfo.InvariantCulture),
                einschub is null ? Strich : Text(einschub.VolumeName),
                einschub is null ? Strich : RestzeitText(einschub.RecordingTime),
            };
        }).ToList();

        // The occasion becomes the subtitle; when it is blank, the table has no subtitle at all.
        var anlass = EinZeilig(eingabe.Anlass);
        return new UebersichtTabelle(
            Localization.L("HyperDeck — Geräte und Einschübe"),
            anlass.Length == 0 ? null : Localization.L("Anlass: %@", new object[] { anlass }),
            Hinweis(eingabe.HyperDecks.Any(d => d.Verbunden), zeilen.Count == 0,
                Localization.L("Keine Geräte angelegt.")),
            new[]
            {
                new UebersichtSpalte(Localization.L("Gerät"), 2.5, UebersichtAusrichtung.Links),
                new UebersichtSpalte(Localization.L("Kürzel"), 1, UebersichtAusrichtung.Links),
                new UebersichtSpalte(Localization.L("Zustand"), 1.5, UebersichtAusrichtung.Links),
                new UebersichtSpalte(Localization.L("Einschub"), 1, UebersichtAusrichtung.Rechts),
                new UebersichtSpalte(Localization.L("Datenträger"), 2, UebersichtAusrichtung.Links),
                new UebersichtSpalte(Localization.L("Noch aufnehmbar"), 1.5, UebersichtAusrichtung.Rechts),
            },
            zeilen);
    }

    /// <summary>
    /// Der Transportzustand, ausgeschrieben. Unbekannter Zustand steht so, wie er kam.
    /// </summary>
    private static string TransportText(string status) => status.ToLowerInvariant() switch
    {
        "" => Strich,
        "preview" => Localization.L("Vorschau"),
        "stopped" => Localization.L("Angehalten"),
        "play" => Localization.L("Spielt ab"),
        "forward" => Localization.L("Vorlauf"),
        "rewind" => Localization.L("Rücklauf"),
        "jog" => Localization.L("Einzelbild"),
        "shuttle" => Localization.L("Schnelllauf"),
        "record" => Localization.L("Nimmt auf"),
        _ => status,
    };

    /// <summary>Die Restzeit des aktiven Datenträgers — ohne Restzeit ein Strich.</summary>
    private static string RestzeitText(int sekunden)
    {
        // Zero or a negative value means no recording time is known, and it is shown as the dash.
        if (sekunden <= 0)
            return Strich;
        // Leftover seconds are dropped. 5025 seconds gives 1 hour and 23 minutes (5025 / 3600 = 1,
        // 1425 / 60 = 23), and 59 seconds gives "0 min".
        var stunden = sekunden / 3600;
        var minuten = sekunden % 3600 / 60;
        return stunden > 0
            ? Localization.L("%1$@ h %2$@ min", new object[] { stunden.ToString(CultureInfo.InvariantCulture), minuten.ToString(CultureInfo.InvariantCulture) })
            : Localization.L("%@ min", new object[] { minuten.ToString(CultureInfo.InvariantCulture) });
    }

    /// <summary>Einzeiliger Text, im Leerfall ein Strich.</summary>
    private static string Text(string wert)
    {
        // Blank values and values made only of whitespace both end up as the dash, so no table
        // cell is left looking empty by accident.
        var zeile = EinZeilig(wert);
        return zeile.Length == 0 ? Strich : zeile;
    }

    /// <summary>Ein Text in Zeilenhöhe: jeder Whitespace-Lauf wird zu einem Leerzeichen.</summary>
    public static string EinZeilig(string wert) =>
        string.Join(' ', (wert ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Die Zeile unter der Überschrift: was für ein Gerät, unter welcher Adresse.
    /// </summary>
    private static string? Untertitel(string adresse, string zusatz, bool simuliert)
    {
        // In simulator mode the address is left out, and the model, if present, is followed by the
        // simulator note.
        var end = EinZeilig(zusatz);
        var simulator = Localization.L("Simulator — Planung, kein Gerät");
        if (simuliert)
            return end.Length == 0 ? simulator : end + " · " + simulator;

        // For a real device the result is model and address joined by " · ". Only one of them is
        // shown if the other is blank, and the result is null when both are blank.
        var adr = EinZeilig(adresse);
        if (end.Length == 0)
            return adr.Length == 0 ? null : adr;
        return adr.Length == 0 ? end : end + " · " + adr;
    }

    /// <summary>Der Satz an der Tabelle: fehlende Verbindung oder leere Tabelle.</summary>
    private static string? Hinweis(bool verbunden, bool leer, string leerText)
    {
        // A missing connection takes priority over an empty table. A connected device with rows
        // gets no note, so the result is null.
        if (!verbunden)
            return Localization.L("Nicht verbunden — für dieses Gerät liegen keine Daten vor.");
        return leer ? leerText : null;
    }

    /// <summary>Der Stand als Text.</summary>
    public static string StandText(DateTime erstellt) =>
        erstellt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Der Dateiname, unter dem die Übersichtsdatei angelegt wird.</summary>
    public static string Dateiname(DateTime erstellt) =>
        "ATEMcontrol-Uebersicht-" + erstellt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".pdf";
}
