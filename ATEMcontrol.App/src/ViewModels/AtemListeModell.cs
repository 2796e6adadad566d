using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.Einstellungen;
using ATEMcontrol.Kern.Simulator;
using ATEMcontrol.Kern.Sprache;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Die Übersicht: mehrere ATEMs nebeneinander, einer aktiv.
/// Anlegen, Entfernen, Auswahl und die Übertragung der Planung eines Simulators auf
/// ein verbundenes Gerät. Die Liste baut die Verbindungen nicht selbst, sondern bekommt
/// eine Fabrik.
/// </summary>
public partial class AtemListeModell : ObservableObject
{
    /// <summary>Mehr ATEMs nimmt die Liste nicht auf.</summary>
    public const int Hoechstzahl = 4;

    public ObservableCollection<AtemSeiteModell> Geraete { get; } = new();

    private readonly Func<IAtemClient> _verbindungBauen;
    private readonly Action<Action>? _aufOberflaeche;
    private readonly SimulatorSpeicher _speicher;

    public Action<IReadOnlyList<GeraetEintrag>>? EintraegeHabenSichGeaendert { get; set; }

    public AtemListeModell(
        Func<IAtemClient>? verbindungBauen = null,
        Action<Action>? aufOberflaeche = null,
        SimulatorSpeicher? speicher = null)
    {
        // Without a factory, each device is given null as its connection.
        _verbindungBauen = verbindungBauen ?? (() => null!);
        _aufOberflaeche = aufOberflaeche;
        _speicher = speicher ?? new SimulatorSpeicher();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HatGeraet))]
    [NotifyPropertyChangedFor(nameof(AuswahlVerbunden))]
    private AtemSeiteModell? _ausgewaehlt;

    /// <summary>
    /// Quelle, the targets and the report all depend on the selection. A report or message from the
    /// previous device must not remain on screen.
    /// </summary>
    partial void OnAusgewaehltChanged(AtemSeiteModell? value)
    {
        SchliesseBericht();
        Meldung = "";
        AktualisiereUebertragen();
    }

    /// <summary>Das Gerät, um das es geht — sonst gibt es nichts zu bedienen.</summary>
    public bool HatGeraet => Ausgewaehlt is not null;

    [ObservableProperty] private string _hinweis = "";

    /// <summary>
    /// True up to three devices; at Hoechstzahl (4) adding is no longer offered.
    /// </summary>
    public bool KannAnlegen => Geraete.Count < Hoechstzahl;
    public bool LeereListe => Geraete.Count == 0;
    public bool ZeigtLeiste => Geraete.Count > 1;

    /// <summary>Ob irgendeine Verbindung steht.</summary>
    public bool EsGibtVerbundene => Geraete.Any(g => g.Verbunden);

    /// <summary>
    /// Ob die Auswahl verbunden ist: der <c>Verbunden</c> des ausgewählten
    /// <see cref="AtemSeiteModell"/>, an einer Stelle geführt.
    /// </summary>
    public bool AuswahlVerbunden => Ausgewaehlt?.Verbunden ?? false;

    public string LeerText => Localization.L("Noch kein ATEM angelegt.");

    // MARK: Anlegen

    [RelayCommand]
    private void GeraetAnlegen() => Lege(new GeraetEintrag(), ausBefehl: true);

    [RelayCommand]
    private void SimulatorAnlegen()
    {
        var modell = ATEMcontrol.Kern.Simulator.AtemModelle.Voreinstellung;
        Lege(new GeraetEintrag { SimModell = modell.Name }, ausBefehl: true);
    }

    /// <summary>
    /// Legt ein Gerät an — aus einem gespeicherten Eintrag oder leer aus der Einstellung
    /// heraus. Die Anzahl ist begrenzt: jeder ATEM hält eine eigene Verbindung offen.
    /// </summary>
    /// <remarks>
    /// Die Meldung über die volle Liste steht nur, wenn der Mensch ausdrücklich angelegt hat,
    /// nicht beim Wiederanlegen aus dem gespeicherten Bestand.
    /// </remarks>
    public AtemSeiteModell? Lege(GeraetEintrag eintrag) => Lege(eintrag, ausBefehl: false);

    private AtemSeiteModell? Lege(GeraetEintrag eintrag, bool ausBefehl)
    {
        // The limit applies to every way of adding a device. At four devices, null is returned and
        // nothing is created.
        if (Geraete.Count >= Hoechstzahl)
        {
            if (ausBefehl)
                Hinweis = Localization.L("Mehr als %@ ATEMs nimmt die Liste nicht auf: jeder hält eine eigene Verbindung zum Mischer offen.", $"{Hoechstzahl}");
            return null;
        }

        var geraet = new AtemSeiteModell(
            eintrag,
            _verbindungBauen(),
            _speicher,
            _aufOberflaeche);
        geraet.EintragGeaendert = MeldeEintraege;
        geraet.BeiAuswahl = Waehle;
        geraet.BeiEntfernen = g => _ = EntferneAsync(g);
        geraet.BeiAusstattung = LegeSimulatorAusAusstattung;
        // A change of model or of external inputs affects the size comparison. A change of
        // Verbunden affects whether any device is connected, the state of the selection, and the
        // list of targets. Every other property is ignored.
        geraet.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is (nameof(AtemSeiteModell.SimModell)) or (nameof(AtemSeiteModell.ExterneEingaenge)))
                AktualisiereGroesse();
            if (e.PropertyName != nameof(AtemSeiteModell.Verbunden)) return;
            OnPropertyChanged(nameof(EsGibtVerbundene));
            // AuswahlVerbunden is derived from the selected device, so it only needs raising when
            // that device is the one whose connection changed.
            if (geraet == Ausgewaehlt)
                OnPropertyChanged(nameof(AuswahlVerbunden));
            AktualisiereUebertragen();
        };

        Geraete.Add(geraet);
        Hinweis = "";
        NachListenaenderung();
        // The first device added becomes the selection. Later additions leave the current
        // selection alone.
        if (Ausgewaehlt is null)
            Waehle(geraet);

        // Nur ein ausdrücklich angelegtes Gerät wird gleich gemeldet, nicht das
        // Wiederanlegen aus dem gespeicherten Bestand.
        if (ausBefehl)
            MeldeEintraege();

        return geraet;
    }

    [RelayCommand]
    public async Task EntferneAsync(AtemSeiteModell geraet)
    {
        if (geraet is null || !Geraete.Remove(geraet)) return;

        // The selection moves on before the device is closed, so the view never shows a removed
        // device as selected. If nothing is left, the selection becomes null.
        if (Ausgewaehlt == geraet)
            Waehle(Geraete.FirstOrDefault());

        Hinweis = "";
        NachListenaenderung();

        // Erst zumachen, dann den gespeicherten Stand loswerden: wer entfernt, will das
        // Kästchen nicht bei der nächsten Anzeige wiederfinden.
        await geraet.SchliesseAsync();
        // Only simulators own stored state under their Kennung, so only their state is deleted. A
        // real device keeps nothing in the store.
        if (geraet.IstSimulator)
            _speicher.LoescheAtem(geraet.Kennung);

        MeldeEintraege();
    }

    [RelayCommand]
    public void Waehle(AtemSeiteModell? geraet)
    {
        Ausgewaehlt = geraet;
        foreach (var g in Geraete)
            g.IstAusgewaehlt = g == geraet;
    }

    /// <summary>
    /// After any add or remove, all counts derived from Geraete and the list of targets are raised
    /// again, because they are computed on every read.
    /// </summary>
    private void NachListenaenderung()
    {
        OnPropertyChanged(nameof(KannAnlegen));
        OnPropertyChanged(nameof(LeereListe));
        OnPropertyChanged(nameof(ZeigtLeiste));
        OnPropertyChanged(nameof(EsGibtVerbundene));
        AktualisiereUebertragen();
    }

    /// <summary>
    /// A fresh list is handed over each time, so a receiver holds a snapshot that later changes to
    /// Geraete do not alter.
    /// </summary>
    private void MeldeEintraege()
        => EintraegeHabenSichGeaendert?.Invoke(new List<GeraetEintrag>(Geraete.Select(g => g.ZuEintrag())));

    // MARK: Die Planung eines Simulators auf ein verbundenes Gerät übertragen

    /// <summary>Der Simulator, von dem übertragen wird — die Auswahl, wenn es einer ist.</summary>
    public AtemSeiteModell? Quelle => Ausgewaehlt is { IstSimulator: true } g ? g : null;
    public bool HatQuelle => Quelle is not null;

    /// <summary>
    /// Ob der Punkt überhaupt gezeigt wird — in einem Betrieb ohne Simulator gibt es
    /// nichts zu übertragen.
    /// </summary>
    public bool ZeigtUebertragen => Geraete.Any(g => g.IstSimulator);

    /// <summary>Der Hinweis auf die Quelle erscheint nur, wenn es noch keine gibt.</summary>
    public bool KeineQuelle => ZeigtUebertragen && Quelle is null;
    public bool HatZiele => Ziele.Count > 0;

    /// <summary>Der Hinweis erscheint nur, wenn es eine Quelle gibt, aber kein Ziel.</summary>
    public bool KeinZiel => HatQuelle && Ziele.Count == 0;

    /// <summary>Das Blatt der Übertragung erscheint, wenn es Quelle und Ziel gibt.</summary>
    public bool ZeigtBlatt => HatQuelle && HatZiele;

    public string KeineQuelleText => Localization.L("Zum Übertragen einen Simulator in der Liste auswählen.");
    public string KeinZielText => Localization.L("Kein verbundener Mischer da.");
    public string KeinZielHinweis => Localization.L("Einen Mischer in der Liste verbinden, dann hier erneut.");

    /// <summary>
    /// Ob übertragen werden kann: es läuft keine Übertragung, es gibt eine Quelle, das Ziel
    /// ist ein verbundenes, nicht simuliertes Gerät aus <see cref="Ziele"/>, und es ist
    /// mindestens ein Teil gewählt.
    /// </summary>
    public bool KannUebertragen
    {
        get
        {
            if (Laeuft || Quelle is null) return false;
            var ziel = Ziel;
            // The target must still be in Ziele, which is a list of connected real switchers only,
            // so a target that has just disconnected or been removed cannot be used.
            return ziel is { IstSimulator: false, Verbunden: true } && Ziele.Contains(ziel)
                && Teile != Uebertragungsteile.Keine;
        }
    }

    /// <summary>Die gewählten Teile der Übertragung.</summary>
    private Uebertragungsteile Teile
    {
        get
        {
            // The chosen parts combine as flags. If all four switches are off, the result is
            // Keine, and KannUebertragen is false.
            var teile = Uebertragungsteile.Keine;
            if (UebertraegtBeschriftungen) teile |= Uebertragungsteile.Beschriftungen;
            if (UebertraegtMultiview) teile |= Uebertragungsteile.Multiview;
            if (UebertraegtSuperSource) teile |= Uebertragungsteile.SuperSource;
            if (UebertraegtAux) teile |= Uebertragungsteile.Aux;
            return teile;
        }
    }

    [RelayCommand]
    private async Task UebertragenAsync()
    {
        // Ending here also blocks a second start while a transfer is running, because
        // KannUebertragen is false while Laeuft is true.
        if (!KannUebertragen) return;
        // Both are non-null here because KannUebertragen has just checked Quelle and Ziel.
        var quelle = Quelle!;
        var ziel = Ziel!;

        SchliesseBericht();
        Meldung = "";
        // The stored plan is read before Laeuft is set. A simulator without a plan ends with a
        // message and never switches the running state on and off.
        var stand = _speicher.AtemStand(quelle.Kennung);
        if (stand is null)
        {
            Meldung = Localization.L("Dieser Simulator hat noch keine Planung — erst beschriften oder einstellen, dann übertragen.");
            return;
        }

        Laeuft = true;
        try
        {
            var bericht = await Uebertragung.NachAtemAsync(ziel.Verbindung, stand, Teile);
            ZeigeBericht(bericht);
            // Das Ziel neu laden, damit es den übertragenen Stand zeigt.
            await ziel.LadeNeuAsync();
        }
        catch (Exception fehler) when (fehler is not OperationCanceledException)
        {
            Meldung = AtemClientException.Von(fehler).Message;
        }
        finally
        {
            Laeuft = false;
        }
    }

    /// <summary>
    /// Was die Übertragung nicht oder anders als gesagt mitbringt —
    /// <see cref="Uebertragungsbericht.IstLeer"/> gibt darauf die Antwort.
    /// </summary>
    public ObservableCollection<BerichtZeile> Bericht { get; } = new();
    [ObservableProperty] private bool _zeigtBericht;

    private void ZeigeBericht(Uebertragungsbericht bericht)
    {
        Bericht.Clear();
        foreach (var zeile in BerichtZeile.Aus(bericht))
            Bericht.Add(zeile);
        // An empty report means nothing differed, so nothing was sent. The message then says so
        // instead of leaving the screen blank.
        Meldung = bericht.IstLeer
            ? Localization.L("Alles stimmte schon — es wurde nichts gesendet.")
            : "";
        ZeigtBericht = true;
    }

    [RelayCommand]
    private void BerichtSchliessen() => SchliesseBericht();

    private void SchliesseBericht()
    {
        ZeigtBericht = false;
        Bericht.Clear();
    }

    /// <summary>Ziel bleibt, wenn es noch verbunden ist — sonst das erste sinnvolle.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KannUebertragen))]
    private AtemSeiteModell? _ziel;

    partial void OnZielChanged(AtemSeiteModell? value) => AktualisiereGroesse();

    /// <summary>Was eine Übertragung auf einem Ziel überschreibt.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KannUebertragen))]
    private bool _uebertraegtBeschriftungen = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KannUebertragen))]
    private bool _uebertraegtMultiview = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KannUebertragen))]
    private bool _uebertraegtSuperSource;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KannUebertragen))]
    private bool _uebertraegtAux;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KannUebertragen))]
    private bool _laeuft;

    [ObservableProperty] private string _meldung = "";

    public ObservableCollection<AtemSeiteModell> Ziele { get; } = new();

    /// <summary>
    /// Die Eingangszahlen von Quelle und Ziel — nur, wenn sie bekannt sind.
    /// </summary>
    private Groessenhinweis? Groesse
        => _groesse is var (aus, nach) ? Groessenhinweis.FuerMischer(aus, nach) : null;

    /// <summary>
    /// Without known numbers the sizes count as fitting, and the texts stay empty.
    /// </summary>
    public bool GroessePasst => Groesse?.Passt ?? true;
    public string GroessenZahlen => Groesse?.Zahlen ?? "";
    public string GroessenUrteil => Groesse?.Urteil ?? "";

    private ValueTuple<int, int>? _groesse;

    /// <summary>
    /// Die externen Eingänge der Quelle gegen die des Ziels — nur, wenn das Ziel verbunden
    /// ist und Eingänge meldet. Die Ausstattung der Quelle kommt aus ihrem gespeicherten
    /// Stand, sonst aus ihrem Modell.
    /// </summary>
    private void AktualisiereGroesse()
    {
        _groesse = null;
        // The comparison is only made with a connected target that reports at least one input. A
        // value of 0 counts as unknown and yields no hint.
        if (Quelle is { } q && Ziel is { } z
            && z.Verbunden && z.ExterneEingaenge > 0)
        {
            // The source's equipment comes from its stored state if it has one, otherwise from its
            // model. For example, a simulator with 8 external inputs against a target reporting 10
            // gives (8, 10).
            var ausstattung = _speicher.AtemStand(q.Kennung)?.Ausstattung ?? ATEMcontrol.Kern.Simulator.AtemModelle.Ausstattung(q.SimModell);
            _groesse = (ausstattung.ExterneEingaenge.Count, z.ExterneEingaenge);
        }
        OnPropertyChanged("ZeigtGroesse");
        OnPropertyChanged(nameof(GroessePasst));
        OnPropertyChanged(nameof(GroessenZahlen));
        OnPropertyChanged(nameof(GroessenUrteil));
    }

    private void AktualisiereUebertragen()
    {
        // Nur Geräte, die gerade wirklich eine Verbindung halten und keine Simulatoren sind:
        // ein angelegter, aber noch nicht verbundener ATEM ist kein Ziel.
        var gueltig = Geraete.Where(g => !g.IstSimulator && g.Verbunden).ToList();

        // Stale targets are removed back to front so that each RemoveAt leaves the indices still
        // to be checked unchanged. The loop below then puts Ziele into the same order as Geraete.
        // It moves entries already present rather than removing and re-adding them, so a bound
        // view keeps its items. For example, with Ziele = [B, A] and valid devices [A, B, C], the
        // result is Move(1, 0), then B is already in place, then Insert(2, C).
        for (var i = Ziele.Count - 1; i >= 0; i--)
            if (!gueltig.Contains(Ziele[i]))
                Ziele.RemoveAt(i);

        for (var i = 0; i < gueltig.Count; i++)
        {
            if (i < Ziele.Count && Ziele[i] == gueltig[i]) continue;
            var vorhandenIndex = Ziele.IndexOf(gueltig[i]);
            if (vorhandenIndex >= 0) Ziele.Move(vorhandenIndex, i);
            else Ziele.Insert(i, gueltig[i]);
        }

        // The chosen target stays as long as it is still a valid target. Otherwise the first one
        // is taken, or null when no real switcher is connected.
        if (Ziel is null || !Ziele.Contains(Ziel))
            Ziel = Ziele.FirstOrDefault();

        OnPropertyChanged(nameof(Quelle));
        OnPropertyChanged(nameof(HatQuelle));
        OnPropertyChanged(nameof(ZeigtUebertragen));
        OnPropertyChanged(nameof(KeineQuelle));
        OnPropertyChanged(nameof(HatZiele));
        OnPropertyChanged(nameof(KeinZiel));
        OnPropertyChanged(nameof(ZeigtBlatt));
        OnPropertyChanged(nameof(KannUebertragen));
        AktualisiereGroesse();
    }

    /// <summary>
    /// Den Stand eines Geräts als neuen gespeicherten Simulator anlegen. Das Gerät selbst
    /// wird dabei nicht verändert.
    /// </summary>
    private void LegeSimulatorAusAusstattung(AtemSeiteModell quelle, ATEMcontrol.Kern.Simulator.SimulierterAtem.ArbeitsStand stand)
    {
        // This is checked before anything is written to the store, so a full list never leaves
        // stored state behind with no entry.
        if (Geraete.Count >= Hoechstzahl)
        {
            Hinweis = Localization.L("Die Liste ist voll — erst ein Gerät entfernen, dann die Ausstattung übernehmen.");
            return;
        }

        var eintrag = new GeraetEintrag
        {
            SimModell = ATEMcontrol.Kern.Simulator.AtemModelle.Nach(stand.Ausstattung.ModellName).Name,
            Name = Localization.L("Planung von %@", quelle.Anzeigename),
        };
        // Zuerst der Stand unter der neuen Kennung, dann erst der Eintrag: wer lädt,
        // findet beim Start ein fertiges Blatt und kein leeres statt dessen.
        _speicher.SchreibAtem(eintrag.Kennung, stand);
        // The write is checked by asking the store afterwards. Only if the state is really there
        // is a list entry created, so an entry never points at state that is missing.
        if (!_speicher.Gibt("atem", eintrag.Kennung))
        {
            // Der Stand wurde nicht gespeichert: dann auch keinen Eintrag anlegen.
            Hinweis = Localization.L("Die Ausstattung konnte nicht gespeichert werden — es wurde kein Simulator angelegt.");
            return;
        }

        var geraet = Lege(eintrag, ausBefehl: true);
        if (geraet is null) return;

        // Lege only selects when nothing is selected yet. The new simulator is selected explicitly
        // so that it becomes the active one.
        Waehle(geraet);
        Hinweis = Localization.L("Ausstattung von „%1$@“ übernommen — als neuer Simulator „%2$@“ in der Liste. Das Gerät selbst bleibt unverändert.",
            quelle.Anzeigename, geraet.Anzeigename);
    }

}
