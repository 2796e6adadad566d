using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ATEMcontrol.Kern.Einstellungen;
using ATEMcontrol.Kern.HyperDeck;
using ATEMcontrol.Kern.Simulator;
using ATEMcontrol.Kern.Sprache;
using static ATEMcontrol.Kern.Sprache.Localization;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Der HyperDeck-Reiter der Hauptseite.
/// </summary>
public partial class HyperDeckSeiteModell : ObservableObject
{
    /// <summary>Höchstzahl der Geräte auf dieser Seite.</summary>
    public const int Hoechstzahl = 10;

    private readonly Func<IHyperDeckClient?> _verbindungBauen;
    private readonly Action<Action> _aufOberflaeche;
    private readonly SimulatorSpeicher _speicher;

    /// <summary>
    /// Gibt Bescheid, wenn die Liste geändert wurde — die Seite legt sie dann in der
    /// Einstellungsdatei ab (<see cref="EinstellungsMappen.HyperDecks"/>).
    /// </summary>
    public Action<IReadOnlyList<HyperDeckEintrag>>? AdressenHabenGeklappt { get; set; }

    /// <summary>Die Geräte auf dieser Seite, wenig an Zahl.</summary>
    public ObservableCollection<HyperDeckGeraetModell> Geraete { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ZeigtSteuerung)),
     NotifyPropertyChangedFor(nameof(ZeigtEinschuebe)), NotifyPropertyChangedFor(nameof(ZeigtAlleGeraete))]
    [NotifyPropertyChangedFor(nameof(ZeigtEinGeraet))]
    public partial HyperDeckReiter Reiter { get; set; }

    /// <summary>
    /// The combined visibility flags depend on Reiter as well as the selection, so they are
    /// refreshed here.
    /// </summary>
    partial void OnReiterChanged(HyperDeckReiter value) => MeldeSichtbarkeit();

    /// <summary>
    /// Welcher Reiter gerade zu sehen ist — die Schaltflächen haben ihn übernommen.
    /// </summary>
    public bool ZeigtSteuerung => Reiter == HyperDeckReiter.Steuerung;

    /// <inheritdoc cref="ZeigtSteuerung"/>
    public bool ZeigtEinschuebe => Reiter == HyperDeckReiter.Einschuebe;

    /// <inheritdoc cref="ZeigtSteuerung"/>
    public bool ZeigtAlleGeraete => Reiter == HyperDeckReiter.AlleGeraete;

    /// <summary>
    /// Stimmt für die beiden Reiter mit den Einzelgeräten — für die Schilderung darüber.
    /// </summary>
    public bool ZeigtEinGeraet => Reiter != HyperDeckReiter.AlleGeraete;

    [RelayCommand]
    private void ZeigeReiter(HyperDeckReiter reiter) => Reiter = reiter;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HatGeraet)), NotifyPropertyChangedFor(nameof(KannHinzufuegen))]
    public partial HyperDeckGeraetModell? Ausgewaehlt { get; set; }

    partial void OnAusgewaehltChanged(HyperDeckGeraetModell? value) => MeldeSichtbarkeit();

    /// <summary>Noch Platz für ein weiteres Gerät?</summary>
    public bool KannHinzufuegen => Geraete.Count < Hoechstzahl;

    /// <summary>Die ausgewählten Einstellungen gehören dem gerade gezeigten Gerät.</summary>
    public bool HatGeraet => Ausgewaehlt != null;

    /// <summary>Ob noch kein Gerät angelegt ist.</summary>
    public bool LeereListe => Geraete.Count == 0;

    [ObservableProperty]
    public partial string Anlass { get; set; } = "";

    partial void OnAnlassChanged(string value)
    {
        // A new event name is pushed to every device at once. Lege hands the current name to each
        // device added later.
        foreach (var geraet in Geraete)
            geraet.Anlass = value;
    }

    [ObservableProperty]
    public partial string Zaehlung { get; set; } = "";

    [ObservableProperty]
    public partial bool NehmenAuf { get; set; }

    /// <summary>
    /// Ob es überhaupt ein verbundenes Gerät gibt — sonst kann der Reiter „Einschübe“
    /// nichts zeigen und die Schilderung sagt, daß es keine gibt.
    /// </summary>
    [ObservableProperty]
    public partial bool EsGibtVerbundene { get; set; }

    /// <summary>
    /// <paramref name="verbindungBauen"/> darf null liefern — das Gerät wird trotzdem
    /// angelegt (Adresse und Bezeichnung bleiben), nur ohne Steuerung; Simulator-Einträge
    /// bekommen dann ein simuliertes Gerät.
    /// </summary>
    public HyperDeckSeiteModell(Func<IHyperDeckClient?>? verbindungBauen = null,
                                Action<Action>? aufOberflaeche = null, SimulatorSpeicher? speicher = null)
    {
        // A factory that returns null leaves real entries without control. Simulator entries then
        // still get a simulated device.
        _verbindungBauen = verbindungBauen ?? (() => null);
        // By default, device callbacks are posted to the Avalonia UI thread. Tests can pass a
        // direct runner instead.
        _aufOberflaeche = aufOberflaeche ?? (arbeit => Avalonia.Threading.Dispatcher.UIThread.Post(arbeit));
        _speicher = speicher ?? new SimulatorSpeicher();
    }

    /// <summary>
    /// Schreibt die Eigenschaften <see cref="ZeigtKeinGeraet"/>, <see cref="ZeigtNichtVerbunden"/>,
    /// <see cref="ZeigtSteuerungInhalt"/>, <see cref="ZeigtEinschuebeInhalt"/> und
    /// <see cref="ZeigtFernsteuerungGesperrt"/> neu — sie hängen von mehreren anderen ab.
    /// </summary>
    private void MeldeSichtbarkeit()
    {
        OnPropertyChanged(nameof(ZeigtKeinGeraet));
        OnPropertyChanged(nameof(ZeigtNichtVerbunden));
        OnPropertyChanged(nameof(ZeigtSteuerungInhalt));
        OnPropertyChanged(nameof(ZeigtEinschuebeInhalt));
        OnPropertyChanged(nameof(ZeigtFernsteuerungGesperrt));
    }

    /// <summary>
    /// Der Rahmen sagt, daß die externe Steuerung am Gerät umgestellt werden muß —
    /// nur bei einem verbundenen, gerade gezeigten Gerät.
    /// </summary>
    public bool ZeigtFernsteuerungGesperrt =>
        Ausgewaehlt != null && Ausgewaehlt.Verbunden && !Ausgewaehlt.FernsteuerungFrei && ZeigtEinGeraet;

    /// <summary>Die Schilderung über dem Sperr-Rahmen — auf dem Gerät, das gerade zu sehen ist.</summary>
    public bool ZeigtNichtVerbunden => ZeigtEinGeraet && Ausgewaehlt != null && !Ausgewaehlt.Verbunden;

    /// <summary>
    /// Die Bedienung — nur, wenn das gezeigte Gerät auch verbunden ist.
    /// </summary>
    public bool ZeigtSteuerungInhalt => ZeigtSteuerung && Ausgewaehlt?.Verbunden == true;

    /// <inheritdoc cref="ZeigtSteuerungInhalt"/>
    public bool ZeigtEinschuebeInhalt => ZeigtEinschuebe && Ausgewaehlt?.Verbunden == true;

    /// <summary>
    /// Ohne ein Gerät bleibt die Schilderung „noch kein Gerät“ allein stehen.
    /// </summary>
    public bool ZeigtKeinGeraet => ZeigtEinGeraet && Ausgewaehlt is null;

    [RelayCommand]
    private void Hinzufuegen() => Lege(new HyperDeckEintrag());

    /// <summary>
    /// Legt ein neues Simulator-Gerät mit dem voreingestellten Modell an — zum Ausprobieren
    /// ohne echtes HyperDeck.
    /// </summary>
    [RelayCommand]
    private void SimulatorAnlegen() => Lege(new HyperDeckEintrag { SimModell = HyperDeckModelle.Voreinstellung.Name });

    /// <summary>
    /// Legt ein Gerät aus einem Eintrag an, baut seine Verbindung und wählt es aus.
    /// Der Eintrag wird fortgeschrieben, wenn sich die Einstellungen ändern.
    /// Liefert <c>null</c>, wenn die Liste voll ist.
    /// </summary>
    public HyperDeckGeraetModell? Lege(HyperDeckEintrag eintrag)
    {
        // At Hoechstzahl devices nothing is built and the caller gets null. KannHinzufuegen uses
        // the same limit to disable the add commands.
        if (Geraete.Count >= Hoechstzahl)
            return null;

        var verbindung = _verbindungBauen();
        HyperDeckModell? modell = null;
        // A simulated device is built only when the factory gave nothing. A real connection always
        // takes precedence over a simulator entry.
        if (verbindung == null && eintrag.IstSimulator)
        {
            modell = HyperDeckModelle.Nach(eintrag.SimModell);
            var sim = new SimuliertesHyperDeck(modell);
            // A saved state for this Kennung is restored before BeiAenderung is attached, so
            // restoring it does not write the same state back.
            if (_speicher.HyperDeckStand(eintrag.Kennung) is { } gemerkter)
                sim.Uebernehmen(gemerkter);
            // The Kennung is copied to a local so the callback does not keep the whole entry
            // alive.
            var kennung = eintrag.Kennung;
            sim.BeiAenderung = neu => _speicher.SchreibHyperDeck(kennung, neu);
            verbindung = sim;
        }

        var geraet = new HyperDeckGeraetModell(verbindung, _aufOberflaeche, modell)
        {
            Kennung = eintrag.Kennung,
            Adresse = eintrag.Adresse,
            EigenerName = eintrag.Name,
            Kuerzel = eintrag.Kuerzel,
            Anlass = Anlass,
            SimModellWahl = modell,
            Auswaehlen = Waehle,
            Entfernen = g => _ = EntferneAsync(g),
            HatGeklappt = MeldeAdressen,
        };
        // Ändert sich, ob das Gerät verbunden ist, ändert sich auch, was die Zählung meldet —
        // ein Gerät kann nicht aufnehmen, wenn keine Verbindung besteht. Das Hinzufügen
        // am Ende genügt also nicht: Verliert ein Gerät die Verbindung, bleibt "2 von 2" stehen.
        geraet.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(HyperDeckGeraetModell.Verbunden)
                               or nameof(HyperDeckGeraetModell.NimmtAuf))
                AktualisiereZaehlung();
            // Trennt die Verbindung, ist nichts mehr zu steuern — auch die Schilderung
            // muß verschwinden.
            if (e.PropertyName is nameof(HyperDeckGeraetModell.Verbunden)
                               or nameof(HyperDeckGeraetModell.FernsteuerungFrei))
                MeldeSichtbarkeit();
            // Name, Kürzel und Simulator-Modell gehören zum gespeicherten Eintrag.
            if (e.PropertyName is nameof(HyperDeckGeraetModell.EigenerName)
                               or nameof(HyperDeckGeraetModell.Kuerzel)
                               or nameof(HyperDeckGeraetModell.SimModellWahl))
                MeldeAdressen();
        };
        // The device is added only after its handlers are attached, so a change it reports while
        // being added still updates the count and the visibility flags.
        Geraete.Add(geraet);
        // This must follow Add: KannHinzufuegen, LeereListe and the count are all read from
        // Geraete.Count.
        NachListenaenderung();
        // Beim Laden der Einstellungen hört noch niemand zu, so wird nur ein neues Gerät gespeichert.
        MeldeAdressen();

        // Only the first device added to an empty selection is picked automatically; later
        // additions leave the current choice alone.
        if (Ausgewaehlt == null)
            Waehle(geraet);
        return geraet;
    }

    public async Task EntferneAsync(HyperDeckGeraetModell geraet)
    {
        // The device leaves the list before it is closed. Close-time changes then no longer reach
        // the count, and a second removal finds nothing to remove.
        Geraete.Remove(geraet);
        await geraet.SchliesseAsync();
        // Stored simulator state is deleted only after closing, so no final BeiAenderung can write
        // it back.
        if (geraet.IstSimulator)
            _speicher.LoescheHyperDeck(geraet.Kennung);
        // If the shown device was removed, selection moves to the first remaining one, or to null
        // when the list is empty.
        if (Ausgewaehlt == geraet)
            Waehle(Geraete.FirstOrDefault());
        NachListenaenderung();
        // The saved list is reported after every removal, including removal of the last device, so
        // the settings never keep a deleted entry.
        MeldeAdressen();
    }

    private void Waehle(HyperDeckGeraetModell? geraet)
    {
        // Auch ohne Gerät sagen — sonst bleibt die letzte Auswahl stehen, und die
        // Einstellungen bleiben sichtbar, obwohl es das gewählte Gerät nicht mehr gibt.
        Ausgewaehlt = geraet;
        // Exactly one device, or none, carries IstAusgewaehlt; it is the same one held in
        // Ausgewaehlt.
        foreach (var g in Geraete)
            g.IstAusgewaehlt = g == geraet;
    }

    /// <summary>
    /// Für Listenänderungen: meldet, was von der Zahl der Geräte abhängt, und zählt neu.
    /// </summary>
    private void NachListenaenderung()
    {
        OnPropertyChanged(nameof(KannHinzufuegen));
        OnPropertyChanged(nameof(LeereListe));
        AktualisiereZaehlung();
    }

    private void MeldeAdressen()
    {
        // Nothing is built when no one listens. The trimmed copies leave the devices' own text
        // untouched.
        var callback = AdressenHabenGeklappt;
        if (callback == null)
            return;
        List<HyperDeckEintrag> liste = [];
        liste.AddRange(Geraete.Select(g => new HyperDeckEintrag
        {
            Kennung = g.Kennung,
            Adresse = g.Adresse.Trim(),
            Name = g.EigenerName.Trim(),
            Kuerzel = g.Kuerzel.Trim(),
            SimModell = g.SimModell?.Name ?? "",
        }));
        callback(liste);
    }

    /// <summary>Wie viele laufen und wie viele davon nehmen gerade auf.</summary>
    public void AktualisiereZaehlung()
    {
        // Only connected devices count. With 3 devices, 2 connected and 1 of them recording, this
        // reads "1 von 2".
        var gesamt = Geraete.Count(g => g.Verbunden);
        var nimmtAuf = Geraete.Count(g => g.Verbunden && g.NimmtAuf);
        Zaehlung = L("%1$@ von %2$@ Geräten nehmen auf", $"{nimmtAuf}", $"{gesamt}");
        NehmenAuf = nimmtAuf > 0;
        EsGibtVerbundene = gesamt > 0;
    }

    /// <summary>
    /// Startet die Aufnahme auf allen verbundenen Geräten, die noch nicht aufnehmen.
    /// Liefert, wie viele am Ende nicht starten konnten.
    /// </summary>
    public async Task<int> StarteAlleAsync()
    {
        var gescheitert = 0;
        // ToList takes a snapshot first, so adding or removing devices during the awaits cannot
        // break the loop.
        foreach (var geraet in Geraete.Where(g => g.Verbunden && !g.NimmtAuf).ToList())
            if (!await geraet.NimmAufAsync()) gescheitert++;
        // The count is redone even if every start failed, because each device's state may have
        // changed in between.
        AktualisiereZaehlung();
        return gescheitert;
    }

    public async Task<int> BeendeAlleAsync()
    {
        var gescheitert = 0;
        // Only connected devices that are recording are asked to stop. The return value is the
        // number that could not stop.
        foreach (var geraet in Geraete.Where(g => g.Verbunden && g.NimmtAuf).ToList())
            if (!await geraet.HalteAnAsync()) gescheitert++;
        AktualisiereZaehlung();
        return gescheitert;
    }

    [RelayCommand] private async Task AlleAufnahmenStartenAsync() => await StarteAlleAsync();
    [RelayCommand] private async Task AlleAufnahmenBeendenAsync() => await BeendeAlleAsync();
}
