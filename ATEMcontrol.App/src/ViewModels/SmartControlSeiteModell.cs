using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ATEMcontrol.Kern;
using ATEMcontrol.Kern.Einstellungen;
using ATEMcontrol.Kern.Panel;
using ATEMcontrol.Kern.Sprache;
using ATEMcontrol.Kern.Simulator;

namespace ATEMcontrol.App.ViewModels;

/// Bedient ein einzelnes Smart Control.
/// Die Verbindung kommt als Schnittstelle IPanelClient — also kann man
/// die Bildschirmseite bauen und durchklicken, ohne dass ein Smart Control
/// am Schreibtisch steht.
///
/// Ein Gerät bleibt als Eintrag in der Seitenleiste stehen, auch wenn es
/// gerade nicht läuft. Was man geplant hat, verschwindet nicht, weil die
/// App neu gestartet ist.
public partial class SmartControlSeiteModell : ObservableObject
{
    private readonly SimulatorSpeicher _speicher;
    private readonly IPanelClient?     _vorgegeben;
    private readonly GeraetEintrag?    _eintrag;
    private readonly Action<Action>    _aufOberflaeche;

    /// Die Verbindung, mit der die Seite gerade arbeitet. Sie wird beim
    /// Wechsel auf den Simulator neu gebaut, weil der ein anderes Panel ist
    /// als der IP-Client davor.
    private IPanelClient _verbindung;

    /// Setzt die Seite den Stand gerade selbst — von der Verbindung oder im
    /// Simulator? Dann gehen die Regler, Wippen und Namensfelder nicht
    /// rückwärts an das Panel zurück. Sonst schickt die App auf jedes Wort,
    /// das vom Router kommt, ein Wort zurück, das den Wert gar nicht
    /// gewechselt hat, und das Panel bestätigt, also kommt noch eines.
    private bool _uebernehmeGerade;

    // MARK: Anzeige, die aus dem Stand des Panels kommt

    [ObservableProperty] private string? _fehler;

    /// Hat das Panel bestätigt, dass es dasselbe meint wie die App? Nur dann
    /// gehen Eingaben an das Panel — sonst ginge jeder Hauch in den Regler
    /// bei einem Gegenüber, dessen Stand noch keiner kennt.
    [ObservableProperty] private bool _verbunden;

    [ObservableProperty] private bool _nameKommtVomRouter;

    [ObservableProperty] private int _helligkeit;
    [ObservableProperty] private int _zielHelligkeit;
    [ObservableProperty] private bool _takeTasteNoetig;

    [ObservableProperty] private string _zustand = Localization.L("Nicht verbunden");
    [ObservableProperty] private string _geraet = "";
    [ObservableProperty] private string _router = "";

    public ObservableCollection<TasteZeile> Tasten { get; } = [];

    // MARK: Verbindung

    /// Der aktuelle Stand, für das Fenster, das die Tasten malt.
    internal PanelSnapshot Stand => _verbindung.CurrentSnapshot;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Anzeigename))]
    private string _adresse = "192.168.0.12";

    // MARK: Eintrag in der Seitenleiste

    [ObservableProperty] private bool _istAusgewaehlt;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Anzeigename))]
    private string _eigenerName = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SimulatorHinweis))]
    [NotifyPropertyChangedFor(nameof(Anzeigename))]
    [NotifyPropertyChangedFor(nameof(IstSimulator))]
    [NotifyPropertyChangedFor(nameof(ZeigtModellwahl))]
    [NotifyPropertyChangedFor(nameof(ZeigtFreiesRaster))]
    private bool _simulator;

    public IReadOnlyList<PanelModell> SimModelle { get; } = PanelModelle.Alle;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Anzeigename))]
    private PanelModell _simModell = PanelModelle.Voreinstellung;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZeigtModellwahl))]
    [NotifyPropertyChangedFor(nameof(ZeigtFreiesRaster))]
    private bool _eigenesRaster;

    [ObservableProperty] private string _querText = PanelModelle.Voreinstellung.TastenQuer.ToString();
    [ObservableProperty] private string _hochText = PanelModelle.Voreinstellung.TastenHoch.ToString();

    /// Ruft die Seitenleiste auf, wenn sich am Eintrag etwas ändert, das
    /// gespeichert gehört.
    public Action? EintragGeaendert { get; set; }

    /// Meldet der Ansicht, welcher Eintrag gewählt ist, und welcher weg soll.
    public Action<SmartControlSeiteModell>? BeiAuswahl { get; set; }
    public Action<SmartControlSeiteModell>? BeiEntfernen { get; set; }

    [RelayCommand]
    private void Waehlen() => BeiAuswahl?.Invoke(this);

    [RelayCommand]
    private void Entfernen() => BeiEntfernen?.Invoke(this);

    /// Meldet eine Adresse, unter der ein echtes Panel geantwortet hat.
    public Action<string>? AdresseHatGeklappt { get; set; }

    /// Der Eintrag, wie er in die Einstellungen gehört.
    public GeraetEintrag ZuEintrag() => new()
    {
        Kennung    = Kennung,
        Adresse    = Adresse.Trim(),
        Name       = EigenerName.Trim(),
        SimModell  = IstSimulator ? SimModell.Name : "",
    };

    public async ValueTask SchliesseAsync()
    {
        // Unsubscribing first and dropping the simulator's save callback stops late events or
        // writes from reaching a page that is being closed.
        _verbindung.Updates -= Aufgefangen;
        if (_verbindung is SimuliertesPanel sim)
            sim.BeiAenderung = null;
        // Errors while disconnecting or disposing are swallowed so that closing always runs both
        // steps.
        try { await _verbindung.DisconnectAsync(); } catch { }
        try { await _verbindung.DisposeAsync();    } catch { }
    }

    [RelayCommand]
    private void FehlerSchliessen() => Fehler = null;

    public SmartControlSeiteModell(IPanelClient? verbindung = null,
                                   SimulatorSpeicher? speicher = null)
    {
        _eintrag        = null;
        _aufOberflaeche = NachOberflaeche;
        _speicher    = speicher ?? new SimulatorSpeicher();
        _vorgegeben  = verbindung;
        _verbindung  = verbindung ?? new PanelConnection();
        Horche();
    }

    /// Neuer Eintrag aus der Seitenleiste. `aufOberflaeche` ist in Produktion
    /// die Standardvorgabe; Tests übergeben eine Schlange, die sie selbst
    /// leeren.
    public SmartControlSeiteModell(GeraetEintrag eintrag,
                                   IPanelClient?     verbindung   = null,
                                   SimulatorSpeicher? speicher     = null,
                                   Action<Action>?    aufOberflaeche = null)
    {
        _eintrag       = eintrag;
        _aufOberflaeche = aufOberflaeche ?? NachOberflaeche;
        _speicher      = speicher ?? new SimulatorSpeicher();
        _vorgegeben    = verbindung;
        _adresse       = eintrag.Adresse;
        _eigenerName   = eintrag.Name;

        if (eintrag.IstSimulator)
        {
            _simulator      = true;
            // The fields are set directly here so the change handlers, which would build
            // connections and report changes, do not run during construction.
            _simModell      = PanelModelle.Nach(eintrag.SimModell);
            _querText       = _simModell.TastenQuer.ToString();
            _hochText       = _simModell.TastenHoch.ToString();
            // A model not among SimModelle can only be a custom grid, so the free grid fields are
            // shown on load.
            _eigenesRaster  = !SimModelle.Contains(_simModell);
        }

        _verbindung    = verbindung
                       ?? (eintrag.IstSimulator ? BaueSimulator() : new PanelConnection());
        Horche();
    }

    /// Standardweg: die Arbeit auf den Oberflächen-Thread schicken.
    private static void NachOberflaeche(Action arbeit) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(arbeit);

    /// Die Kennung des Eintrags — leer, wenn die Seite ohne Eintrag gebaut wurde.
    public Guid Kennung => _eintrag?.Kennung ?? Guid.Empty;

    /// <summary>
    /// An entry fixes the kind for the page's lifetime; without an entry the Simulator switch
    /// decides.
    /// </summary>
    public bool IstSimulator => _eintrag?.IstSimulator ?? Simulator;

    /// Name im Label, Adresse oder Modell als Rückfall.
    public string Anzeigename
    {
        get
        {
            var eigener = EigenerName.Trim();
            // An own name wins, then the simulator model, then the address, and only if all are
            // empty the default label.
            if (eigener.Length > 0) return eigener;
            if (IstSimulator)       return SimModell.Name;
            var adresse = Adresse.Trim();
            return adresse.Length > 0 ? adresse : Localization.L("Neues Smart Control");
        }
    }

    private void Horche() => _verbindung.Updates += Aufgefangen;

    /// <summary>
    /// Panel events can arrive on any thread; they are handed to _aufOberflaeche so the bound
    /// properties and Tasten only change there.
    /// </summary>
    private void Aufgefangen(object? sender, PanelClientEvent e) =>
        _aufOberflaeche(() => Verarbeite(e));

    /// Verbindet mit der Adresse und übernimmt den Stand des Panels.
    [RelayCommand]
    private async Task VerbindenAsync()
    {
        Fehler = null;
        try
        {
            var geraet = await _verbindung.ConnectAsync(Adresse.Trim(), PanelPorts.Default, abbruch: default);
            Geraet = Localization.L("%1$@ · %2$@ Tasten · %3$@×%4$@",
                                    geraet.Model, $"{geraet.InputCount}",
                                    $"{geraet.InputsAcross}", $"{geraet.InputsDown}");
            // Nur am echten Gerät wird die Adresse gemeldet und der Eintrag
            // gespeichert.
            if (!Simulator) AdresseHatGeklappt?.Invoke(Adresse);
            // The check uses IstSimulator, which comes from the entry when there is one, while the
            // line above uses the Simulator switch; the two can differ on a page without an entry.
            if (!IstSimulator) EintragGeaendert?.Invoke();
            // Verbunden is taken from the connection state, not assumed from a successful
            // ConnectAsync, because inputs are sent only while it is true.
            Verbunden = _verbindung.ConnectionState.IstVerbunden;
            UebernimmStand(_verbindung.CurrentSnapshot);
        }
        catch (PanelClientException e)
        {
            Fehler = e.Message;
        }
    }

    [RelayCommand]
    private async Task TrennenAsync() => await _verbindung.DisconnectAsync();

    // MARK: Vom Panel übernehmen

    private void SchickeEinstellung(Func<Task> befehl)
    {
        // Local changes go out only when the value did not come from the panel itself and the
        // panel has confirmed the connection; otherwise every update received would be echoed
        // back.
        if (_uebernehmeGerade || !Verbunden) return;
        _ = Sende(befehl);
    }

    private async Task Sende(Func<Task> befehl)
    {
        try { Fehler = null; await befehl(); }
        catch (PanelClientException e) { Fehler = e.Message; }
    }

    partial void OnHelligkeitChanged(int value) =>
        SchickeEinstellung(() => _verbindung.SetBacklightAsync(value));

    partial void OnZielHelligkeitChanged(int value) =>
        SchickeEinstellung(() => _verbindung.SetDestinationBacklightAsync(value));

    partial void OnTakeTasteNoetigChanged(bool value) =>
        SchickeEinstellung(() => _verbindung.SetTakeModeAsync(value ? 1 : 0));

    partial void OnEigenerNameChanged(string value) => EintragGeaendert?.Invoke();

    private void Verarbeite(PanelClientEvent e)
    {
        switch (e)
        {
            case PanelClientEvent.ConnectionStateChanged states:
                Zustand  = Localization.L(states.State.Beschreibung);
                Verbunden = states.State.IstVerbunden;
                if (!Verbunden)
                {
                    // On disconnect the device data is cleared so no stale buttons can be edited.
                    Tasten.Clear();
                    Geraet = "";
                    Router = "";
                }
                break;

            case PanelClientEvent.SnapshotChanged change:
                UebernimmStand(change.Snapshot);
                break;
        }
    }

    private void UebernimmStand(PanelSnapshot stand)
    {
        // The flag must stay set until every property has been assigned, so that the change
        // handlers of Helligkeit, ZielHelligkeit, TakeTasteNoetig and of the rows send nothing
        // back; finally clears it even if an assignment throws.
        _uebernehmeGerade = true;
        try
        {
            Helligkeit        = stand.Settings.Backlight;
            ZielHelligkeit    = stand.Settings.DestinationBacklight;
            TakeTasteNoetig   = stand.Settings.TakeMode != 0;
            NameKommtVomRouter = string.Equals(stand.Settings.ControlMode, "Videohub",
                                               StringComparison.OrdinalIgnoreCase);

            // With no router address the line stays empty; otherwise it shows either connected or
            // the router's own status.
            Router = stand.Router.Address.Length == 0
                ? ""
                : stand.Router.IsConnected
                    ? Localization.L("Router %1$@:%2$@ — verbunden",
                                     stand.Router.Address, $"{stand.Router.Port}")
                    : Localization.L("Router %1$@:%2$@ — %3$@",
                                     stand.Router.Address, $"{stand.Router.Port}", stand.Router.Status);

            foreach (var taste in stand.Buttons)
            {
                // Existing rows are updated in place by number rather than rebuilt, so the list
                // keeps its rows and their callbacks across snapshots.
                var zeile = Tasten.FirstOrDefault(z => z.Nummer == taste.Index);
                if (zeile is null)
                {
                    zeile = new TasteZeile(taste.Index)
                    {
                        ArtGeaendert      = ArtSenden,
                        AnschlussGeaendert = AnschlussSenden,
                    };
                    Tasten.Add(zeile);
                }
                // An unknown button kind falls back to the first entry of AlleArten instead of
                // leaving the row without a kind.
                zeile.Art     = TasteZeile.AlleArten.FirstOrDefault(a => a.Wert == taste.Kind)
                              ?? TasteZeile.AlleArten[0];
                zeile.Name    = taste.Label;
                // Ein negativer Anschluss heißt, der Router gibt keinen an.
                zeile.PortA   = Anschluss(taste.PortA);
                zeile.PortB   = Anschluss(taste.PortB);
                zeile.PortC   = Anschluss(taste.PortC);
                zeile.PortD   = Anschluss(taste.PortD);
                zeile.Belegt  = taste.IsAssigned;
            }
            // Rows whose number no longer appears in the snapshot are removed afterwards; ToList
            // copies the selection first, because the collection must not change while it is being
            // enumerated.
            foreach (var zuRaus in Tasten.Where(z => stand.Buttons.All(t => t.Index != z.Nummer)).ToList())
                Tasten.Remove(zuRaus);
        }
        finally { _uebernehmeGerade = false; }
    }

    /// Anschlussnummer für die Ansicht, ab 1. Das Panel zählt ab 0.
    private static string Anschluss(int wert) => wert < 0 ? "" : $"{wert + 1}";

    private void ArtSenden(TasteZeile zeile)
    {
        if (_uebernehmeGerade || !Verbunden) return;
        _ = Sende(() => _verbindung.SetButtonKindAsync(zeile.Nummer, zeile.Art.Wert));
    }

    private void AnschlussSenden(TasteZeile zeile, PanelLevel ebene, string text)
    {
        if (_uebernehmeGerade || !Verbunden) return;

        // An empty field sends -1, which clears the port; for example "3" is sent as port 2,
        // because the view counts from 1 and the panel from 0.
        var frei = text.Trim();
        if (frei.Length == 0)
        {
            _ = Sende(() => _verbindung.SetButtonPortAsync(zeile.Nummer, ebene, -1));
            return;
        }
        // Etwas, das keine ganze Zahl ist, schickt weder die Zahl noch "nichts".
        if (!int.TryParse(frei, out var nummer) || nummer < 1) return;
        _ = Sende(() => _verbindung.SetButtonPortAsync(zeile.Nummer, ebene, nummer - 1));
    }

    /// Hinweis, der nur im Simulator erscheint.
    public string SimulatorHinweis => Simulator
        ? Localization.L("Der Stand bleibt in der App. "
                       + "Die Beschriftung nimmt das Panel vom Router — "
                       + "übertragen ließe sich nur die halbe Planung.")
        : "";

    // MARK: Simulator

    partial void OnSimulatorChanged(bool value)
    {
        // While connected the connection is not swapped; the check box changes, but the page keeps
        // working with the current panel until it disconnects.
        if (Verbunden) return;

        // The handler is removed from the old connection before the new one is built, otherwise
        // events from the abandoned panel would keep reaching this page.
        _verbindung.Updates -= Aufgefangen;
        // A connection passed in from outside always wins, so it is kept regardless of the
        // simulator switch.
        _verbindung = _vorgegeben ?? (value ? BaueSimulator() : new PanelConnection());
        Horche();
        Tasten.Clear();
        Geraet = "";
        Router = "";
    }

    partial void OnSimModellChanged(PanelModell value)
    {
        QuerText = value.TastenQuer.ToString();
        HochText = value.TastenHoch.ToString();
        // Choosing a model outside the list switches the view to the free grid so it can be
        // edited.
        if (!SimModelle.Contains(value))
            EigenesRaster = true;
        if (_verbindung is SimuliertesPanel sim)
            sim.ModellWechseln(value);
        // Only simulator entries store their model, so only they report the change.
        if (IstSimulator)
            EintragGeaendert?.Invoke();
    }

    /// Der Simulator setzt keine Verbindung auf. Er gibt den Stand im
    /// Speicher vor, den die Ausgabe in der Simulation geschrieben hat —
    /// sonst bliebe die erste Begegnung seine einzige.
    private IPanelClient BaueSimulator()
    {
        // The entry is copied into a local variable, so the lambdas below capture that value.
        var eintrag = _eintrag;
        // A page without an entry uses the single unkeyed storage slot; a page with an entry uses
        // the slot for its Kennung, so several simulated panels do not overwrite each other.
        var gespeichert = eintrag is null ? _speicher.PanelStand() : _speicher.PanelStand(eintrag.Kennung);
        var panel = new SimuliertesPanel(SimModell);
        // The stored state is applied after the panel is built with the current model, so the
        // panel resumes where it left off instead of starting empty.
        if (gespeichert is not null) panel.Uebernehmen(gespeichert);
        if (eintrag is null)
            panel.BeiAenderung = stand => _speicher.SchreibPanel(stand);
        else
            panel.BeiAenderung = stand => _speicher.SchreibPanel(eintrag.Kennung, stand);
        return panel;
    }

    /// Das freie Raster. Ein Tippfehler in einem der Kästchen soll nicht den
    /// Simulator mitnehmen — der Wechsel gilt erst, wenn übernommen wird.
    [RelayCommand]
    private void RasterUebernehmen()
    {
        if (!IstSimulator) return;

        // Both fields must be whole numbers of at least 1; the upper bound stated in the message
        // is left to FreieEingabe.
        if (!int.TryParse(QuerText.Trim(), out var quer) ||
            !int.TryParse(HochText.Trim(), out var hoch) ||
            quer < 1 || hoch < 1)
        {
            Fehler = Localization.L("Bitte ganze Zahlen von 1 bis %@ eintragen.",
                                    "16");
            return;
        }

        Fehler      = null;
        SimModell   = PanelModelle.FreieEingabe(quer, hoch);
        // The fields are rewritten from the model actually made, in case FreieEingabe adjusted the
        // values.
        QuerText    = SimModell.TastenQuer.ToString();
        HochText    = SimModell.TastenHoch.ToString();
    }

    // MARK: Bildschirmausgabe

    /// Ob die Liste der vorgegebenen Modelle zu sehen ist.
    public bool ZeigtModellwahl => IstSimulator && !EigenesRaster;

    public bool ZeigtFreiesRaster => IstSimulator && EigenesRaster;
}
