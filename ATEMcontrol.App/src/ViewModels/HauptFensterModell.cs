/*
 * The main window's view model holds the lists of switchers, Videohubs, SmartControl panels and
 * HyperDecks, plus one page model per function, and shows exactly one page chosen through Seite.
 * The constructor reads the stored Merkzettel, lets the simulator store migrate it, lays its
 * entries into the lists and then wires callbacks so every later list change replaces the record
 * and writes it through Merke. Paare gives each real switcher its crossbar: a listed Videohub with
 * the same address, or else a hidden hub model kept per switcher Kennung whose connection follows
 * the switcher's Verbunden state. Selection changes point the dependent pages at the chosen
 * switcher or hub and keep the macro clock running only on the selected switcher. The model also
 * searches for and installs application updates and switches the interface language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NetSparkleUpdater;
using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.Einstellungen;
using ATEMcontrol.Kern.Geraeteuebersicht;
using ATEMcontrol.Kern.Sprache;
using ATEMcontrol.Kern.Simulator;
using ATEMcontrol.Kern.Videohub;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Was im Fenster steht: links die Geräte, rechts die Seite des gewählten.
///
/// <para>
/// Die Auswahl des Switchers steht auf <see cref="Atem"/>. Nur am ausgewählten Gerät läuft die
/// Macro-Uhr weiter; an jedem anderen ruht sie.
/// </para>
/// </summary>
public partial class HauptFensterModell : ObservableObject
{
    /// <summary>
    /// Besides reading and writing the Merkzettel, its Pfad decides where the per-template
    /// SuperSource sources file lives, in the same directory.
    /// </summary>
    private readonly Einstellungsspeicher _speicher;

    // Der ganze Merkzettel der Laufzeit steht hier, sonst ginge der Teil an die Simulatoren
    // verloren, den das Fenster nicht kennt.
    private Merkzettel _merkzettel;
    /// <summary>
    /// Builds the client for each hidden crossbar; without a factory the constructor substitutes
    /// one that returns null.
    /// </summary>
    private readonly Func<IVideohubClient?> _versteckteVerbindungBauen;
    private readonly SimulatorSpeicher _simulatoren;
    /// <summary>
    /// Passed on unchanged to every list and to each hidden hub model built in Paare.
    /// </summary>
    private readonly Action<Action>? _aufOberflaeche;

    // Gepaart wird erst, wenn alle Geräte aus dem Merkzettel gelegt sind.
    private bool _paarungBereit;

    /// <summary>
    /// Every change raises PropertyChanged for all the Zeigt flags below, so the view can swap the
    /// visible page from this one value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZeigtVerbindungen))]
    [NotifyPropertyChangedFor(nameof(ZeigtEingaengeUndAusgaenge))]
    [NotifyPropertyChangedFor(nameof(ZeigtMacros))]
    [NotifyPropertyChangedFor(nameof(ZeigtMultiview))]
    [NotifyPropertyChangedFor(nameof(ZeigtSuperSource))]
    [NotifyPropertyChangedFor(nameof(ZeigtTally))]
    [NotifyPropertyChangedFor(nameof(ZeigtStreamingUndAufnahme))]
    [NotifyPropertyChangedFor(nameof(ZeigtVideohub))]
    [NotifyPropertyChangedFor(nameof(ZeigtHyperDeck))]
    [NotifyPropertyChangedFor(nameof(ZeigtTastenbelegung))]
    [NotifyPropertyChangedFor(nameof(ZeigtStreamingBridge))]
    [NotifyPropertyChangedFor(nameof(ZeigtUebersicht))]
    [NotifyPropertyChangedFor(nameof(ZeigtSichern))]
    [NotifyPropertyChangedFor(nameof(ZeigtSchreibtisch))]
    private Seite _seite;

    /// <summary>
    /// Selecting in this list drives AtemWurdeGewaehlt; its Geraete collection drives observation
    /// and pairing.
    /// </summary>
    public AtemListeModell Atems { get; }
    public VideohubListeModell Videohubs { get; }
    public SmartControlListeModell SmartControls { get; }

    // Was sich ausgewählt nennt.
    public AtemSeiteModell? Atem => Atems.Ausgewaehlt;
    /// <summary>
    /// Computed, so the Videohubs handler in the constructor raises its change notification by
    /// hand; Atem gets the same in AtemWurdeGewaehlt.
    /// </summary>
    public VideohubSeiteModell? Videohub => Videohubs.Ausgewaehlt;
    public SmartControlSeiteModell? SmartControl => SmartControls.Ausgewaehlt;

    public SuperSourceSeiteModell SuperSource { get; }
    public MultiviewSeiteModell Multiview { get; }
    public StreamAufnahmeSeiteModell StreamAufnahme { get; }
    public HyperDeckSeiteModell HyperDeck { get; }
    public SchreibtischModell Schreibtisch { get; }
    public SichernSeiteModell Sichern { get; }
    /// <summary>
    /// Needs no stored settings or device list, so it is created in the initializer rather than the
    /// constructor.
    /// </summary>
    public StreamingBridgeSeiteModell StreamingBridge { get; } = new();
    /// <summary>
    /// Assigned at the very end of the constructor, because its input builder reads all device
    /// lists.
    /// </summary>
    public UebersichtSeiteModell Uebersicht { get; }

    // Die Kreuzschienen, die ein Switcher mitbringt, wenn kein gelisteter Hub seine Adresse hat.
    // Taucht ein gelisteter auf, wird die mitgebrachte geschlossen.
    private readonly Dictionary<Guid, VideohubSeiteModell> _versteckte = new();
    /// <summary>
    /// Kennungen of switchers for which a hidden-hub connect has been started; it keeps repeated
    /// Verbunden notifications from starting a second attempt and is cleared on disconnect or when
    /// the hidden hub is forgotten.
    /// </summary>
    private readonly HashSet<Guid> _versucht = new();

    // Die Ohren der Paarung. Ohne sie wäre sie an einen Listenwechsel gebunden.
    private readonly HashSet<AtemSeiteModell> _beobachteteAtems = new();
    private readonly HashSet<VideohubSeiteModell> _beobachteteHubs = new();

    // --- Aktualisierung ---
    private readonly Aktualisierung _aktualisierung = new(null, Beenden.Jetzt);
    /// <summary>
    /// Appcast entry from the last search that found one; SetzeAktualisierungEinAsync does nothing
    /// while it is null.
    /// </summary>
    private AppCastItem? _neueFassung;
    [ObservableProperty] private string _titel = "ATEMcontrol";
    [ObservableProperty] private string _aktualisierungZustand = "";
    [ObservableProperty] private bool _aktualisierungBereit;
    [ObservableProperty] private bool _aktualisierungLaeuft;

    /// <summary>
    /// Fixed list of three languages; the Sprache getter picks from it with First, so the stored
    /// language must be one of these.
    /// </summary>
    public IReadOnlyList<SprachWahl> Sprachen { get; } =
    [
        new(AppLanguage.De, AppLanguageExtensions.DisplayName(AppLanguage.De)),
        new(AppLanguage.En, AppLanguageExtensions.DisplayName(AppLanguage.En)),
        new(AppLanguage.Fr, AppLanguageExtensions.DisplayName(AppLanguage.Fr)),
    ];

    /// <summary>
    /// Filled lazily by the Sprache getter and replaced by its setter.
    /// </summary>
    private SprachWahl? _sprache;

    // versteckteVerbindungBauen: wie die mitgebrachten Kreuzschienen ihre Verbindung bekommen.
    public HauptFensterModell(
        Einstellungsspeicher? speicher = null,
        SimulatorSpeicher? simulatorSpeicher = null,
        Action<Action>? aufOberflaeche = null,
        Func<IVideohubClient?>? versteckteVerbindungBauen = null,
        Func<IVideohubClient>? sichtbareVerbindungBauen = null)
    {
        _speicher = speicher ?? new Einstellungsspeicher();
        _simulatoren = simulatorSpeicher ?? new SimulatorSpeicher();
        _aufOberflaeche = aufOberflaeche;
        _versteckteVerbindungBauen = versteckteVerbindungBauen ?? (() => null);

        // Merkzettel is compared by record equality below: a different value means the simulator
        // store changed something during migration.
        var merkzettel = _speicher.Lies();
        _merkzettel = _simulatoren.UebernimmAltstaende(merkzettel);
        if (_merkzettel != merkzettel)
        {
            // Die Übernahme gleich festschreiben, nicht erst beim ersten Ändern.
            _speicher.Schreib(_merkzettel);
        }

        // Set before any page model is built so their texts come out in the stored language.
        Localization.Shared.Language = _merkzettel.Sprache;

        // The callback stores a copy of the current record with only the desk settings replaced.
        Schreibtisch = new SchreibtischModell(_merkzettel.Schreibtisch,
            einstellungen => Merke(_merkzettel with { Schreibtisch = einstellungen }));
        // Die gemerkten Quellen je Vorlage liegen neben den übrigen Einstellungen.
        SuperSource = new SuperSourceSeiteModell(null, new ATEMcontrol.Kern.SuperSource.VorlagenQuellenSpeicher(
            Path.Combine(Path.GetDirectoryName(_speicher.Pfad) ?? ".", "vorlagen-quellen.json")));
        Multiview = new MultiviewSeiteModell();
        StreamAufnahme = new StreamAufnahmeSeiteModell();
        Sichern = new SichernSeiteModell();

        // The SmartControl and HyperDeck models are built the same way; only the Videohub list
        // receives a connection factory.
        Atems = new AtemListeModell(null, aufOberflaeche, _simulatoren);
        Videohubs = new VideohubListeModell(sichtbareVerbindungBauen, aufOberflaeche, _simulatoren);
        SmartControls = new SmartControlListeModell(null, aufOberflaeche, _simulatoren);
        HyperDeck = new HyperDeckSeiteModell(null, aufOberflaeche, _simulatoren);

        // Only the selection property matters here; other list properties are ignored.
        Atems.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AtemListeModell.Ausgewaehlt)) { AtemWurdeGewaehlt(); }
        };

        // Order matters: clocks are set first, new switchers are subscribed before pairing, and
        // removed ones lose their hidden hub inside BeobachteAtems.
        Atems.Geraete.CollectionChanged += (_, _) =>
        {
            LasseMacroUhrNurAmGewaehltenLaufen();
            BeobachteAtems();
            Paare();
        };
        // Hubs added or removed can change which switcher finds a listed hub with its address.
        Videohubs.Geraete.CollectionChanged += (_, _) =>
        {
            BeobachteHubs();
            Paare();
        };

        // A new hub selection also moves the backup page and the desk sheet to that hub.
        Videohubs.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(VideohubListeModell.Ausgewaehlt)) { return; }
            OnPropertyChanged(nameof(Videohub));
            Sichern.Videohub.UmstellenAuf(Videohub);

            // Das Schreibtischblatt hängt am gewählten Hub.
            Schreibtisch.Anschliessen(Videohub);
        };
        SmartControls.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SmartControlListeModell.Ausgewaehlt))
            {
                OnPropertyChanged(nameof(SmartControl));
            }
        };

        // While laying, the CollectionChanged handlers run but Paare returns early because
        // _paarungBereit is still false.
        foreach (var atem in _merkzettel.Atems) { Atems.Lege(atem); }
        foreach (var hub in _merkzettel.Videohubs) { Videohubs.Lege(hub); }
        foreach (var panel in _merkzettel.SmartControls) { SmartControls.Lege(panel); }
        foreach (var deck in _merkzettel.HyperDecks) { HyperDeck.Lege(deck); }

        // The change callbacks are assigned only after the stored entries are laid, so laying them
        // does not go through Merke.
        Atems.EintraegeHabenSichGeaendert = liste => Merke(_merkzettel with { Atems = liste });
        // Besides saving, a changed hub entry list can change the address match, so pairing runs
        // again.
        Videohubs.EintraegeHabenSichGeaendert = liste =>
        {
            Merke(_merkzettel with { Videohubs = liste });
            Paare();
        };
        SmartControls.EintraegeHabenSichGeaendert = liste => Merke(_merkzettel with { SmartControls = liste });
        // HyperDeck addresses are saved when they have worked, via this callback, not on every
        // list edit.
        HyperDeck.AdressenHabenGeklappt = liste => Merke(_merkzettel with { HyperDecks = liste });

        // Repeating the subscription is harmless: Add on the sets skips any model already
        // observed, so no handler is attached twice.
        BeobachteAtems();
        BeobachteHubs();

        // From here on Paare does real work; this first call pairs all loaded switchers at once.
        _paarungBereit = true;
        Paare();

        // Connects the desk to whatever hub is selected now, even if no selection change was
        // raised while laying.
        Schreibtisch.Anschliessen(Videohub);

        // Zuletzt: sie liest alle Gerätelisten.
        Uebersicht = new UebersichtSeiteModell(UebersichtEingabeBauen);
    }

    /// <summary>
    /// Der jetzige Stand aller Geräte als Eingabe für die Übersicht.
    /// </summary>
    public UebersichtEingabe UebersichtEingabeBauen()
    {
        // Each switcher's sources are copied into new SwitcherInput objects, so the overview gets
        // a snapshot and not the live collections.
        var atems = new List<AtemAngaben>();
        atems.AddRange(Atems.Geraete.Select(a => new AtemAngaben(
            a.Anzeigename, a.Adresse, a.Geraet, a.IstSimulator, a.Verbunden,
            new List<SwitcherInput>(a.Quellen.Select(q => new SwitcherInput
            {
                Id = q.Nummer, LongName = q.NameImMischer, ShortName = q.KurzNameImMischer, PortType = q.PortArt,
            })))));
        var hubs = new List<VideohubAngaben>();
        hubs.AddRange(Videohubs.Geraete.Select(h => new VideohubAngaben(h.Anzeigename, h.Adresse, h.IstSimulator, h.Verbunden, h.Stand)));
        var panels = new List<PanelAngaben>();
        panels.AddRange(SmartControls.Geraete.Select(p => new PanelAngaben(p.Anzeigename, p.Adresse, p.IstSimulator, p.Verbunden, p.Stand)));
        var decks = new List<HyperDeckAngaben>();
        decks.AddRange(HyperDeck.Geraete.Select(d => new HyperDeckAngaben(d.Anzeigename, d.DateiKuerzel, d.IstSimulator, d.Verbunden, d.Stand)));

        // The snapshot is stamped with local time, and HyperDeck.Anlass is passed along with the
        // device lists.
        return new UebersichtEingabe(DateTime.Now, atems, hubs, panels, decks, HyperDeck.Anlass);
    }

    /// <summary>
    /// Called whenever the switcher selection changes, including to null.
    /// </summary>
    private void AtemWurdeGewaehlt()
    {
        OnPropertyChanged(nameof(Atem));
        // Pairing runs before the pages switch so they see the switcher with its current
        // Kreuzschiene.
        Paare();
        SuperSource.AufGeraetUmstellen(Atem);
        Multiview.AufGeraetUmstellen(Atem);
        StreamAufnahme.AufGeraetUmstellen(Atem);
        Sichern.Atem.UmstellenAuf(Atem);
        LasseMacroUhrNurAmGewaehltenLaufen();
        // The SuperSource page reloads only when it is visible and the new switcher is connected;
        // other pages load when shown through Zeige.
        if (Seite == Seite.SuperSource && Atem is { Verbunden: true }) { SuperSource.LadeAsync(); }
    }

    /// <summary>Nur am gewählten Switcher läuft die Macro-Uhr; an jedem anderen ruht sie.</summary>
    private void LasseMacroUhrNurAmGewaehltenLaufen()
    {
        // With no selection Ausgewaehlt is null, no reference matches and every clock is paused.
        foreach (var atem in Atems.Geraete)
        {
            if (ReferenceEquals(atem, Atems.Ausgewaehlt)) { atem.NimmMacroUhrWieder(); }
            else { atem.PausiereMacroUhr(); }
        }
    }

    // Neue Switcher werden beobachtet; ein gelöschter nicht mehr, und seine mitgebrachte
    // Kreuzschiene kommt fort.
    private void BeobachteAtems()
    {
        // Compares the observed set with the current list in two passes: first unsubscribe removed
        // switchers and close their hidden hub, then subscribe new ones.
        var jetzt = Atems.Geraete.ToHashSet();
        // ToList materialises the removals before the loop removes from the set it is filtering.
        foreach (var fort in _beobachteteAtems.Where(a => !jetzt.Contains(a)).ToList())
        {
            fort.PropertyChanged -= AtemEigenschaftGeaendert;
            _beobachteteAtems.Remove(fort);
            VergissVersteckte(fort.Kennung);
        }

        foreach (var neu in jetzt)
        {
            if (_beobachteteAtems.Add(neu))
            {
                neu.PropertyChanged += AtemEigenschaftGeaendert;
            }
        }
    }

    /// <summary>
    /// Same two-pass reconciliation as for switchers, but removed hubs have no hidden crossbar to
    /// close.
    /// </summary>
    private void BeobachteHubs()
    {
        var jetzt = Videohubs.Geraete.ToHashSet();
        foreach (var fort in _beobachteteHubs.Where(h => !jetzt.Contains(h)).ToList())
        {
            fort.PropertyChanged -= HubEigenschaftGeaendert;
            _beobachteteHubs.Remove(fort);
        }

        foreach (var neu in jetzt)
        {
            if (_beobachteteHubs.Add(neu))
            {
                neu.PropertyChanged += HubEigenschaftGeaendert;
            }
        }
    }

    // Adresse und Simulator bestimmen die Paarung; der Verbunden-Zustand zieht die mitgebrachte
    // Kreuzschiene mit.
    private void AtemEigenschaftGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Adresse and IstSimulator change which hub fits, so they re-pair all switchers; Verbunden
        // only starts or stops the hidden hub of this switcher.
        if (sender is not AtemSeiteModell atem) { return; }
        switch (e.PropertyName)
        {
            case nameof(AtemSeiteModell.Adresse):
            case nameof(AtemSeiteModell.IstSimulator):
                Paare();
                break;
            case nameof(AtemSeiteModell.Verbunden):
                GleicheVerbindungAb(atem);
                break;
        }
    }

    private void HubEigenschaftGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a hub's address affects pairing.
        if (e.PropertyName == nameof(VideohubSeiteModell.Adresse)) { Paare(); }
    }

    /// <summary>
    /// Ignores surrounding spaces and letter case, so " Hub-A.local " and "hub-a.local" count as
    /// the same address.
    /// </summary>
    private static bool GleicheAdresse(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Jedem Switcher seine Kreuzschiene geben: den gelisteten Hub mit seiner Adresse, sonst eine
    /// mitgebrachte, deren Verbindung dem Switcher folgt.
    /// </summary>
    private void Paare()
    {
        // Solange die Geräte aus dem Merkzettel nicht gelegt sind, wird nicht gepaart.
        if (!_paarungBereit) { return; }

        foreach (var atem in Atems.Geraete)
        {
            var adresse = atem.Adresse.Trim();
            // Simulators and switchers without an address get no crossbar at all.
            if (atem.IstSimulator || adresse.Length == 0)
            {
                atem.Kreuzschiene = null;
                VergissVersteckte(atem.Kennung);
                continue;
            }

            // Simulated hubs are never paired, even if their address matches; the first real match
            // wins.
            var angefuehrt = Videohubs.Geraete.FirstOrDefault(h => !h.IstSimulator && GleicheAdresse(h.Adresse, adresse));
            if (angefuehrt is not null)
            {
                atem.Kreuzschiene = angefuehrt;
                VergissVersteckte(atem.Kennung);
                continue;
            }

            // Hat sich die Adresse geändert, wird die alte mitgebrachte Kreuzschiene geschlossen
            // und neu gebaut.
            if (_versteckte.TryGetValue(atem.Kennung, out var alt) && !GleicheAdresse(alt.Adresse, adresse))
            {
                atem.Kreuzschiene = null;
                VergissVersteckte(atem.Kennung);
                alt = null;
            }

            // Either no hidden hub existed yet or the old one was just discarded.
            if (alt is null)
            {
                alt = new VideohubSeiteModell(
                    new GeraetEintrag { Adresse = adresse },
                    _versteckteVerbindungBauen(),
                    _simulatoren,
                    _aufOberflaeche);
                // Stored by switcher Kennung, so each switcher has at most one hidden hub.
                _versteckte[atem.Kennung] = alt;
            }

            atem.Kreuzschiene = alt;
            // A newly built hidden hub starts connecting right away if the switcher is already
            // connected.
            GleicheVerbindungAb(atem);
        }
    }

    /// <summary>
    /// Die Verbindung der Kreuzschiene mit ihrem Switcher mitziehen.
    /// </summary>
    private void GleicheVerbindungAb(AtemSeiteModell atem)
    {
        // Acts only on a hidden hub that is still this switcher's crossbar; listed hubs are
        // connected by their own page.
        if (!_versteckte.TryGetValue(atem.Kennung, out var modell) || !ReferenceEquals(atem.Kreuzschiene, modell))
        {
            return;
        }

        if (atem.Verbunden)
        {
            // Skips when the hub is already connected or an attempt for this Kennung is already
            // running.
            if (modell.Verbunden || !_versucht.Add(atem.Kennung)) { return; }
            _ = VerbindeVersteckteAsync(atem, modell);
        }
        else
        {
            // Clearing the mark allows a new connect after the next reconnection of the switcher.
            _versucht.Remove(atem.Kennung);
            _ = TrenneVersteckteAsync(modell);
        }
    }

    /// <summary>
    /// Started without awaiting; the catch below keeps an exception from ending up in a task that
    /// nobody observes.
    /// </summary>
    private async Task VerbindeVersteckteAsync(AtemSeiteModell atem, VideohubSeiteModell modell)
    {
        // Warten, bis eine schließende Verbindung zur selben Adresse fort ist.
        try
        {
            // A listed hub at the same address may still be closing, so connecting first waits for
            // that to finish.
            await Videohubs.SchliessendeAbwarten(modell.Adresse);

            // Während der Wartezeit kann der Switcher die Verbindung verloren oder eine andere
            // Kreuzschiene bekommen haben.
            if (!atem.Verbunden || !_versteckte.TryGetValue(atem.Kennung, out var aktuell)
                || !ReferenceEquals(aktuell, modell))
            {
                return;
            }

            // Connecting goes through the hub's own command, so its page shows progress and
            // errors.
            await modell.VerbindenCommand.ExecuteAsync(null);
        }
        catch (Exception)
        {
            // Das Blatt zeigt seinen Fehler selbst; hier bliebe nur ein unbeobachteter Task.
        }
    }

    private static async Task TrenneVersteckteAsync(VideohubSeiteModell modell)
    {
        // Errors while disconnecting are dropped; the task is not awaited by its caller.
        try { await modell.TrennenCommand.ExecuteAsync(null); } catch (Exception) { }
    }

    /// <summary>
    /// Die Kreuzschiene fort, die der Switcher dieser Kennung mitgebracht hat — beim Löschen, beim
    /// Setzen auf Simulator und wenn ein gelisteter Hub seine Adresse hat.
    /// </summary>
    private void VergissVersteckte(Guid atemKennung)
    {
        // The attempt mark is cleared even when no hidden hub exists, so a later one may connect
        // again.
        _versucht.Remove(atemKennung);
        if (!_versteckte.Remove(atemKennung, out var modell)) { return; }
        // Closing runs in the background; the model is already out of the dictionary, so Paare
        // would build a fresh one.
        _ = SchliesseVersteckteAsync(modell);
    }

    private static async Task SchliesseVersteckteAsync(VideohubSeiteModell modell)
    {
        try { await modell.SchliesseAsync(); } catch (Exception) { }
    }

    /// <summary>
    /// Record equality skips writes when nothing actually changed, for example when a callback
    /// passes back the same lists.
    /// </summary>
    private void Merke(Merkzettel neu)
    {
        if (neu == _merkzettel) { return; }
        _merkzettel = neu;
        _speicher.Schreib(neu);
    }

    // MARK: - Die Seite, die gezeigt wird

    public bool ZeigtVerbindungen => Seite == Seite.Verbindungen;
    public bool ZeigtEingaengeUndAusgaenge => Seite == Seite.EingaengeUndAusgaenge;
    public bool ZeigtMacros => Seite == Seite.Macros;
    public bool ZeigtMultiview => Seite == Seite.Multiview;
    public bool ZeigtSuperSource => Seite == Seite.SuperSource;
    public bool ZeigtTally => Seite == Seite.Tally;
    public bool ZeigtStreamingUndAufnahme => Seite == Seite.StreamingUndAufnahme;
    public bool ZeigtVideohub => Seite == Seite.Videohub;
    public bool ZeigtHyperDeck => Seite == Seite.HyperDeck;
    public bool ZeigtTastenbelegung => Seite == Seite.Tastenbelegung;
    public bool ZeigtStreamingBridge => Seite == Seite.StreamingBridge;
    public bool ZeigtUebersicht => Seite == Seite.Uebersicht;
    public bool ZeigtSichern => Seite == Seite.Sichern;
    public bool ZeigtSchreibtisch => Seite == Seite.Schreibtisch;

    /// <summary>
    /// Generates ZeigeCommand; the view passes the page to show.
    /// </summary>
    [RelayCommand]
    private void Zeige(Seite seite)
    {
        Seite = seite;
        // SuperSource, streaming and multiview pages load fresh data only when the selected
        // switcher is connected.
        if (seite == Seite.SuperSource && Atem is { Verbunden: true }) { SuperSource.LadeAsync(); }
        if (seite == Seite.StreamingUndAufnahme && Atem is { Verbunden: true }) { StreamAufnahme.LadeAsync(); }
        if (seite == Seite.Multiview && Atem is { Verbunden: true }) { Multiview.LadeAsync(); }

        if (seite == Seite.HyperDeck) { HyperDeck.AktualisiereZaehlung(); }

        // The overview rebuilds its input through UebersichtEingabeBauen each time it is shown.
        if (seite == Seite.Uebersicht) { Uebersicht.Aktualisiere(); }
    }

    // MARK: - Sprache

    public SprachWahl Sprache
    {
        // Throws if the current language is not one of the three in Sprachen.
        get => _sprache ??= Sprachen.First(x => x.Wert == Localization.Shared.Language);
        set
        {
            // Null or the language already active changes nothing and is not saved.
            if (value is null || value.Wert == Localization.Shared.Language) { return; }
            _sprache = value;
            Localization.Shared.Language = value.Wert;
            // The choice is stored in the Merkzettel, so the constructor restores it next start.
            Merke(_merkzettel with { Sprache = value.Wert });
            OnPropertyChanged(nameof(Sprache));
        }
    }

    // MARK: - Aktualisierung

    public string Fassung => Localization.L("Fassung %@", Aktualisierung.EigeneFassung);

    /// <summary>
    /// Leises Nachsehen: meldet sich nur, wenn eine neuere Fassung bereitliegt.
    /// </summary>
    public async Task SucheLeiseAsync()
    {
        // Without update setup the quiet check returns silently; unlike the command, it reports
        // nothing unless a newer version exists.
        if (!Aktualisierung.Eingerichtet) { return; }
        var befund = await _aktualisierung.SucheAsync();
        if (befund.Ergebnis != NachsehenErgebnis.Neuere || befund.Eintrag is null) { return; }
        _neueFassung = befund.Eintrag;
        AktualisierungZustand = Meldung(befund);
        AktualisierungBereit = true;
    }

    /// <summary>
    /// Generates SucheAktualisierungCommand; AktualisierungLaeuft is reset in finally even when the
    /// search throws.
    /// </summary>
    [RelayCommand]
    private async Task SucheAktualisierungAsync()
    {
        if (!Aktualisierung.Eingerichtet)
        {
            AktualisierungZustand = Localization.L("Für diese Fassung ist keine Aktualisierung eingerichtet.");
            return;
        }

        AktualisierungLaeuft = true;
        AktualisierungZustand = Localization.L("Wird nachgesehen …");
        try
        {
            var befund = await _aktualisierung.SucheAsync();
            _neueFassung = befund.Eintrag;
            // Any result with an entry makes the install button available, not only Neuere.
            AktualisierungBereit = befund.Eintrag is not null;
            AktualisierungZustand = Meldung(befund);
        }
        finally { AktualisierungLaeuft = false; }
    }

    /// <summary>
    /// Builds the status line; any result other than the three named ones is shown with the given
    /// reason.
    /// </summary>
    public static string Meldung(Befund befund) => befund.Ergebnis switch
    {
        NachsehenErgebnis.Neuere => Localization.L("Fassung %1$@ liegt bereit — Sie haben %2$@.", befund.Eintrag?.Version ?? "", Aktualisierung.EigeneFassung),
        NachsehenErgebnis.Aktuell => Localization.L("Fassung %@ ist die neueste.", Aktualisierung.EigeneFassung),
        NachsehenErgebnis.Uebersprungen => Localization.L("Fassung %@ wurde übergangen", befund.Eintrag?.Version ?? ""),
        _ => Localization.L("Konnte nicht nachsehen — %@", befund.Grund ?? "")
    };

    /// <summary>
    /// Generates SetzeAktualisierungEinCommand: progress percentages and the install phase update
    /// the status text while it runs.
    /// </summary>
    [RelayCommand]
    private async Task SetzeAktualisierungEinAsync()
    {
        if (_neueFassung is null) { return; }
        AktualisierungLaeuft = true;
        AktualisierungBereit = false;
        try
        {
            await _aktualisierung.HoleUndSetzeEinAsync(
                _neueFassung,
                anteil => AktualisierungZustand = Localization.L("Wird geladen … %@ %%", $"{anteil}"),
                () => AktualisierungZustand = Localization.L("Wird eingesetzt …"));
        }
        catch (Exception fehler)
        {
            // On failure the message is shown and the install can be started again with the same
            // entry.
            AktualisierungZustand = fehler.Message;
            AktualisierungBereit = true;
        }
        finally { AktualisierungLaeuft = false; }
    }

    /// <summary>
    /// ToString returns the display name so a plain list control can show the choice.
    /// </summary>
    public sealed record SprachWahl(AppLanguage Wert, string Name)
    {
        public override string ToString() => Name;
    }
}
