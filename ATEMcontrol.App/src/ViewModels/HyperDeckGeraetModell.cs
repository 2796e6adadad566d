using System.Collections.ObjectModel;
using ATEMcontrol.Kern.HyperDeck;
using ATEMcontrol.Kern.Sprache;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Ein HyperDeck-Rekorder: die Verbindung zu ihm und was er gerade meldet.
/// 
/// Beim Simulator steckt das simulierte Gerät in der Verbindung. Dann lassen
/// sich Modell, USB-C-Platte und Einschübe hier nachstellen.
/// </summary>
public partial class HyperDeckGeraetModell : ObservableObject
{
    private readonly IHyperDeckClient _verbindung;
    private readonly Action<Action> _aufOberflaeche;

    /// <summary>
    /// Das Modell des simulierten Rekorders; bei einem echten Gerät leer.
    /// </summary>
    public ATEMcontrol.Kern.Simulator.HyperDeckModell? SimModell { get; private set; }

    public bool IstSimulator => SimModell is not null;

    /// <summary>Die Kennung, mit der die Zusammenstellung diesen Rekorder benennt.</summary>
    public Guid Kennung { get; init; } = Guid.NewGuid();

    public HyperDeckGeraetModell(
        IHyperDeckClient? verbindung = null,
        Action<Action>? aufOberflaeche = null,
        ATEMcontrol.Kern.Simulator.HyperDeckModell? simModell = null)
    {
        SimModell = simModell;
        _verbindung = verbindung ?? new HyperDeckConnection();
        // Without a runner, work is posted to the Avalonia UI thread; a caller can pass its own,
        // for instance one that runs the work at once.
        _aufOberflaeche = aufOberflaeche ?? (arbeit => Avalonia.Threading.Dispatcher.UIThread.Post(arbeit));

        // Updates are handed to the runner wherever the connection raises them, so Verarbeite and
        // the observable collections only change where the runner puts them.
        _verbindung.Updates += (_, e) => _aufOberflaeche(() => Verarbeite(e));
    }

    /// <summary>Der zuletzt gemeldete Stand des Geräts.</summary>
    public HyperDeckSnapshot Stand { get; private set; } = new();

    public ObservableCollection<HyperDeckClipZeile> Clips { get; } = new();
    public ObservableCollection<HyperDeckEinschubZeile> Einschuebe { get; } = new();

    [ObservableProperty] private string _adresse = "";
    [ObservableProperty] private bool _istAusgewaehlt;

    /// <summary>Wie der Rekorder angezeigt wird.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Anzeigename)), NotifyPropertyChangedFor(nameof(DateinameAnzeige))]
    private string _eigenerName = "";

    /// <summary>
    /// Die Kurzform des Bearbeiters; sie geht in den Dateinamen der Aufnahme ein.
    /// 
    /// Ist sie leer, gilt stattdessen der eigene Name des Rekorders.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DateinameAnzeige))]
    private string _kuerzel = "";

    /// <summary>Was aufgenommen wird; geht ebenfalls in den Dateinamen ein.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DateinameAnzeige))]
    private string _anlass = "";

    /// <summary>Wie der Rekorder in den Listen heißt.</summary>
    public string Anzeigename
    {
        get
        {
            // Fallback order for the name: own name, simulator model, reported model, address, and
            // then a fixed text.
            var eigenerName = EigenerName.Trim();
            if (eigenerName.Length > 0) return eigenerName;
            if (SimModell is not null) return SimModell.Name;
            if (Geraetename.Length > 0) return Geraetename;
            if (Adresse.Trim().Length > 0) return Adresse.Trim();
            return "Neues HyperDeck".L();
        }
    }

    /// <summary>Das Kürzel im Dateinamen: die Kurzform oder, ohne sie, der eigene Name.</summary>
    public string DateiKuerzel => Kuerzel.Trim().Length > 0 ? Kuerzel.Trim() : EigenerName.Trim();

    public string Aufnahmename =>
        HyperDeckDateiname.Zusammen(Anlass, DateiKuerzel);

    /// <summary>
    /// Wie der Name aufs Gerät geht.
    /// 
    /// Steht nichts fest, vergibt der Rekorder den Namen selbst.
    /// </summary>
    public string DateinameAnzeige => Aufnahmename.Length > 0 ? Aufnahmename : "vom Gerät vergeben".L();

    /// <summary>
    /// Ob aufgenommen werden kann: solange keine Aufnahme läuft.
    /// </summary>
    public bool KannAufnehmen => !NimmtAuf;

    [ObservableProperty] private string _zustand = "Nicht verbunden".L();
    [ObservableProperty] private string? _fehler;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ZeigtRuheLicht))]
    private bool _verbunden;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Anzeigename))]
    private string _geraetename = "";
    [ObservableProperty] private string _geraetetext = "";
    [ObservableProperty] private bool _fernsteuerungFrei;

    /// <summary>Der Zeitcode, solange das Gerät keinen meldet.</summary>
    public const string LeererZeitcode = "––:––:––:––";
    [ObservableProperty] private string _zeitcode = LeererZeitcode;
    [ObservableProperty] private string _laufwerkZustand = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(KannAufnehmen)), NotifyPropertyChangedFor(nameof(ZeigtRuheLicht))]
    private bool _nimmtAuf;
    [ObservableProperty] private string _einschubText = "";
    [ObservableProperty] private string _clipAnzahlText = "";
    [ObservableProperty] private bool _hatClips;
    [ObservableProperty] private bool _hatEinschuebe;

    /// <summary>
    /// Die Modelle, zwischen denen der simulierte Rekorder wählen lässt.
    /// </summary>
    public IReadOnlyList<ATEMcontrol.Kern.Simulator.HyperDeckModell> SimModelle { get; } =
        ATEMcontrol.Kern.Simulator.HyperDeckModelle.Alle;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(KannUsbC))]
    private ATEMcontrol.Kern.Simulator.HyperDeckModell? _simModellWahl;

    /// <summary>Kann das Modell über die USB-C-Platte genutzt werden?</summary>
    public bool KannUsbC => SimModell?.HatUsbC ?? false;

    /// <summary>
    /// Ob an der USB-C-Platte des simulierten Rekorders ein Datenträger steckt.
    /// </summary>
    [ObservableProperty]
    private bool _usbCPlatte;

    partial void OnSimModellWahlChanged(ATEMcontrol.Kern.Simulator.HyperDeckModell? value)
    {
        // This ignores a cleared choice and real recorders. Choosing the current model again does
        // not reset the simulator.
        if (value is null || _verbindung is not ATEMcontrol.Kern.Simulator.SimuliertesHyperDeck sim) return;
        if (SimModell == value) return;
        SimModell = value;
        sim.ModellWechseln(value);
        // If the value changes, this runs OnUsbCPlatteChanged, which hands it back to the
        // simulator and reads the snapshot again.
        UsbCPlatte = sim.UsbCPlatte;
        OnPropertyChanged(nameof(KannUsbC));
        OnPropertyChanged(nameof(Anzeigename));
        UebernimmStand(sim.CurrentSnapshot);
    }

    partial void OnUsbCPlatteChanged(bool value)
    {
        if (_verbindung is not ATEMcontrol.Kern.Simulator.SimuliertesHyperDeck sim) return;
        sim.UsbCPlatteSetzen(value);
        UebernimmStand(sim.CurrentSnapshot);
    }

    /// <summary>
    /// Ob die Rückfrage vor dem Formatieren gezeigt wird.
    /// </summary>
    [ObservableProperty] private bool _zeigtFormatFrage;
    [ObservableProperty] private string _formatFrage = "";

    /// <summary>Ein vorbereitetes Formatieren, das auf die Bestätigung wartet.</summary>
    private sealed record Formatierung(int Nummer, string Bestaetigung, HyperDeckFileSystem Dateisystem, string Datentraegername);
    private Formatierung? _laufend;

    /// <summary>Ruhiges Leuchten statt Aufnahme-Rot: verbunden, aber nichts aufgenommen.</summary>
    public bool ZeigtRuheLicht => Verbunden && !NimmtAuf;

    // MARK: Ereignisse nach außen

    /// <summary>Die Verbindung ist hergestellt.</summary>
    public Action? HatGeklappt { get; set; }

    /// <summary>Wer angeklickt wurde.</summary>
    public Action<HyperDeckGeraetModell>? Auswaehlen { get; set; }

    public Action<HyperDeckGeraetModell>? Entfernen { get; set; }

    [RelayCommand]
    private void Waehle() => Auswaehlen?.Invoke(this);

    [RelayCommand]
    private void Entferne() => Entfernen?.Invoke(this);

    /// <summary>Einschub im Simulator seine Karte geben oder nehmen.</summary>
    private void EinschubNachstellen(HyperDeckEinschubZeile zeile, string zustand)
    {
        if (_verbindung is not ATEMcontrol.Kern.Simulator.SimuliertesHyperDeck sim) return;
        var stand = Stand.Slots.FirstOrDefault(einschub => einschub.Id == zeile.Nummer);
        if (stand is null) return;
        // The strings "voll", "leer" and "fehler" are the presets. Any other value gives a mounted
        // card with 3600 s (1 h) of recording time and 250 of 500 GB free, keeping an existing
        // volume name.
        var neu = zustand switch
        {
            "voll" => stand with { Status = "mounted", RecordingTime = 0, RemainingSize = 0, Blocked = false },
            "leer" => stand with { Status = "empty", VolumeName = "", RecordingTime = 0, RemainingSize = 0, TotalSize = 0, Blocked = false },
            "fehler" => stand with { Status = "error", Blocked = true },
            _ => stand with { Status = "mounted", VolumeName = stand.VolumeName.Length > 0 ? stand.VolumeName : "Karte",
                RecordingTime = 3600, TotalSize = 500_000_000_000, RemainingSize = 250_000_000_000, Blocked = false },
        };
        sim.EinschubSetzen(neu);
        UebernimmStand(sim.CurrentSnapshot);
    }

    [RelayCommand]
    private async Task VerbindenAsync()
    {
        Fehler = null;
        try
        {
            // Every recorder is reached on the fixed port 9993; only the address can be set.
            await _verbindung.ConnectAsync(Adresse.Trim(), HyperDeckPorts.Default);
            Zustand = _verbindung.ConnectionState.Beschreibung.L();
            // Verbunden must be set before UebernimmStand, because UebersichtText returns an empty
            // text while not connected.
            Verbunden = _verbindung.ConnectionState.IstVerbunden;
            UebernimmStand(_verbindung.CurrentSnapshot);
            HatGeklappt?.Invoke();
        }
        catch (HyperDeckClientException fehler)
        {
            Fehler = fehler.Message;
        }
    }

    [RelayCommand]
    private async Task TrennenAsync()
    {
        await _verbindung.DisconnectAsync();
        // Dropping the pending confirmation here keeps it from being sent over a later connection.
        FormatFrageSchliessen();
    }

    // MARK: Nachrichten

    private void Verarbeite(HyperDeckClientEvent e)
    {
        switch (e)
        {
            case HyperDeckClientEvent.ConnectionStateChanged zust:
                Zustand = zust.State.Beschreibung.L();
                Verbunden = zust.State.IstVerbunden;
                // A lost connection also drops the pending format question and its confirmation.
                if (!Verbunden) FormatFrageSchliessen();
                break;

            case HyperDeckClientEvent.SnapshotChanged snap:
                UebernimmStand(snap.Snapshot);
                break;
        }
    }

    /// <summary>
    /// Führt eine Arbeit für eine Schaltfläche aus und hält einen Fehler in <see cref="Fehler"/> fest.
    /// </summary>
    private async Task Fuehre(Func<Task> arbeit)
    {
        Fehler = null;
        try
        {
            await arbeit();
        }
        catch (HyperDeckClientException fehler)
        {
            Fehler = fehler.Message;
        }
    }

    // MARK: Das Transportpult

    [RelayCommand]
    private Task AnhaltenAsync() => Fuehre(async () =>
    {
        var warAufnahme = NimmtAuf;
        await _verbindung.StopAsync();
        // Nach einer Aufnahme liegt ein Clip mehr auf der Karte – wie nach dem Formatieren
        // meldet das Gerät das nicht von allein.
        if (warAufnahme) await _verbindung.RefreshAsync();
    });
    [RelayCommand] private Task AbspielenAsync() => Fuehre(() => _verbindung.PlayAsync());
    [RelayCommand] private Task FreigebenAsync() => Fuehre(() => _verbindung.SetRemoteEnabledAsync(true));
    [RelayCommand] private Task BlinkenAsync() => Fuehre(() => _verbindung.IdentifyAsync(true));

    /// <summary>
    /// Schaltet die Aufnahme ein – auf den Namen, den das Fenster vorgibt, oder, ohne Vorgabe, unter dem eigenen Namen des Rekorder.
    /// </summary>
    [RelayCommand]
    private Task AufnehmenAsync()
    {
        // The name is read at the moment of the click. An empty name is sent as null, so the
        // recorder picks a name itself.
        var name = Aufnahmename;
        return Fuehre(() => _verbindung.RecordAsync(name.Length == 0 ? null : name));
    }

    /// <summary>Schaltet die Aufnahme ein – Ergebnis für die, die darauf warten.</summary>
    public async Task<bool> NimmAufAsync()
    {
        await AufnehmenAsync();
        // Fuehre clears Fehler at its start and stores only HyperDeckClientException messages
        // there, so a null Fehler means the call went through. Other exceptions still propagate.
        return Fehler is null;
    }

    /// <summary>Schaltet die Aufnahme aus – Ergebnis für die, die darauf warten.</summary>
    public async Task<bool> HalteAnAsync()
    {
        await AnhaltenAsync();
        return Fehler is null;
    }

    /// <summary>Macht das Video bereit, ohne es zu zeigen.</summary>
    private void ClipBereitstellen(int nummer) => Fuehre(() => _verbindung.GotoClipAsync(nummer));

    /// <summary>Zeigt ein bestimmtes Video, vom Anfang an.</summary>
    private void ClipAbspielen(int nummer) => Fuehre(() => _verbindung.PlayAsync(clipId: nummer));

    /// <summary>Nimmt einen Einschub als Quelle an.</summary>
    private void EinschubWaehlen(HyperDeckEinschubZeile zeile) => Fuehre(() => _verbindung.SelectSlotAsync(zeile.Nummer));

    // MARK: Auf einem Einschub neu anfangen

    /// <summary>
    /// Formatieren löscht. Deshalb geht es in zwei Schritten: das Gerät gibt
    /// eine Bestätigung aus, und erst wenn sie angenommen wird, tritt der
    /// Auftrag in Kraft.
    /// </summary>
    private void FormatVorbereiten(HyperDeckEinschubZeile zeile)
    {
        var dateisystem = zeile.Dateisystem.Wert;
        var name = zeile.NeuerName.Trim().Length > 0 ? zeile.NeuerName.Trim() : zeile.Datentraeger;
        Fuehre(async () =>
        {
            var bestaetigung = await _verbindung.PrepareFormatAsync(zeile.Nummer, dateisystem, name);
            // The pending format is only stored once the device has answered with a confirmation.
            // If PrepareFormatAsync throws, Fuehre records the error and no question appears.
            _laufend = new Formatierung(zeile.Nummer, bestaetigung, dateisystem, name);
            // The placeholders are numbered so a translation can reorder slot number, file system
            // and name.
            FormatFrage = "Einschub %1$@ wird mit %2$@ als „%3$@“ neu angelegt. Alle Aufnahmen darauf sind danach weg.".L(zeile.Nummer, dateisystem.ProtocolName(), name);
            ZeigtFormatFrage = true;
        });
    }

    [RelayCommand]
    private async Task FormatBestaetigenAsync()
    {
        // Copy the pending format first, because FormatFrageSchliessen sets _laufend to null.
        // Closing the question before the await also means a second click finds nothing pending
        // and returns.
        var laufend = _laufend;
        if (laufend is null) return;
        FormatFrageSchliessen();
        await Fuehre(async () =>
        {
            await _verbindung.ConfirmFormatAsync(laufend.Bestaetigung);
            // Die Bestätigung antwortet sofort, das Formatieren dauert – ohne
            // diese Nachfrage bliebe der alte Stand der Karte stehen.
            await _verbindung.RefreshAsync();
        });
    }

    [RelayCommand]
    private void FormatAbbrechen() => FormatFrageSchliessen();

    private void FormatFrageSchliessen()
    {
        _laufend = null;
        ZeigtFormatFrage = false;
        FormatFrage = "";
    }

    // MARK: Stand

    /// <summary>
    /// Überträgt den Stand des Geräts in die Anzeige.
    /// </summary>
    public void UebernimmStand(HyperDeckSnapshot stand)
    {
        Stand = stand;
        Geraetename = stand.Device?.Model ?? "";
        Geraetetext = stand.Device is { } geraet
            ? "%1$@ · Software %2$@ · %3$@ Einschübe".L(geraet.Model, geraet.SoftwareVersion, geraet.SlotCount)
            : "";
        FernsteuerungFrei = stand.RemoteEnabled;

        var transport = stand.Transport;
        // An empty timecode from the device shows the dashed placeholder instead.
        Zeitcode = transport.DisplayTimecode.Length > 0 ? transport.DisplayTimecode : LeererZeitcode;
        LaufwerkZustand = LaufwerkWort(transport.Status);
        NimmtAuf = transport.IsRecording;

        UebernimmEinschuebe(stand);
        UebernimmClips(stand);
        EinschubText = UebersichtText(stand);
    }

    private void UebernimmEinschuebe(HyperDeckSnapshot stand)
    {
        foreach (var einschub in stand.Slots)
        {
            var zeile = Einschuebe.FirstOrDefault(eintrag => eintrag.Nummer == einschub.Id);
            if (zeile is null)
            {
                // Rows are reused by slot number. NeuerName is filled only when a row is created,
                // so later snapshots do not overwrite a name typed for formatting.
                zeile = new HyperDeckEinschubZeile(einschub.Id)
                {
                    Auswaehlen = EinschubWaehlen,
                    Formatieren = FormatVorbereiten,
                    Nachstellen = EinschubNachstellen,
                    ImSimulator = IstSimulator,
                    NeuerName = einschub.VolumeName,
                };
                Einschuebe.Add(zeile);
            }
            zeile.Zustand = EinschubWort(einschub.Status);
            zeile.Bereit = einschub.IsMounted;
            // Only the slot the transport reports as its current slot is marked active.
            zeile.IstAktiv = stand.Transport.SlotId == einschub.Id;
            zeile.Datentraeger = einschub.VolumeName;
            // A recording time of zero or less leaves the remaining-time text empty instead of
            // showing "0 min".
            zeile.Restzeit = einschub.RecordingTime > 0 ? Restzeit(einschub.RecordingTime) : "";
            zeile.Videoformat = einschub.VideoFormat;

            // Der Belegungsstreifen: über 90 % gilt der Datenträger als fast voll.
            zeile.Schreibgeschuetzt = einschub.Blocked;
            if (einschub.UsedFraction is { } belegung)
            {
                // UsedFraction is a fraction, for example 0.93 gives a bar at 93 and marks the
                // medium as nearly full.
                zeile.Fuellstand = belegung * 100;
                zeile.ZeigtFuellstand = true;
                zeile.FastVoll = belegung > 0.9;
            }
            else
            {
                // Fuellstand keeps its last value while the bar is hidden.
                zeile.ZeigtFuellstand = false;
            }
        }
        // ToList takes a copy first, since removing from Einschuebe while enumerating a query over
        // it would throw. Rows whose number no longer appears in the snapshot are dropped.
        foreach (var zeile in Einschuebe.Where(zeile => stand.Slots.All(einschub => einschub.Id != zeile.Nummer)).ToList())
            Einschuebe.Remove(zeile);

        HatEinschuebe = Einschuebe.Count > 0;
    }

    private void UebernimmClips(HyperDeckSnapshot stand)
    {
        foreach (var clip in stand.Clips)
        {
            var zeile = Clips.FirstOrDefault(zeile => zeile.Nummer == clip.Id);
            if (zeile is null)
            {
                zeile = new HyperDeckClipZeile(clip.Id)
                {
                    Bereitstellen = ClipBereitstellen,
                    Abspielen = ClipAbspielen,
                };
                Clips.Add(zeile);
            }
            zeile.Name = clip.Name;
            zeile.Dauer = clip.DurationTimecode;
            // Only the clip the transport reports as its current clip is marked current.
            zeile.IstAktuell = stand.Transport.ClipId == clip.Id;
        }
        foreach (var zeile in Clips.Where(zeile => stand.Clips.All(clip => clip.Id != zeile.Nummer)).ToList())
            Clips.Remove(zeile);

        ClipAnzahlText = "%@ Clips".L(stand.Clips.Count);
        HatClips = stand.Clips.Count > 0;
    }

    /// <summary>
    /// Matching ignores case. An empty status shows "Unbekannt", and any status not listed is shown
    /// as the device sent it.
    /// </summary>
    public static string LaufwerkWort(string status) => status.ToLowerInvariant() switch
    {
        "preview" => "Vorschau".L(),
        "stopped" => "Angehalten".L(),
        "play" => "Spielt ab".L(),
        "forward" => "Vorlauf".L(),
        "rewind" => "Rücklauf".L(),
        "jog" => "Einzelbild".L(),
        "shuttle" => "Schnelllauf".L(),
        "record" => "Nimmt auf".L(),
        "" => "Unbekannt".L(),
        _ => status,
    };

    /// <summary>
    /// Same rules as LaufwerkWort: case is ignored, empty becomes "Unbekannt", and unknown values
    /// pass through unchanged.
    /// </summary>
    public static string EinschubWort(string status) => status.ToLowerInvariant() switch
    {
        "empty" => "Leer".L(),
        "mounting" => "Wird eingelesen …".L(),
        "error" => "Fehler".L(),
        "mounted" => "Bereit".L(),
        "" => "Unbekannt".L(),
        _ => status,
    };

    /// <summary>
    /// Seconds are dropped. For example, 3725 s gives "1 h 2 min", and 59 s gives "0 min".
    /// </summary>
    public static string Restzeit(int sekunden)
    {
        var stunden = sekunden / 3600;
        var minuten = (sekunden % 3600) / 60;
        return stunden <= 0 ? "%@ min".L(minuten) : "%1$@ h %2$@ min".L(stunden, minuten);
    }

    private string UebersichtText(HyperDeckSnapshot stand)
    {
        if (!Verbunden) return "";
        if (stand.ActiveSlot is not { } aktiv)
            return "Kein Einschub gewählt".L();
        if (!aktiv.IsMounted)
            return "Einschub %1$@ · %2$@".L(aktiv.Id, EinschubWort(aktiv.Status));
        // A mounted slot without recording time shows its volume name instead of a remaining time.
        return aktiv.RecordingTime > 0
            ? "Einschub %1$@ · noch %2$@".L(aktiv.Id, Restzeit(aktiv.RecordingTime))
            : "Einschub %1$@ · %2$@".L(aktiv.Id, aktiv.VolumeName);
    }

    public ValueTask SchliesseAsync() => _verbindung.DisposeAsync();
}
