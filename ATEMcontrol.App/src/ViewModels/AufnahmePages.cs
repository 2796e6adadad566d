/*
 * Drives a video switcher's streaming and recording from the UI, and launches an external setup
 * program. The page model holds the current switcher model and subscribes to its property changes
 * and events. It gives both panels a getter that returns the connected client, or null when there
 * is none. Each load raises an epoch counter and passes a check along, so results from an outdated
 * load or from a replaced switcher are discarded. While either panel shows its stop button, a
 * one-second timer re-reads status on the UI thread. The recording panel keeps the switcher's
 * settings and the last accepted filename apart from the typed name, so edits survive refreshes.
 */
namespace ATEMcontrol.App.ViewModels;

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.Sprache;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// Die Aufnahme-Tafel: zeichnet das Programm des Mischers auf den
/// eingesteckten Datenträger auf.
/// </summary>
public sealed partial class AufnahmeTafel : TransportTafel
{
    /// <summary>Die am Mischer eingestellten Dateieinstellungen — Basis des
    /// `with`-Ausdrucks, mit dem der Dateiname gesetzt wird.</summary>
    private RecordingSettings _imMischer = new();

    /// <summary>Der zuletzt vom Mischer übernommene Dateiname.</summary>
    private string _basis = "";

    /// <summary>
    /// Text-box value; compared with _basis to decide whether there are unsaved changes, and every
    /// change re-evaluates the commands.
    /// </summary>
    [ObservableProperty]
    private string _dateiname = "";

    /// <summary>Die am Mischer eingesteckten Datenträger.</summary>
    public ObservableCollection<DatentraegerChip> Datentraeger { get; } = new();

    /// <summary>
    /// Replaced as a whole; each assignment runs StatusGeaendert, which raises notifications for
    /// all status-derived properties.
    /// </summary>
    [ObservableProperty]
    private RecordingStatus _status = new();

    internal AufnahmeTafel(Func<IAtemClient?> klient, Action<string> fehler)
        : base(klient, fehler)
    {
    }

    /// <summary>
    /// Any difference counts, including whitespace: with _basis "Show", typing "Show " gives true,
    /// even though saving trims the name back to "Show".
    /// </summary>
    public bool HatUngespeichertes => Dateiname != _basis;

    public bool HatDatentraeger => Datentraeger.Count > 0;

    partial void OnDateinameChanged(string value) => EingabeGeaendert();

    partial void OnStatusChanged(RecordingStatus value) => StatusGeaendert();

    private void EingabeGeaendert()
    {
        OnPropertyChanged(nameof(HatUngespeichertes));
        BefehleNeuBewerten();
    }

    /// <summary>Übernimmt, was der Mischer eingestellt hat.
    /// <para>Der gezeigte Dateiname wird nur ersetzt, wenn er seit der letzten
    /// Übernahme nicht bearbeitet wurde oder <paramref name="erzwingen"/> gilt;
    /// so geht Getipptes nicht verloren.</para></summary>
    private void Uebernimm(RecordingSettings neu, bool erzwingen = false)
    {
        // The old base must be captured before it is overwritten. With base "A" and shown "A", a
        // reported "B" replaces the shown name with "B". If the user had typed "C", "C" stays and
        // HatUngespeichertes becomes true.
        var vorher = _basis;
        _imMischer = neu;
        _basis = neu.FilenamePrefix;
        if (erzwingen || Dateiname == vorher)
        {
            Dateiname = neu.FilenamePrefix;
        }

        // The disk list is rebuilt entirely from the reported names, in the order they were
        // reported.
        Datentraeger.Clear();
        foreach (var name in neu.TargetDiskNames)
        {
            Datentraeger.Add(new DatentraegerChip(name));
        }

        OnPropertyChanged(nameof(HatDatentraeger));
        // Runs even when Dateiname did not change, because a new _basis alone can flip
        // HatUngespeichertes.
        EingabeGeaendert();
    }

    /// <summary>Meldet alle vom Status abhängigen Eigenschaften.</summary>
    private void StatusGeaendert()
    {
        // These properties are computed from Status and have no backing fields, so each one is
        // announced here.
        OnPropertyChanged(nameof(Lampe));
        OnPropertyChanged(nameof(LampeAn));
        OnPropertyChanged(nameof(LampeUebergang));
        OnPropertyChanged(nameof(LampeFehler));
        OnPropertyChanged(nameof(Zustandstext));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(HatDetail));
        OnPropertyChanged(nameof(Hinweis));
        OnPropertyChanged(nameof(HatHinweis));
        OnPropertyChanged(nameof(ZeigtStoppen));
        OnPropertyChanged(nameof(ZeigtStarten));
        BefehleNeuBewerten();
    }

    /// <summary>Der Mischer meldet einen Fehler, und die Aufnahme steht.</summary>
    private bool GescheitertUndStill =>
        Status.Error != RecordingError.None &&
        Status.State is MediaTransportState.Idle;

    /// <summary>
    /// Shows the error light only when an error is reported and the state is idle; an error during
    /// an active recording still shows on. Any state other than active or idle maps to transition.
    /// </summary>
    public Licht Lampe => GescheitertUndStill
        ? Licht.Fehler
        : Status.State switch
        {
            MediaTransportState.Active => Licht.An,
            MediaTransportState.Idle => Licht.Aus,
            _ => Licht.Uebergang,
        };

    public bool LampeAn => Lampe == Licht.An;

    public bool LampeUebergang => Lampe == Licht.Uebergang;

    public bool LampeFehler => Lampe == Licht.Fehler;

    public string Zustandstext => GescheitertUndStill
        ? Localization.L("Fehler")
        : StreamAufnahmeAnzeige.Zustand(Status.State);

    /// <summary>Dauer und Restzeit — nur, solange die Aufnahme läuft.</summary>
    public string Detail
    {
        get
        {
            // Outside the active state the detail is empty, which also hides it through HatDetail.
            if (Status.State != MediaTransportState.Active)
            {
                return "";
            }

            var ablauf = StreamAufnahmeAnzeige.Dauer(Status.DurationSeconds);
            if (Status.RemainingSeconds is { } rest)
            {
                // Remaining seconds are clamped at zero and then integer-divided into whole
                // minutes: 150 s gives 2, and -30 s gives 0. The %@ placeholder is filled by
                // Localization.L.
                ablauf += " " + Localization.L("· noch %@ min", Math.Max(0, rest) / 60);
            }

            return ablauf;
        }
    }

    public bool HatDetail => Detail.Length > 0;

    /// <summary>Warum die Aufnahme nicht läuft. Der Mischer meldet den Grund
    /// als Zahl; hier wird daraus ein Satz.</summary>
    public string Hinweis
    {
        get
        {
            // Known media errors map to fixed sentences, and Unknown yields no hint. None and any
            // other value fall to the default branch, which only speaks up when the switcher
            // reports recording as unavailable while idle.
            switch (Status.Error)
            {
                case RecordingError.NoMedia:
                    return Localization.L("Kein Datenträger eingesteckt.");
                case RecordingError.MediaFull:
                    return Localization.L("Der Datenträger ist voll.");
                case RecordingError.MediaError:
                    return Localization.L("Der Datenträger meldet einen Fehler.");
                case RecordingError.MediaUnformatted:
                    return Localization.L("Der Datenträger ist nicht formatiert.");
                case RecordingError.DroppingFrames:
                    return Localization.L("Die Aufnahme verliert Bilder — ein schnellerer Datenträger hilft.");
                case RecordingError.Unknown:
                    return "";
                default:
                    return !Status.IsAvailable &&
                        Status.State == MediaTransportState.Idle
                        ? Localization.L("Aufnehmen ist gerade nicht möglich — Datenträger und Videomodus des Mischers prüfen.")
                        : "";
            }
        }
    }

    public bool HatHinweis => Hinweis.Length > 0;

    /// <summary>„Stoppen“ auch im Übergang.</summary>
    public bool ZeigtStoppen => Status.State is MediaTransportState.Connecting or MediaTransportState.Active;
    /// <summary>
    /// Defined as the complement, so exactly one of the start and stop buttons shows at any time.
    /// </summary>
    public bool ZeigtStarten => !ZeigtStoppen;

    /// <summary>
    /// Starting requires the Idle state and IsAvailable.
    /// </summary>
    public bool KannStarten => Verbunden && Faehig == Faehigkeit.Ja
        && Status.State == MediaTransportState.Idle && Status.IsAvailable;
    /// <summary>
    /// Stopping is also allowed in the connecting state, matching ZeigtStoppen.
    /// </summary>
    public bool KannStoppen => Verbunden && Faehig == Faehigkeit.Ja && ZeigtStoppen;

    /// <summary>
    /// Saving needs an actual difference from the last accepted name.
    /// </summary>
    public bool KannSpeichern => Verbunden && Faehig == Faehigkeit.Ja && HatUngespeichertes;

    /// <summary>Ein Status, den der Mischer von sich aus meldet.</summary>
    internal void StatusVomMischer(RecordingStatus status)
    {
        // Pushed or polled statuses are ignored until a load has confirmed the panel is capable,
        // and again after Zuruecksetzen sets it back to unknown.
        if (Faehig != Faehigkeit.Ja)
        {
            return;
        }

        Status = status;
    }

    // MARK: - Befehle

    internal override void BefehleNeuBewerten()
    {
        // The CanExecute values depend on connection, capability, status and the typed name; this
        // runs whenever any of them changes.
        SpeichernCommand.NotifyCanExecuteChanged();
        StartenCommand.NotifyCanExecuteChanged();
        StoppenCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Schreibt den eingetippten Dateinamen, von Leerraum befreit.
    /// <para>`with`, nicht ein neu erzeugtes Paket: alles außer
    /// `FilenamePrefix` bleibt, wie der Mischer es gemeldet hat.</para></summary>
    private async Task SpeichereAsync(IAtemClient klient)
    {
        // The prefix is trimmed before sending, so "  Take1 " is written as "Take1".
        var soll = _imMischer with { FilenamePrefix = Dateiname.Trim() };
        await klient.SetRecordingSettingsAsync(soll);
        // Forcing is needed because the shown name may differ from the old base. Afterwards the
        // shown name is the trimmed value and nothing counts as unsaved. This is only reached if
        // the set call did not throw.
        Uebernimm(soll, erzwingen: true);
    }

    [RelayCommand(CanExecute = nameof(KannSpeichern))]
    private async Task SpeichernAsync()
    {
        // Re-checked because the command can run after the state behind CanExecute has changed.
        if (Klient() is not { } klient || !KannSpeichern)
        {
            return;
        }

        // Clears the previous error before the new attempt; cancellation is not caught and
        // propagates to the caller.
        MeldeFehler(null);
        try
        {
            await SpeichereAsync(klient);
        }
        catch (Exception fehler) when (fehler is not OperationCanceledException)
        {
            MeldeFehler(Meldung(fehler));
        }
    }

    /// <summary>Startet die Aufnahme.
    /// <para>Übernimmt erst einen ungespeicherten Dateinamen, sonst liefe die
    /// Aufnahme unter dem zuletzt am Mischer gespeicherten.</para></summary>
    [RelayCommand(CanExecute = nameof(KannStarten))]
    private async Task StartenAsync()
    {
        if (Klient() is not { } klient || !KannStarten)
        {
            return;
        }

        MeldeFehler(null);
        try
        {
            // If saving throws, the catch below reports it and the recording is not started.
            if (HatUngespeichertes)
            {
                await SpeichereAsync(klient);
            }

            await klient.StartRecordingAsync();
        }
        catch (Exception fehler) when (fehler is not OperationCanceledException)
        {
            MeldeFehler(Meldung(fehler));
        }
    }

    [RelayCommand(CanExecute = nameof(KannStoppen))]
    private async Task StoppenAsync()
    {
        if (Klient() is not { } klient || !KannStoppen)
        {
            return;
        }

        MeldeFehler(null);
        try
        {
            await klient.StopRecordingAsync();
        }
        catch (Exception fehler) when (fehler is not OperationCanceledException)
        {
            MeldeFehler(Meldung(fehler));
        }
    }

    // MARK: - Lesen

    /// <summary>Vergisst alles, was vom Mischer stammt, samt Eingabe.</summary>
    internal override void Zuruecksetzen()
    {
        // Capability goes back to unknown first, so status reports arriving during and after the
        // reset are ignored. Assigning a fresh Status then raises all the dependent notifications.
        Faehig = Faehigkeit.Unbekannt;
        _imMischer = new RecordingSettings();
        _basis = "";
        Dateiname = "";
        Datentraeger.Clear();
        OnPropertyChanged(nameof(HatDatentraeger));
        Status = new RecordingStatus();
        EingabeGeaendert();
    }

    /// <summary>Liest Einstellungen und Status. Meldet der Mischer, daß er
    /// Aufnehmen nicht unterstützt, gilt die Tafel als nicht fähig.</summary>
    internal override async Task LadeAsync(IAtemClient klient, Func<bool> aktuell)
    {
        try
        {
            // Both reads run one after the other; if either throws, nothing is applied.
            var einstellungen = await klient.FetchRecordingSettingsAsync();
            var status = await klient.FetchRecordingStatusAsync();
            // Checked after the awaits; if the page was reset or switched to another switcher
            // meanwhile, the whole result is discarded.
            if (!aktuell())
            {
                return;
            }

            Uebernimm(einstellungen);
            // The with expression assigns a new record instance rather than the fetched one.
            Status = status with { };
            // Set last, so StatusVomMischer accepts statuses only once settings and status have
            // both been applied.
            Faehig = Faehigkeit.Ja;
        }
        catch (AtemClientException fehler) when (fehler.Kind == AtemClientErrorKind.FeatureUnavailable)
        {
            // A switcher without recording support marks the panel as not capable, but only if
            // this load is still current.
            if (aktuell())
            {
                Faehig = Faehigkeit.Nein;
            }
        }
        catch (Exception fehler) when (fehler is not OperationCanceledException)
        {
            // Other errors go to LeseFehler along with the currency check.
            LeseFehler(fehler, aktuell);
        }
    }

    /// <summary>Liest die Einstellungen neu, wenn der Mischer sie geändert
    /// hat.</summary>
    internal override async Task EinstellungenNeuLesenAsync()
    {
        if (Faehig != Faehigkeit.Ja || Klient() is not { } klient)
        {
            return;
        }

        try
        {
            var einstellungen = await klient.FetchRecordingSettingsAsync();
            // A result is dropped if the client changed or disconnected during the fetch. Unlike
            // LadeAsync, there is no epoch check here.
            if (!ReferenceEquals(klient, Klient()))
            {
                return;
            }

            Uebernimm(einstellungen);
        }
        catch (Exception fehler) when (fehler is not OperationCanceledException)
        {
            MeldeFehler(Meldung(fehler));
        }
    }
}

/// <summary>
/// Die Seite für Streaming und Aufnahme: je eine Tafel für beide Transporte
/// des verbundenen Mischers.
/// </summary>
public sealed partial class StreamAufnahmeSeiteModell : ObservableObject
{
    /// <summary>
    /// Null while no switcher is assigned. _epoche is raised by Leere and LadeAsync, which
    /// invalidates loads still in flight.
    /// </summary>
    private AtemSeiteModell? _atem;
    private int _epoche;

    /// <summary>Liest den Status neu, solange etwas läuft: der Mischer nennt die Dauer nur auf
    /// Nachfrage.</summary>
    private Timer? _uhr;

    /// <summary>Die Streaming-Tafel.</summary>
    public StreamTafel Streaming { get; }

    public AufnahmeTafel Aufnahme { get; }

    [ObservableProperty]
    private string? _fehler;

    [RelayCommand]
    private void FehlerSchliessen() => Fehler = null;

    /// <summary>
    /// Both panels receive closures over KlientJetzt, so they always see the current connection
    /// rather than the one present at construction. The language subscription uses a static lambda
    /// that receives the page as its argument.
    /// </summary>
    public StreamAufnahmeSeiteModell(AtemSeiteModell? atem = null)
    {
        _atem = atem;
        Streaming = new StreamTafel(() => KlientJetzt(), MeldeFehler);
        Aufnahme = new AufnahmeTafel(() => KlientJetzt(), MeldeFehler);
        Streaming.PropertyChanged += TafelHatSichGeaendert;
        Aufnahme.PropertyChanged += TafelHatSichGeaendert;
        Anmelden();
        SpracheAbo.Melde<StreamAufnahmeSeiteModell>(this, static seite => seite.SpracheHatGewechselt());
    }

    private void MeldeFehler(string? text) => Fehler = text;

    /// <summary>
    /// Returns null unless a switcher model exists and reports itself connected.
    /// </summary>
    private IAtemClient? KlientJetzt() => (_atem?.Verbunden ?? false) ? _atem!.Verbindung : null;

    private void Anmelden()
    {
        if (_atem is null)
        {
            return;
        }
        _atem.PropertyChanged += AtemHatSichGeaendert;
        _atem.MischerMeldet += MischerHatGemeldet;
    }

    private void Abmelden()
    {
        if (_atem is null)
        {
            return;
        }
        _atem.PropertyChanged -= AtemHatSichGeaendert;
        _atem.MischerMeldet -= MischerHatGemeldet;
    }

    /// <summary>Stellt die Seite auf einen anderen Mischer um und liest ihn,
    /// falls er verbunden ist.</summary>
    public void AufGeraetUmstellen(AtemSeiteModell? neu)
    {
        // Reassigning the same model is a no-op, which avoids a reset and a second subscription.
        if (ReferenceEquals(neu, _atem))
        {
            return;
        }
        // Unsubscribing before the swap stops the old model's events from reaching this page.
        Abmelden();
        _atem = neu;
        Anmelden();
        Leere();
        if (_atem?.Verbunden ?? false)
        {
            // The task is discarded. Leere has already raised the epoch, so any earlier load for
            // the old switcher is abandoned.
            _ = LadeAsync();
        }
    }

    private void AtemHatSichGeaendert(object? sender, PropertyChangedEventArgs e)
    {
        // Only connection changes matter; other property changes on the switcher model are
        // ignored.
        if (e.PropertyName != nameof(AtemSeiteModell.Verbunden))
        {
            return;
        }

        if (_atem?.Verbunden ?? false)
        {
            _ = LadeAsync();
        }
        else
        {
            Leere();
        }
        MeldeAbhaengige();
    }

    private void TafelHatSichGeaendert(object? sender, PropertyChangedEventArgs e)
    {
        // An empty property name means all properties changed, which includes Faehig.
        if (e.PropertyName == nameof(TransportTafel.Faehig) || string.IsNullOrEmpty(e.PropertyName))
        {
            MeldeAbhaengige();
        }

        // The name is just the string "ZeigtStoppen", so it matches the property of the same name
        // on both panels.
        if (e.PropertyName == nameof(StreamTafel.ZeigtStoppen))
        {
            StelleUhr();
        }
    }

    /// <summary>Die Uhr läuft, solange Streaming oder Aufnahme läuft, und tickt jede Sekunde.</summary>
    private void StelleUhr()
    {
        // The timer exists only while something is running; ??= keeps a single timer across
        // repeated calls.
        if (!Streaming.ZeigtStoppen && !Aufnahme.ZeigtStoppen)
        {
            _uhr?.Dispose();
            _uhr = null;
        }
        else
        {
            // The timer fires on a thread-pool thread, so each tick is posted to the UI thread.
            _uhr ??= new Timer(_ => Dispatcher.UIThread.Post(() => _ = StatusNeuLesenAsync()),
                null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
    }

    /// <summary>
    /// Client errors during polling are swallowed; the next tick tries again.
    /// </summary>
    private async Task StatusNeuLesenAsync()
    {
        if (KlientJetzt() is not { } klient)
        {
            return;
        }

        try
        {
            // Only panels that show their stop button are polled, so an idle panel causes no
            // request.
            var stream = Streaming.ZeigtStoppen ? await klient.FetchStreamingStatusAsync() : null;
            var aufnahme = Aufnahme.ZeigtStoppen ? await klient.FetchRecordingStatusAsync() : null;
            // A result from a switcher that was swapped out meanwhile is dropped.
            if (!ReferenceEquals(klient, KlientJetzt()))
            {
                return;
            }

            if (stream is not null)
            {
                Streaming.StatusVomMischer(stream);
            }

            if (aufnahme is not null)
            {
                Aufnahme.StatusVomMischer(aufnahme);
            }
        }
        catch (AtemClientException)
        {
        }
    }

    /// <summary>
    /// Status events are applied directly, settings events trigger a re-read, and any other event
    /// is ignored.
    /// </summary>
    private void MischerHatGemeldet(AtemClientEvent e)
    {
        switch (e)
        {
            case AtemClientEvent.StreamingStatusChanged { Status: var status }:
                Streaming.StatusVomMischer(status);
                break;
            case AtemClientEvent.RecordingStatusChanged { Status: var status }:
                Aufnahme.StatusVomMischer(status);
                break;
            case AtemClientEvent.StreamingSettingsChanged:
                _ = Streaming.EinstellungenNeuLesenAsync();
                break;
            case AtemClientEvent.RecordingSettingsChanged:
                _ = Aufnahme.EinstellungenNeuLesenAsync();
                break;
        }
    }

    public bool Verbunden => _atem?.Verbunden ?? false;

    public bool ZeigtNichtVerbunden => !Verbunden;

    /// <summary>
    /// While both capabilities are still unknown, neither the panels nor the "nothing possible"
    /// text show.
    /// </summary>
    public bool ZeigtTafeln => Verbunden
        && (Streaming.Faehig == Faehigkeit.Ja || Aufnahme.Faehig == Faehigkeit.Ja);

    /// <summary>
    /// Requires both panels to be confirmed not capable, so one unknown panel keeps this false.
    /// </summary>
    public bool ZeigtNichtsMoeglich => Verbunden
        && Streaming.Faehig == Faehigkeit.Nein
        && Aufnahme.Faehig == Faehigkeit.Nein;

    public string NichtsMoeglichText =>
        Localization.L("Dieser Mischer kann weder streamen noch aufnehmen. Dafür braucht es ein Modell mit eingebautem Encoder, etwa den ATEM Mini Pro.");

    public string NichtVerbundenText =>
        Localization.L("Nicht verbunden — auf der Seite „Verbindungen“ zunächst mit dem ATEM verbinden.");

    private void MeldeAbhaengige()
    {
        OnPropertyChanged(nameof(Verbunden));
        OnPropertyChanged(nameof(ZeigtNichtVerbunden));
        OnPropertyChanged(nameof(ZeigtTafeln));
        OnPropertyChanged(nameof(ZeigtNichtsMoeglich));
    }

    private void SpracheHatGewechselt()
    {
        // An empty name signals that every property changed, so all localized texts bind anew.
        OnPropertyChanged(string.Empty);
        Streaming.SpracheHatGewechselt();
        Aufnahme.SpracheHatGewechselt();
    }

    /// <summary>Setzt beide Tafeln zurück; ein noch laufendes Lesen verfällt.</summary>
    private void Leere()
    {
        // Raising the epoch makes the Noch check of any pending load return false.
        _epoche++;
        Fehler = null;
        Streaming.Zuruecksetzen();
        Aufnahme.Zuruecksetzen();
        MeldeAbhaengige();
    }

    /// <summary>Liest Streaming und Aufnahme des verbundenen Mischers.</summary>
    public async Task LadeAsync()
    {
        if (KlientJetzt() is not { } klient)
        {
            Leere();
            return;
        }

        // Noch fails once another load or reset has raised the epoch, or once the client has
        // changed.
        var epoche = ++_epoche;
        bool Noch() => epoche == _epoche && ReferenceEquals(klient, KlientJetzt());

        Fehler = null;
        // Streaming loads first, then recording; both use the same check.
        await Streaming.LadeAsync(klient, Noch);
        await Aufnahme.LadeAsync(klient, Noch);
        if (Noch())
        {
            MeldeAbhaengige();
        }
    }
}

/// <summary>
/// Öffnet das Programm ATEM Setup und meldet, wie es ausging.
/// </summary>
public sealed partial class StreamingBridgeSeiteModell : ObservableObject
{
    /// <summary>Wer ATEM Setup startet; fehlt er, tut die Schaltfläche nichts.</summary>
    public IAtemSetupStarter? Starter { get; set; }

    /// <summary>Die Meldung zum letzten Öffnen.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HatMeldung))]
    private string _meldung = "";

    public bool HatMeldung => Meldung.Length > 0;

    /// <summary>Ob die Meldung einen Fehler beschreibt.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IstBestaetigung))]
    private bool _meldungIstFehler;

    public bool IstBestaetigung => HatMeldung && !MeldungIstFehler;

    [RelayCommand]
    private void Oeffne()
    {
        // Without a starter, the message stays as it was.
        if (Starter is not { } starter)
        {
            return;
        }

        // The previous message is cleared before starting, so a stale result never stays visible
        // during the new attempt.
        Meldung = "";
        MeldungIstFehler = false;
        AtemSetupErgebnis ergebnis;
        try
        {
            ergebnis = starter.Starte();
        }
        catch (Exception fehler)
        {
            // Exceptions become a failed result carrying their message. MeldungZu gives the
            // generic failure text for every outcome other than started and not found, which
            // includes this one.
            ergebnis = new AtemSetupErgebnis(AtemSetupAusgang.Fehlgeschlagen, fehler.Message);
        }
        (Meldung, MeldungIstFehler) = MeldungZu(ergebnis);
    }

    /// <summary>Übersetzt den Ausgang des Starts in die Meldung der
    /// Oberfläche.</summary>
    public static (string Text, bool IstFehler) MeldungZu(AtemSetupErgebnis ergebnis) => ergebnis.Ausgang switch
    {
        AtemSetupAusgang.Gestartet =>
            (Localization.L("ATEM Setup wurde geöffnet."), false),
        AtemSetupAusgang.NichtGefunden =>
            (Localization.L("„ATEM Setup“ wurde nicht gefunden – es ist Teil der Blackmagic-Desktop-Video-/ATEM-Installation.") +
                " " + Localization.L("Gesucht wurde in: %@", ergebnis.Detail), true),
        _ =>
            (Localization.L("Konnte ATEM Setup nicht öffnen: %@", ergebnis.Detail), true),
    };
}
