using System.Collections.ObjectModel;
using ATEMcontrol.Kern.Einstellungen;
using ATEMcontrol.Kern.Simulator;
using ATEMcontrol.Kern.Videohub;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static ATEMcontrol.Kern.Sprache.Localization;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Die Videohubs der App — echte Geräte und Simulatoren — samt der Übertragung
/// eines Simulator-Stands auf einen verbundenen Router.
/// </summary>
public partial class VideohubListeModell : ObservableObject
{
  /// <summary>Höchstens so viele Geräte nimmt die Liste auf; jedes hält eine eigene Verbindung offen.</summary>
  public const int Hoechstzahl = 4;

  private readonly Func<IVideohubClient?> _verbindungBauen;
  private readonly Action<Action>? _aufOberflaeche;
  private readonly SimulatorSpeicher _speicher;

  /// <summary>Die Einträge haben sich geändert. Löst das Speichern aus.</summary>
  public Action<IReadOnlyList<GeraetEintrag>>? EintraegeHabenSichGeaendert { get; set; }

  public ObservableCollection<VideohubSeiteModell> Geraete { get; } = [];

  /// <summary>
  /// Die gerade in <see cref="EntferneAsync"/> laufenden Schließvorgänge je Gerät;
  /// <see cref="SchliessendeAbwarten"/> wartet auf die zu einer Adresse.
  /// </summary>
  private readonly Dictionary<VideohubSeiteModell, Task> _schliessende = [];
  private readonly object _schliessendeSchloss = new();

  /// <summary>Was die Leiste eben zu berichten hat. Leer, solange nichts steht.</summary>
  [ObservableProperty]
  private string _hinweis = "";

  // --- Übertragung --------------------------------------------------------------
  public ObservableCollection<VideohubSeiteModell> Ziele { get; } = [];

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(KannUebertragen))]
  private bool _uebertraegtBeschriftungen = true;

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(KannUebertragen))]
  private bool _uebertraegtRouting = true;

  [ObservableProperty]
  private string _meldung = "";

  /// <summary>Was die Übertragung geändert hat — wenn sie angezeigt wird.</summary>
  public ObservableCollection<BerichtZeile> Bericht { get; } = [];

  public VideohubListeModell(
    Func<IVideohubClient?>? verbindungBauen = null,
    Action<Action>? aufOberflaeche = null,
    SimulatorSpeicher? speicher = null)
  {
    _verbindungBauen = verbindungBauen ?? (() => null);
    _aufOberflaeche = aufOberflaeche;
    _speicher = speicher ?? new SimulatorSpeicher();
  }

  /// <summary>Wartet auf alle gerade schließenden echten Geräte mit dieser Adresse.</summary>
  internal Task SchliessendeAbwarten(string adresse)
  {
    // Addresses match after trimming and ignoring case, so " Hub1 " and "hub1" count as the same
    // router; simulators are skipped because they hold no network connection.
    lock (_schliessendeSchloss)
      return Task.WhenAll(_schliessende
        .Where(p => !p.Key.IstSimulator &&
                    string.Equals(p.Key.Adresse.Trim(), adresse.Trim(), StringComparison.OrdinalIgnoreCase))
        .Select(p => p.Value)
        .ToArray());
  }

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(HatGeraet))]
  [NotifyPropertyChangedFor(nameof(AuswahlVerbunden))]
  private VideohubSeiteModell? _ausgewaehlt;

  public bool HatGeraet => Ausgewaehlt != null;

  /// <summary>Ob noch eines dazukommen darf.</summary>
  public bool KannAnlegen => Geraete.Count < Hoechstzahl;

  public bool LeereListe => Geraete.Count == 0;
  public bool ZeigtLeiste => Geraete.Count > 1;

  /// <summary>Ob hier irgendein Gerät verbunden ist.</summary>
  public bool EsGibtVerbundene => Geraete.Any(g => g.Verbunden);

  public bool AuswahlVerbunden => Ausgewaehlt?.Verbunden == true;

  /// <summary>Der Text, solange noch keines angelegt ist.</summary>
  public string LeerText => L("Noch kein Videohub angelegt.");

  // --- Anlegen / Löschen ---------------------------------------------------------

  /// <summary>Ein echtes Gerät anlegen.</summary>
  [RelayCommand]
  private void GeraetAnlegen() => Lege(new GeraetEintrag(), ausBefehl: true);

  /// <summary>Einen Simulator im voreingestellten Modell anlegen.</summary>
  [RelayCommand]
  private void SimulatorAnlegen() =>
    Lege(new GeraetEintrag { SimModell = VideohubModelle.Voreinstellung.Name }, ausBefehl: true);

  /// <summary>Ein neues Gerät zum übergebenen Eintrag anlegen, ohne Meldung in der Leiste.</summary>
  public VideohubSeiteModell? Lege(GeraetEintrag eintrag) => Lege(eintrag, ausBefehl: false);

  /// <summary>
  /// Legt ein Gerät an. Kommt es von einem Befehl, meldet die Leiste eine volle Liste,
  /// und die geänderten Einträge werden weitergegeben.
  /// </summary>
  private VideohubSeiteModell? Lege(GeraetEintrag eintrag, bool ausBefehl)
  {
    // Full list: requests from code return null silently; only a command tells the user why.
    if (Geraete.Count >= Hoechstzahl)
    {
      if (ausBefehl) Hinweis = L("Mehr als %@ Videohubs nimmt die Liste nicht auf: jeder hält eine eigene Verbindung zum Router offen.", $"{Hoechstzahl}");
      return null;
    }
    var geraet = new VideohubSeiteModell(eintrag, _verbindungBauen(), _speicher, _aufOberflaeche);

    geraet.EintragGeaendert = MeldeEintraege;
    geraet.BeiAuswahl = Waehle;
    // Im Hintergrund: das Schließen hält den Aufrufer nicht auf.
    geraet.BeiEntfernen = g => { _ = EntferneAsync(g); };
    geraet.BeiAusstattung = LegeSimulatorAusAusstattung;

    // Size is recomputed when a simulator's model or a device changes; everything below concerns
    // only the connection state.
    geraet.PropertyChanged += (_, e) =>
    {
      if (e.PropertyName is nameof(VideohubSeiteModell.SimModell) or nameof(VideohubSeiteModell.Geraet))
        AktualisiereGroesse();
      if (e.PropertyName != nameof(VideohubSeiteModell.Verbunden)) return;
      OnPropertyChanged(nameof(EsGibtVerbundene));
      // AuswahlVerbunden depends on the selected device's connection, so it is raised only when
      // the selected one changed.
      if (ReferenceEquals(geraet, Ausgewaehlt)) OnPropertyChanged(nameof(AuswahlVerbunden));
      AktualisiereUebertragen();
    };

    Geraete.Add(geraet);
    Hinweis = "";
    NachListenaenderung();
    // The first device added to an empty list becomes selected; later ones leave the selection
    // alone.
    if (Ausgewaehlt is null) Waehle(geraet);
    // Only command-created devices are saved here; Lege(eintrag) is meant for loading already
    // stored entries and must not write them back.
    if (ausBefehl) MeldeEintraege();
    return geraet;
  }

  /// <summary>
  /// Entfernt ein Gerät und schließt seine Verbindung. Solange das Schließen läuft,
  /// steht es in <see cref="_schliessende"/>; ein gelöschter Simulator verliert auch
  /// seinen gespeicherten Stand.
  /// </summary>
  [RelayCommand]
  public async Task EntferneAsync(VideohubSeiteModell? geraet)
  {
    if (geraet is null || !Geraete.Contains(geraet)) return;

    // Eintragen, bevor es geht — nicht danach.
    var geschlossen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    // Registered before the device leaves the list, so a caller of SchliessendeAbwarten that sees
    // the list change already finds this close pending; registering afterwards would leave a gap
    // in which a new connection to the same address could open while the old one is still closing.
    lock (_schliessendeSchloss) _schliessende[geraet] = geschlossen.Task;

    try
    {
      Geraete.Remove(geraet);
      // Removing the selected device moves the selection to the first remaining one, or to null
      // when the list becomes empty.
      if (ReferenceEquals(Ausgewaehlt, geraet))
        Waehle(Geraete.FirstOrDefault());

      Hinweis = "";
      NachListenaenderung();
      await geraet.SchliesseAsync();
      // Ein gelöschter Simulator ist weg — sonst käme er beim nächsten Lauf wieder.
      if (geraet.IstSimulator) _speicher.LoescheVideohub(geraet.Kennung);
    }
    finally
    {
      // Cleanup runs even if SchliesseAsync throws, so an address is never blocked forever; the
      // completion source is set after removal, and RunContinuationsAsynchronously keeps waiters
      // from running inside this lock-free finally block.
      lock (_schliessendeSchloss) _schliessende.Remove(geraet);
      geschlossen.TrySetResult();
    }
    // Reported after the close so the saved entries match the list; skipped if closing threw.
    MeldeEintraege();
  }

  /// <summary>Wählt eine Seite aus und hebt die Auswahl aller anderen auf.</summary>
  [RelayCommand]
  public void Waehle(VideohubSeiteModell geraet)
  {
    Ausgewaehlt = geraet;
    // Keeps each page's own flag in step with Ausgewaehlt, so exactly one page, or none for null,
    // is marked.
    foreach (var g in Geraete) g.IstAusgewaehlt = ReferenceEquals(g, geraet);
  }

  private void NachListenaenderung()
  {
    OnPropertyChanged(nameof(KannAnlegen));
    OnPropertyChanged(nameof(LeereListe));
    OnPropertyChanged(nameof(ZeigtLeiste));
    OnPropertyChanged(nameof(EsGibtVerbundene));
    AktualisiereUebertragen();
  }

  /// <summary>Gibt die Einträge aller Geräte in ihrer Reihenfolge weiter.</summary>
  private void MeldeEintraege() => EintraegeHabenSichGeaendert?.Invoke([.. Geraete.Select(g => g.ZuEintrag())]);

  // --- Übertragung --------------------------------------------------------------

  /// <summary>Der ausgewählte Simulator, dessen Stand übertragen wird.</summary>
  public VideohubSeiteModell? Quelle => Ausgewaehlt is { IstSimulator: true } g ? g : null;
  public bool HatQuelle => Quelle != null;

  public bool ZeigtUebertragen => Geraete.Any(g => g.IstSimulator);
  public bool KeineQuelle => ZeigtUebertragen && Quelle == null;

  public bool HatZiele => Ziele.Count > 0;
  public bool KeinZiel => HatQuelle && Ziele.Count == 0;
  public bool ZeigtBlatt => HatQuelle && HatZiele;

  public string KeineQuelleText => L("Zum Übertragen einen Simulator in der Liste auswählen.");
  public string KeinZielText => L("Kein verbundener Router da.");
  public string KeinZielHinweis => L("Einen Router in der Liste verbinden, dann hier erneut.");

  /// <summary>Ein- und Ausgänge von Quelle und Ziel, solange beide bekannt sind.</summary>
  private (int, int, int, int)? _groesse;

  private Groessenhinweis? Groesse =>
    _groesse is { } g ? Groessenhinweis.FuerRouter(g.Item1, g.Item2, g.Item3, g.Item4) : null;

  public bool GroessePasst => Groesse?.Passt ?? true;
  public string GroessenZahlen => Groesse?.Zahlen ?? "";
  public string GroessenUrteil => Groesse?.Urteil ?? "";

  /// <summary>
  /// Vergleicht die Größe der Quelle — nach ihrem gespeicherten Stand, sonst nach
  /// ihrem Modell — mit der des verbundenen Ziels.
  /// </summary>
  private void AktualisiereGroesse()
  {
    _groesse = null;
    if (Quelle is { } q && Ziel is { Verbunden: true } z &&
        z.Verbindung.CurrentSnapshot.Device is { } gerecht)
    {
      // The saved state wins over the model size, because a simulator taken from a real device's
      // equipment may differ from its model; with no saved state the model's counts stand in.
      var von = _speicher.VideohubStand(q.Kennung)?.Device is { } d
        ? (d.InputCount, d.OutputCount)
        : (q.SimModell.InputCount, q.SimModell.OutputCount);
      // Tuple order is source inputs, source outputs, target inputs, target outputs, e.g. (40, 40,
      // 20, 20) for a 40×40 plan against a 20×20 router.
      _groesse = (von.InputCount, von.OutputCount, gerecht.InputCount, gerecht.OutputCount);
    }
    // Raised by name though no such property is shown here; the view may bind to it.
    OnPropertyChanged("ZeigtGroesse");
    OnPropertyChanged(nameof(GroessePasst));
    OnPropertyChanged(nameof(GroessenZahlen));
    OnPropertyChanged(nameof(GroessenUrteil));
  }

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(KannUebertragen))]
  private VideohubSeiteModell? _ziel;

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(KannUebertragen))]
  private bool _laeuft;

  /// <summary>Ob der Bericht der letzten Übertragung angezeigt wird.</summary>
  [ObservableProperty]
  private bool _zeigtBericht;

  /// <summary>
  /// Also requires Ziel to be in Ziele, so a target that dropped out between refreshes cannot be
  /// sent to, and at least one of labels or routing must be ticked.
  /// </summary>
  public bool KannUebertragen
    => !Laeuft && Quelle != null && Ziel is { IstSimulator: false } z
       && z.Verbunden && Ziele.Contains(z) && Teile != Uebertragungsteile.Keine;

  private Uebertragungsteile Teile =>
    (UebertraegtBeschriftungen ? Uebertragungsteile.Beschriftungen : Uebertragungsteile.Keine)
    | (UebertraegtRouting ? Uebertragungsteile.Routing : Uebertragungsteile.Keine);

  [RelayCommand]
  private async Task UebertragenAsync()
  {
    if (!KannUebertragen) return;
    // The null-forgiving operators rely on KannUebertragen having just checked both.
    var q = Quelle!; var z = Ziel!;
    SchliesseBericht();                       // ein neuer Versuch räumt den alten auf
    Meldung = "";

    // Without a saved state there is nothing to send, so the transfer stops before Laeuft is set.
    var stand = _speicher.VideohubStand(q.Kennung);
    if (stand == null)
    {
      Meldung = L("Dieser Simulator hat noch keine Planung — erst beschriften oder einstellen, dann übertragen.");
      return;
    }

    Laeuft = true;
    try { ZeigeBericht(await Uebertragung.NachVideohubAsync(z.Verbindung, stand, Teile)); }
    catch (Exception ex) when (ex is not OperationCanceledException) { Meldung = ex.Message; }
    finally { Laeuft = false; }
  }

  private void ZeigeBericht(Uebertragungsbericht bericht)
  {
    Bericht.Clear();
    foreach (var zeile in BerichtZeile.Aus(bericht)) Bericht.Add(zeile);
    Meldung = bericht.IstLeer ? L("Alles stimmte schon — es wurde nichts gesendet.") : "";
    ZeigtBericht = true;
  }

  [RelayCommand]
  private void BerichtSchliessen() => SchliesseBericht();

  private void SchliesseBericht()
  {
    ZeigtBericht = false;
    Bericht.Clear();
  }

  private void AktualisiereUebertragen()
  {
    // Ziele sind die verbundenen echten Geräte, in der Reihenfolge der Liste.
    var verbundene = Geraete.Where(g => !g.IstSimulator && g.Verbunden).ToList();
    // Walking backwards keeps the remaining indices valid while removing; removals come first so
    // the move/insert pass below only deals with devices that stay.
    for (var i = Ziele.Count - 1; i >= 0; i--)
      if (!verbundene.Contains(Ziele[i])) Ziele.RemoveAt(i);
    // Moves and inserts instead of clearing and refilling, so a bound selection in the target list
    // is not reset on every connection change; afterwards Ziele has the same order as verbundene.
    for (var i = 0; i < verbundene.Count; i++)
    {
      if (i < Ziele.Count && ReferenceEquals(Ziele[i], verbundene[i])) continue;
      var alt = Ziele.IndexOf(verbundene[i]);
      if (alt >= 0) Ziele.Move(alt, i); else Ziele.Insert(i, verbundene[i]);
    }
    // A chosen target survives as long as it is still connected; otherwise the first connected
    // router is taken, or null when there is none.
    if (Ziel == null || !Ziele.Contains(Ziel)) Ziel = Ziele.FirstOrDefault();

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

  partial void OnAusgewaehltChanged(VideohubSeiteModell? value)
  {
    // A new selection drops the old report and message, since they belonged to the previous
    // source.
    SchliesseBericht();
    Meldung = "";
    AktualisiereUebertragen();
  }

  partial void OnZielChanged(VideohubSeiteModell? value) => AktualisiereGroesse();

  /// <summary>
  /// Legt aus der Ausstattung eines Geräts einen neuen Simulator an: erst wird der Stand
  /// gespeichert, dann der Eintrag in die Liste gelegt und ausgewählt.
  /// </summary>
  private void LegeSimulatorAusAusstattung(VideohubSeiteModell quelle, VideohubSnapshot stand)
  {
    if (Geraete.Count >= Hoechstzahl)
    {
      Hinweis = L("Die Liste ist voll — erst ein Gerät entfernen, dann die Ausstattung übernehmen.");
      return;
    }

    var eintrag = new GeraetEintrag
    {
      SimModell = stand.Device is { } d ? VideohubModelle.Passend(d).Name : VideohubModelle.Voreinstellung.Name,
      Name = L("Planung von %@", quelle.Anzeigename),
    };
    // Erst in die Datei, dann an die Liste: das neue Gerät findet seinen Stand schon vor.
    _speicher.SchreibVideohub(eintrag.Kennung, stand);
    // Checks the file really exists after writing; otherwise a simulator would appear without its
    // state and fall back to the model size.
    if (!_speicher.Gibt("videohub", eintrag.Kennung))
    {
      Hinweis = L("Die Ausstattung konnte nicht gespeichert werden — es wurde kein Simulator angelegt.");
      return;
    }
    // Lege can still return null if the list filled up in between; then nothing is selected and no
    // success message is shown.
    var neu = Lege(eintrag, ausBefehl: true);
    if (neu is null) return;
    // Selected even when another device was already selected, unlike plain Lege which only selects
    // into an empty list.
    Waehle(neu);
    Hinweis = L("Ausstattung von „%1$@“ übernommen — als neuer Simulator „%2$@“ in der Liste. Das Gerät selbst bleibt unverändert.",
               quelle.Anzeigename, neu.Anzeigename);
  }
}
