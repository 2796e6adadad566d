using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.Sprache;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ATEMcontrol.App.ViewModels
{
    /// <summary>Die Ziele für Internet-Sendungen.</summary>
    /// <remarks>
    /// Was der Mischer meldet, steht unverändert, bis er einen neuen Stand liefert; getippt wird an einer
    /// eigenen Kopie, die erst beim Speichern oder beim Starten an den Mischer geht. Felder, in denen getippt
    /// wurde, bleiben stehen, wenn der Mischer neue Werte meldet.
    /// </remarks>
    public sealed partial class StreamTafel : TransportTafel
    {
        /// <summary>Was der Mischer zuletzt geliefert hat.</summary>
        private StreamingSettings _imMischer = new StreamingSettings();

        /// <summary>
        /// Was im Mischer steht, in Textform. Hieran wird erkannt, ob ein Feld geändert wurde; die Zahlen in
        /// <see cref="StreamingSettings"/> sind Bits je Sekunde, hier aber wird Megabit bzw. Kilobit getippt.
        /// </summary>
        private Texte _basis = Texte.Aus(new StreamingSettings());

        [ObservableProperty] private string _dienst = "";
        [ObservableProperty] private string _adresse = "";
        [ObservableProperty] private string _schluessel = "";
        [ObservableProperty] private string _videoHoch = "";
        [ObservableProperty] private string _videoNiedrig = "";
        [ObservableProperty] private string _audioHoch = "";
        [ObservableProperty] private string _audioNiedrig = "";

        [ObservableProperty] private StreamingStatus _status = new StreamingStatus();

        internal StreamTafel(Func<IAtemClient?> klient, Action<string?> fehler) : base(klient, fehler)
        {
            // Fills the fields from the empty base so HatUngespeichertes starts out false.
            SetzeFelder(_basis);
        }

        // --- Abgeleitet -----------------------------------------------------------------------------------

        /// <summary>Ob in einem Feld etwas steht, das der Mischer noch nicht hat.</summary>
        public bool HatUngespeichertes =>
            Dienst != _basis.Dienst
            || Adresse != _basis.Adresse
            || Schluessel != _basis.Schluessel
            || VideoHoch != _basis.VideoHoch
            || VideoNiedrig != _basis.VideoNiedrig
            || AudioHoch != _basis.AudioHoch
            || AudioNiedrig != _basis.AudioNiedrig;

        /// <summary>Ob alle Zahlenfelder eine zulässige Rate enthalten.</summary>
        public bool EingabeGueltig =>
            RateGueltig(VideoHoch, _basis.VideoHoch, 1_000_000.0)
            && RateGueltig(VideoNiedrig, _basis.VideoNiedrig, 1_000_000.0)
            && RateGueltig(AudioHoch, _basis.AudioHoch, 1_000.0)
            && RateGueltig(AudioNiedrig, _basis.AudioNiedrig, 1_000.0);

        /// <summary>Ob der Hinweis unter den Zahlenfeldern gezeigt wird.</summary>
        public bool ZeigtEingabeHinweis => !EingabeGueltig;

        /// <summary>Erläuterung unter den Zahlenfeldern, solange eines nichts Zählbares enthält.</summary>
        public string EingabeHinweis => Localization.L("Bitraten bitte als Zahl angeben.");

        /// <summary>Ein Feld ist gültig, wenn es unverändert ist oder eine lesbare Rate enthält.</summary>
        private static bool RateGueltig(string text, string basis, double faktor) =>
            text == basis || StreamAufnahmeAnzeige.TryLiesRate(text, faktor, out _);

        /// <summary>
        /// An unchanged or unreadable field keeps the mixer's exact bit rate instead of a value
        /// rounded through its text form; a changed field is parsed with the factor, e.g. "6"
        /// megabit with factor 1_000_000 gives 6000000, and "128" kilobit with 1_000 gives 128000.
        /// </summary>
        private static int Wert(string text, string basis, int imMischer, double faktor) =>
            text != basis && StreamAufnahmeAnzeige.TryLiesRate(text, faktor, out var neu) ? neu : imMischer;

        /// <summary>Eine neue Aufstellung: Felder unverändert lassen, was nicht verstanden wurde.</summary>
        private StreamingSettings Baue() => _imMischer with
        {
            ServiceName = Dienst.Trim(),
            Url = Adresse.Trim(),
            StreamKey = Schluessel.Trim(),
            VideoBitrateHighBitsPerSecond = Wert(VideoHoch, _basis.VideoHoch, _imMischer.VideoBitrateHighBitsPerSecond, 1_000_000.0),
            VideoBitrateLowBitsPerSecond = Wert(VideoNiedrig, _basis.VideoNiedrig, _imMischer.VideoBitrateLowBitsPerSecond, 1_000_000.0),
            AudioBitrateHighBitsPerSecond = Wert(AudioHoch, _basis.AudioHoch, _imMischer.AudioBitrateHighBitsPerSecond, 1_000.0),
            AudioBitrateLowBitsPerSecond = Wert(AudioNiedrig, _basis.AudioNiedrig, _imMischer.AudioBitrateLowBitsPerSecond, 1_000.0),
        };

        /// <summary>Meldet die von der Eingabe abhängigen Eigenschaften neu.</summary>
        private void EingabeGeaendert()
        {
            OnPropertyChanged(nameof(HatUngespeichertes));
            OnPropertyChanged(nameof(EingabeGueltig));
            OnPropertyChanged(nameof(ZeigtEingabeHinweis));
            BefehleNeuBewerten();
        }

        /// <summary>Übernimmt die Texte in die Felder.</summary>
        private void SetzeFelder(Texte t)
        {
            Dienst = t.Dienst;
            Adresse = t.Adresse;
            Schluessel = t.Schluessel;
            VideoHoch = t.VideoHoch;
            VideoNiedrig = t.VideoNiedrig;
            AudioHoch = t.AudioHoch;
            AudioNiedrig = t.AudioNiedrig;
        }

        /// <summary>
        /// Übernimmt einen neuen Mischerstand: Felder, die auf dem alten Stand stehen, folgen ihm; was getippt
        /// ist, bleibt stehen. Ist <paramref name="erzwingen"/> gesetzt, folgen alle Felder, etwa nach dem
        /// eigenen Speichern.
        /// </summary>
        private void Uebernimm(StreamingSettings neu, bool erzwingen = false)
        {
            // The old text base has to be kept before _basis is replaced, because Folge compares
            // each field with the previous base to decide whether it was typed in.
            var m = _basis;
            var n = Texte.Aus(neu);

            // _imMischer and _basis are set before the fields, since each field assignment raises
            // EingabeGeaendert, which reads _basis; in the other order HatUngespeichertes would be
            // judged against the stale base.
            _imMischer = neu;
            _basis = n;

            Dienst = Folge(Dienst, m.Dienst, n.Dienst, erzwingen);
            Adresse = Folge(Adresse, m.Adresse, n.Adresse, erzwingen);
            Schluessel = Folge(Schluessel, m.Schluessel, n.Schluessel, erzwingen);
            VideoHoch = Folge(VideoHoch, m.VideoHoch, n.VideoHoch, erzwingen);
            VideoNiedrig = Folge(VideoNiedrig, m.VideoNiedrig, n.VideoNiedrig, erzwingen);
            AudioHoch = Folge(AudioHoch, m.AudioHoch, n.AudioHoch, erzwingen);
            AudioNiedrig = Folge(AudioNiedrig, m.AudioNiedrig, n.AudioNiedrig, erzwingen);

            EingabeGeaendert();

            // A field follows the mixer only if it still equals the old base, i.e. the user has
            // not typed there; with alle set, typed text is dropped as well.
            static string Folge(string jetzt, string vorher, string nachher, bool alle) =>
                alle || jetzt == vorher ? nachher : jetzt;
        }

        /// <summary>
        /// Every display property derives from Status, so all of them are raised together whenever
        /// the status record is replaced.
        /// </summary>
        private void StatusGeaendert()
        {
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

        /// <summary>Ob der Mischer einen Fehler meldet, während die Sendung ruht oder gescheitert ist.</summary>
        private bool GescheitertUndStill => Status.Error != StreamingError.None
            && Status.State is MediaTransportState.Idle;

        // --- Abgeleitete Anzeige --------------------------------------------------------------------------

        public Licht Lampe =>
            GescheitertUndStill ? Licht.Fehler
            : Status.State switch
            {
                MediaTransportState.Idle => Licht.Aus,
                MediaTransportState.Active => Licht.An,
                _ => Licht.Uebergang,
            };

        public bool LampeAn => Lampe == Licht.An;
        public bool LampeUebergang => Lampe == Licht.Uebergang;
        public bool LampeFehler => Lampe == Licht.Fehler;

        /// <summary>Der Zustand in Worten; bei einem Fehler „Fehler“.</summary>
        public string Zustandstext => GescheitertUndStill
            ? Localization.L("Fehler")
            : StreamAufnahmeAnzeige.Zustand(Status.State);

        /// <summary>Laufzeit und Bitrate der laufenden Sendung.</summary>
        public string Detail =>
            Status.State != MediaTransportState.Active ? ""
            : StreamAufnahmeAnzeige.Dauer(Status.DurationSeconds)
                + " · " + StreamAufnahmeAnzeige.Rate(Status.EncodingBitrateBitsPerSecond);

        public bool HatDetail => Detail.Length > 0;

        /// <summary>Warum eine Sendung von vorneherein nicht möglich ist.</summary>
        public string Hinweis => Status.IsAvailable || Status.State != MediaTransportState.Idle ? ""
            : Localization.L("Streamen ist gerade nicht möglich — Netzwerk und Videomodus des Mischers prüfen.");

        public bool HatHinweis => Hinweis.Length > 0;

        /// <summary>Die Schaltfläche wechselt zwischen Starten und Stoppen.</summary>
        public bool ZeigtStoppen => Status.State is MediaTransportState.Connecting
            or MediaTransportState.Active;

        public bool ZeigtStarten => !ZeigtStoppen;

        // --- Fähigkeit und Befehle ------------------------------------------------------------------------

        public bool KannStarten =>
            Verbunden && Faehig == Faehigkeit.Ja && EingabeGueltig && Status.State == MediaTransportState.Idle && Status.IsAvailable;

        public bool KannStoppen => Verbunden && Faehig == Faehigkeit.Ja && ZeigtStoppen;

        public bool KannSpeichern => Verbunden && Faehig == Faehigkeit.Ja && HatUngespeichertes && EingabeGueltig;

        /// <summary>Ein neuer Sendezustand vom Mischer; nur beachtet, wenn der Mischer streamen kann.</summary>
        internal void StatusVomMischer(StreamingStatus status)
        {
            // While capability is unknown or no, pushed states are ignored so the lamp and buttons
            // stay in their reset state until LadeAsync has finished.
            if (Faehig != Faehigkeit.Ja) return;
            Status = status;
        }

        internal override void BefehleNeuBewerten()
        {
            SpeichernCommand.NotifyCanExecuteChanged();
            StartenCommand.NotifyCanExecuteChanged();
            StoppenCommand.NotifyCanExecuteChanged();
        }

        // --- Befehle --------------------------------------------------------------------------------------

        [RelayCommand(CanExecute = nameof(KannSpeichern))]
        private async Task SpeichernAsync()
        {
            var klient = Klient();
            // CanExecute can be stale by the time the command runs, so the condition is checked
            // again against the current state.
            if (klient is null || !KannSpeichern) return;

            // A previous error message is cleared before each attempt so only the outcome of this
            // command is shown.
            MeldeFehler(null);
            try
            {
                await SpeichereAsync(klient).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                MeldeFehler(Meldung(ex));
            }
        }

        private async Task SpeichereAsync(IAtemClient klient)
        {
            var soll = Baue();
            await klient.SetStreamingSettingsAsync(soll).ConfigureAwait(true);
            // Forcing here makes every field, including ones the user left alone, show the text
            // form of what was just sent, so HatUngespeichertes drops to false; without it a
            // reformatted rate such as "6" versus "6.0" could look unsaved.
            Uebernimm(soll, erzwingen: true);
        }

        [RelayCommand(CanExecute = nameof(KannStarten))]
        private async Task StartenAsync()
        {
            var klient = Klient();
            // Also rechecks that the stream is idle and available, since a status push may have
            // arrived after the button was enabled.
            if (klient is null || !KannStarten) return;

            MeldeFehler(null);
            try
            {
                // Ungespeicherte Werte werden vor dem Start gespeichert: gesendet wird, was im Feld steht.
                if (HatUngespeichertes) await SpeichereAsync(klient).ConfigureAwait(true);
                await klient.StartStreamingAsync().ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                MeldeFehler(Meldung(ex));
            }
        }

        [RelayCommand(CanExecute = nameof(KannStoppen))]
        private async Task StoppenAsync()
        {
            var klient = Klient();
            if (klient is null || !KannStoppen) return;

            MeldeFehler(null);
            try
            {
                await klient.StopStreamingAsync().ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                MeldeFehler(Meldung(ex));
            }
        }

        /// <summary>Liest die Einstellungen neu vom Mischer; getippte Werte bleiben stehen.</summary>
        internal override async Task EinstellungenNeuLesenAsync()
        {
            if (Faehig != Faehigkeit.Ja || Klient() is not { } klient) return;

            try
            {
                var einst = await klient.FetchStreamingSettingsAsync().ConfigureAwait(true);
                // Settings can take a while to arrive; if the client was replaced meanwhile, these
                // values belong to another mixer and must not overwrite the fields.
                if (!ReferenceEquals(klient, Klient())) return;
                Uebernimm(einst);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                MeldeFehler(Meldung(ex));
            }
        }

        // --- Laden und Zurücksetzen -----------------------------------------------------------------------

        internal override void Zuruecksetzen()
        {
            // Returns to the state before the first load: unknown capability, empty settings and a
            // fresh status, so no values from a previous mixer remain.
            Faehig = Faehigkeit.Unbekannt;
            _imMischer = new StreamingSettings();
            _basis = Texte.Aus(_imMischer);
            SetzeFelder(_basis);
            Status = new StreamingStatus();
            // Called explicitly because the field setters only raise it when a value actually
            // changes; after a reset to identical texts the commands would otherwise not be
            // re-evaluated.
            EingabeGeaendert();
        }

        internal override async Task LadeAsync(IAtemClient klient, Func<bool> aktuell)
        {
            try
            {
                var einst = await klient.FetchStreamingSettingsAsync().ConfigureAwait(true);
                var stand = await klient.FetchStreamingStatusAsync().ConfigureAwait(true);
                // Both reads are awaited before the check, so a load that was overtaken by a reset
                // or reconnect changes nothing at all.
                if (!aktuell()) return;

                Uebernimm(einst);
                // A shallow copy through with, so the status held here is its own record instance.
                Status = stand with { };
                Faehig = Faehigkeit.Ja;
            }
            catch (AtemClientException ex) when (ex.Kind == AtemClientErrorKind.FeatureUnavailable)
            {
                // A mixer whose video mode does not allow streaming is marked as not capable
                // rather than reported as an error; without this, Faehig would stay Unknown and
                // all commands stay disabled.
                if (aktuell()) Faehig = Faehigkeit.Nein;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LeseFehler(ex, aktuell);
            }
        }

        partial void OnDienstChanged(string value) => EingabeGeaendert();
        partial void OnAdresseChanged(string value) => EingabeGeaendert();
        partial void OnSchluesselChanged(string value) => EingabeGeaendert();
        partial void OnVideoHochChanged(string value) => EingabeGeaendert();
        partial void OnVideoNiedrigChanged(string value) => EingabeGeaendert();
        partial void OnAudioHochChanged(string value) => EingabeGeaendert();
        partial void OnAudioNiedrigChanged(string value) => EingabeGeaendert();
        partial void OnStatusChanged(StreamingStatus value) => StatusGeaendert();

        /// <summary>Die Einstellungen des Mischers als Feldtexte.</summary>
        private sealed class Texte
        {
            public static Texte Aus(StreamingSettings s) => new()
            {
                Dienst = s.ServiceName,
                Adresse = s.Url,
                Schluessel = s.StreamKey,
                VideoHoch = StreamAufnahmeAnzeige.MbitText(s.VideoBitrateHighBitsPerSecond),
                VideoNiedrig = StreamAufnahmeAnzeige.MbitText(s.VideoBitrateLowBitsPerSecond),
                AudioHoch = StreamAufnahmeAnzeige.KbitText(s.AudioBitrateHighBitsPerSecond),
                AudioNiedrig = StreamAufnahmeAnzeige.KbitText(s.AudioBitrateLowBitsPerSecond),
            };

            public string Dienst = "", Adresse = "", Schluessel = "";
            public string VideoHoch = "", VideoNiedrig = "", AudioHoch = "", AudioNiedrig = "";
        }
    }
}
