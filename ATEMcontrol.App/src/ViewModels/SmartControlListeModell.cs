using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ATEMcontrol.Kern.Einstellungen;
using ATEMcontrol.Kern.Panel;
using ATEMcontrol.Kern.Simulator;
using ATEMcontrol.Kern.Sprache;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Welche Smart Controls auf diesem Rechner angezeigt werden — und welches im Blick liegt.
/// Mehrere dürfen gleichzeitig verbunden sein; sichtbar ist nur eines. Die Liste legt fest, neu
/// und entfernt, schließt die Verbindung zuerst und meldet jede Änderung an die oberste Ebene,
/// damit sie die Liste sichern kann.
/// </summary>
public partial class SmartControlListeModell : ObservableObject
{
    /// <summary>
    /// Mehr nimmt die Liste nicht auf: jedes Gerät hält eine eigene Verbindung zum Panel offen.
    /// </summary>
    public const int Hoechstzahl = 4;

    private readonly Func<IPanelClient?> _verbindungBauen;

    /// <summary>Reiht einen Aufruf auf der Benutzeroberfläche ein.</summary>
    private readonly Action<Action>? _aufOberflaeche;

    private readonly SimulatorSpeicher _speicher;

    /// <summary>Wird nach jeder Änderung an der Liste der Geräte aufgerufen.</summary>
    public Action<IReadOnlyList<GeraetEintrag>>? EintraegeHabenSichGeaendert { get; set; }

    public ObservableCollection<SmartControlSeiteModell> Geraete { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HatGeraet))]
    [NotifyPropertyChangedFor(nameof(AuswahlVerbunden))]
    private SmartControlSeiteModell? _ausgewaehlt;

    [ObservableProperty]
    private string _hinweis = "";

    /// <param name="verbindungBauen">Liefert die Verbindung für ein neu angelegtes Gerät.</param>
    /// <param name="aufOberflaeche">Reiht einen Aufruf auf der Benutzeroberfläche ein.</param>
    public SmartControlListeModell(
        Func<IPanelClient?>? verbindungBauen = null,
        Action<Action>? aufOberflaeche = null,
        SimulatorSpeicher? speicher = null)
    {
        // Without a factory every new device gets a null connection.
        _verbindungBauen = verbindungBauen ?? (() => null);
        _aufOberflaeche = aufOberflaeche;
        _speicher = speicher ?? new SimulatorSpeicher();
    }

    public bool HatGeraet => Ausgewaehlt is not null;

    public bool KannAnlegen => Geraete.Count < Hoechstzahl;

    public bool LeereListe => Geraete.Count == 0;

    public bool ZeigtLeiste => Geraete.Count > 1;

    public bool EsGibtVerbundene => Geraete.Any(g => g.Verbunden);

    public bool AuswahlVerbunden => Ausgewaehlt?.Verbunden ?? false;

    public string LeerText => Localization.L("Noch kein Smart Control angelegt.");

    [RelayCommand]
    private void GeraetAnlegen() => Lege(new GeraetEintrag(), ausBefehl: true);

    /// <summary>Legt einen Simulator mit dem voreingestellten Panelmodell an.</summary>
    [RelayCommand]
    private void SimulatorAnlegen() =>
        Lege(new GeraetEintrag { SimModell = PanelModelle.Voreinstellung.Name }, ausBefehl: true);

    /// <summary>
    /// Legt einen Platz an, ohne die Änderung an der Liste zu melden.
    /// </summary>
    public SmartControlSeiteModell? Lege(GeraetEintrag eintrag) => Lege(eintrag, ausBefehl: false);

    /// <param name="ausBefehl"> Ein Nutzerbefehl — Anlegen, Hinzufügen, Entfernen —, nicht ein Abgleich beim Öffnen. </param>
    private SmartControlSeiteModell? Lege(GeraetEintrag eintrag, bool ausBefehl)
    {
        // Applies to startup syncing as well; there the extra entry is dropped silently and only a
        // user command shows a hint.
        if (Geraete.Count >= Hoechstzahl)
        {
            if (ausBefehl) Hinweis = Localization.L("Mehr als %@ Smart Controls nimmt die Liste nicht auf: jedes hält eine eigene Verbindung zum Panel offen.", $"{Hoechstzahl}");
            return null;
        }

        // Edits inside one device are reported through MeldeEintraege, the same way as adding and
        // removing.
        var geraet = new SmartControlSeiteModell(eintrag, _verbindungBauen(), _speicher, _aufOberflaeche) { EintragGeaendert = MeldeEintraege };
        geraet.BeiAuswahl = Waehle;
        // The returned task is discarded, so an error while closing is not seen by the device that
        // asked for removal.
        geraet.BeiEntfernen = g => _ = EntferneAsync(g);
        geraet.PropertyChanged += (_, e) =>
        {
            // Only the connection state matters here; the list's derived connection properties
            // depend on nothing else from the device.
            if (e.PropertyName != nameof(SmartControlSeiteModell.Verbunden)) return;
            OnPropertyChanged(nameof(EsGibtVerbundene));
            if (ReferenceEquals(geraet, Ausgewaehlt)) OnPropertyChanged(nameof(AuswahlVerbunden));
        };

        Geraete.Add(geraet);
        Hinweis = "";
        NachListenaenderung();

        // The first device added to an empty list becomes the selection, so HatGeraet is true
        // whenever the list has entries.
        if (Ausgewaehlt is null) Waehle(geraet);
        // Nur der Befehl ändert die Menge der Liste; wer sie beim Öffnen abgleicht, hat sie schon.
        if (ausBefehl) MeldeEintraege();
        return geraet;
    }

    [RelayCommand]
    public async Task EntferneAsync(SmartControlSeiteModell? geraet)
    {
        if (geraet is null || !Geraete.Remove(geraet)) return;

        // When the shown device is removed, the first remaining one takes its place; with an empty
        // list the selection becomes null.
        if (ReferenceEquals(Ausgewaehlt, geraet)) Waehle(Geraete.FirstOrDefault());

        Hinweis = "";
        NachListenaenderung();

        // Die Verbindung zuerst.
        await geraet.SchliesseAsync();

        // Simulator panel data is deleted only after the connection is closed, so a closing
        // connection does not touch deleted data.
        if (geraet.IstSimulator) _speicher.LoeschePanel(geraet.Kennung);

        // Reported last, so the saved list matches the list after the close and cleanup.
        MeldeEintraege();
    }

    /// <summary>
    /// Ändert nur das, was gezeigt wird — die Verbindung wechselt nicht.
    /// </summary>
    [RelayCommand]
    public void Waehle(SmartControlSeiteModell? geraet)
    {
        Ausgewaehlt = geraet;
        // Every device's flag is reset so at most one is ever marked selected.
        foreach (var g in Geraete) g.IstAusgewaehlt = ReferenceEquals(g, geraet);
    }

    private void NachListenaenderung()
    {
        OnPropertyChanged(nameof(KannAnlegen));
        OnPropertyChanged(nameof(LeereListe));
        OnPropertyChanged(nameof(ZeigtLeiste));
        OnPropertyChanged(nameof(EsGibtVerbundene));
    }

    /// <summary>
    /// A new list is built each time, so the receiver keeps a snapshot that later changes do not
    /// alter.
    /// </summary>
    private void MeldeEintraege() => EintraegeHabenSichGeaendert?.Invoke(
        Geraete.Select(g => g.ZuEintrag()).ToList());
}
