using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.SuperSource;
using ATEMcontrol.Kern.Sprache;

namespace ATEMcontrol.App.ViewModels
{
    /// <summary>
    /// Das SuperSource-Layout: vier Fenster auf einer Fläche, Größe, Lage und Quelle je Fenster,
    /// der Zuschnitt, Vorlagen, und die Grafik unter den Fenstern oder davor.
    /// </summary>
    public partial class SuperSourceSeiteModell : ObservableObject
    {
        private AtemSeiteModell _atem;
        private IAtemClient Mischer
        {
            get => _atem?.Verbindung ?? throw AtemClientException.NotConnected();
        }

        /// <summary>Ob am Mischer verbunden ist.</summary>
        private bool MischerVerbunden => _atem?.Verbunden == true;

        /// <summary>Die Eingänge des Mischers; ohne Mischer eine leere Liste.</summary>
        private ObservableCollection<QuellenZeile> MischerQuellen => _atem?.Quellen ?? _keineQuellen;

        private readonly ObservableCollection<QuellenZeile> _keineQuellen = [];

        /// <summary>Der Speicher für die gemerkten Quellenzuordnungen; in der App die, im Test ein eigener.</summary>
        private readonly VorlagenQuellenSpeicher _quellen;

        /// <summary>Die SuperSources, die der Mischer hat; ihre Nummern sind die Stellen in der Adresse.</summary>
        public ObservableCollection<SuperSourceWahl> SuperSources { get; } = [];

        [ObservableProperty]
        private SuperSourceWahl? _gewaehlteSuperSource;

        /// <summary>Solange die Liste neu gebaut wird, reagiert die Auswahl nicht — das wäre Wahl, nicht Herkunft.</summary>
        private bool _laedtWahl;

        /// <summary>Ob der Mischer zwei oder mehr SuperSources hat. Bei einer zeigt die Seite die Wahl gar nicht.</summary>
        public bool ZeigtSuperSourceWahl => SuperSources.Count > 1;

        /// <summary>Die Stelle der gewählten SuperSource; ohne Wahl die erste.</summary>
        private int _stelle => GewaehlteSuperSource?.Stelle ?? 0;

        /// <summary>Eine andere SuperSource gewählt: der alte Stand gilt nicht mehr, der neue wird geholt.</summary>
        partial void OnGewaehlteSuperSourceChanged(SuperSourceWahl? value)
        {
            // While _laedtWahl is set the list is being rebuilt from the switcher, and the
            // selection change is a consequence of that, not a user choice; reacting would reset
            // and reload in a loop.
            if (_laedtWahl || value == null) return;
            SetzeStandZurueck();
            if (MischerVerbunden) _ = LadeAsync();
        }

        /// <summary><c>null</c>, wenn nichts schief ging.</summary>
        [ObservableProperty]
        private string? _fehler;

        [RelayCommand]
        private void FehlerSchliessen() => Fehler = null;

        [ObservableProperty]
        private string _zustand = "";

        [ObservableProperty]
        private uint _macroPlatz = 1;

        [ObservableProperty]
        private bool _zeigtHilfslinien = true;

        /// <summary>
        /// Ob die Seite überhaupt eine SuperSource am Mischer gefunden hat. Solange nicht: das Layout nicht,
        /// die Grafik nicht, das Aufzeichnen nicht — und die einzelnen Befehle nicht sagen, <i>warum</i> nicht,
        /// sondern die Anzeige merkt es von sich aus.
        /// </summary>
        [ObservableProperty]
        private bool _hatSuperSource;

        partial void OnHatSuperSourceChanged(bool value) => MeldeAbhaengige();


        public IReadOnlyList<MaskenformWahl> Maskenformen { get; } =
        [
            new(Maskenform.Herz,   Localization.L("Herz")),
            new(Maskenform.Kreis,  Localization.L("Kreis")),
            new(Maskenform.Doppelkreis,   Localization.L("Zwei Kreise")),
            new(Maskenform.Sechseck,    Localization.L("Sechseck")),
            new(Maskenform.Abgerundet, Localization.L("Abgerundet")),
            new(Maskenform.Raute,      Localization.L("Raute")),
        ];

        // --- Grafik ---

        /// <summary>Die Eingänge, die als Grafik der SuperSource taugen; vorne „keine".</summary>
        public ObservableCollection<QuellenWahl> GrafikQuellen { get; } = [];

        /// <summary>Die Quelle der Grafik.</summary>
        [ObservableProperty]
        private QuellenWahl? _grafikQuelle;

        /// <summary>Ob die Grafik vor den Fenstern liegt statt darunter.</summary>
        [ObservableProperty]
        private bool _grafikVorn;

        /// <summary>Solange die Grafikauswahl vom Mischer übernommen wird, geht nichts zurück.</summary>
        private bool _laedtGrafik;

        /// <summary>Was die Lage der Grafik bedeutet.</summary>
        public string GrafikHinweis
        {
            get
            {
                if (!GrafikVorn) return Localization.L("Die Grafik liegt als Hintergrund unter den Fenstern.");
                return Localization.L("Die Grafik deckt die Fenster ab; sichtbar bleibt, was ihr Alphakanal freigibt.");
            }
        }

        partial void OnGrafikQuelleChanged(QuellenWahl? value) => SetzeGrafik();

        partial void OnGrafikVornChanged(bool value)
        {
            OnPropertyChanged(nameof(GrafikHinweis));
            SetzeGrafik();
        }

        /// <summary>Der gezeigte Reiter: Statisch, Animiert oder Bauen.</summary>
        [ObservableProperty]
        private SuperSourceReiter _reiter;

        /// <summary>Der gewählte Stoff im Reiter Statisch.</summary>
        [ObservableProperty]
        private KapitelZeile? _gewaehltesKapitelStatisch;

        /// <summary>Der gewählte Stoff im Reiter Animiert.</summary>
        [ObservableProperty]
        private KapitelZeile? _gewaehltesKapitelAnimiert;

        /// <summary>Ob der Reiter Statisch zu sehen ist.</summary>
        public bool ZeigtStatisch => Reiter == SuperSourceReiter.Statisch;

        /// <summary>Ob der Reiter Animiert zu sehen ist.</summary>
        public bool ZeigtAnimiert => Reiter == SuperSourceReiter.Animiert;

        /// <summary>Ob der Reiter Bauen zu sehen ist.</summary>
        public bool ZeigtBauen => Reiter == SuperSourceReiter.Bauen;

        /// <summary>Ob die Galerie zu sehen ist.</summary>
        public bool ZeigtGalerie => !ZeigtBauen;

        /// <summary>Bei einem Wechsel des Reiters leert sich die Galerie — die gewählte Kachel hört auf, zu gelten.</summary>
        partial void OnReiterChanged(SuperSourceReiter value)
        {
            OnPropertyChanged(nameof(ZeigtStatisch)); OnPropertyChanged(nameof(ZeigtAnimiert));
            OnPropertyChanged(nameof(ZeigtBauen));    OnPropertyChanged(nameof(ZeigtGalerie));
            OnPropertyChanged(nameof(AktuellesKapitel));
            // A tile picked in one tab does not belong to the other tab's gallery, so the
            // selection is dropped.
            GewaehlteKachel = null;
        }

        /// <summary>Wer von <see cref="GewaehltesKapitelStatisch"/> und <see cref="GewaehltesKapitelAnimiert"/> gerade zählt.</summary>
        public KapitelZeile? AktuellesKapitel => ZeigtAnimiert ? GewaehltesKapitelAnimiert : GewaehltesKapitelStatisch;

        partial void OnGewaehltesKapitelStatischChanged(KapitelZeile? value) => OnPropertyChanged(nameof(AktuellesKapitel));
        partial void OnGewaehltesKapitelAnimiertChanged(KapitelZeile? value) => OnPropertyChanged(nameof(AktuellesKapitel));






        // --- Vorlagen ---

        /// <summary>Der Stoff der animierten Vorlagen, die neben der Sammlung mitlaufen.</summary>
        public ObservableCollection<KapitelZeile> KapitelAnimiert { get; } = [];

        /// <summary>Die <c>Presets.xml</c>-Kategorien, in ihrer Folge; ihre Vorlagen liegen als <see cref="PresetLayout"/>.</summary>
        public ObservableCollection<KapitelZeile> KapitelStatisch { get; } = [];

        /// <summary>Die Weite und Höhe, in der eine Vorschaukachel liegt.</summary>
        public double VorschauBreite => FensterZeile.VorschauBreite;
        /// <summary>Siehe <see cref="VorschauBreite"/>.</summary>
        public double VorschauHoehe  => FensterZeile.VorschauHoehe;
        /// <summary>Siehe <see cref="VorschauBreite"/>.</summary>
        public double KachelBreite => VorlagenKachel.Breite;
        public double KachelHoehe  => VorlagenKachel.Hoehe;

        /// <summary>Die vier Fenster der Anzeige.</summary>
        public ObservableCollection<FensterZeile> Fenster { get; } = [];

        /// <summary>Die Quellen je Fenster und, wo das Layout eins verlangt, auch der Hintergrund.</summary>
        public ObservableCollection<QuellenFeld> Quellenfelder { get; } = [];

        /// <summary>Der Hinweis unter der Galerie: ohne Verbindung lässt sie sich nicht laden; ohne SuperSource
        /// am Mischer ebenso nicht — und die Meldung sagt, warum die Seite leer wirkt.</summary>
        public string GalerieHinweis
        {
            get
            {
                if (!MischerVerbunden) return Localization.L("Nicht verbunden — die Vorlagen lassen sich ansehen, zum Laden braucht es eine Verbindung.");
                if (!HatSuperSource) return Localization.L("Dieser Mischer meldet keinen SuperSource.");
                return "";
            }
        }

        /// <summary>
        /// The note line is shown exactly when GalerieHinweis has text, that is when not connected
        /// or no SuperSource was found.
        /// </summary>
        public bool ZeigtGalerieHinweis => GalerieHinweis.Length > 0;

        /// <summary><c>false</c>, solange am Mischer nicht verbunden ist oder kein SuperSource gefunden wurde. Steuert, ob
        /// das Aufzeichnen und das Anwenden verfügbar sind.</summary>
        public bool KannAnwenden => MischerVerbunden && HatSuperSource;

        /// <summary><c>true</c>, wenn der verbundene Mischer keinen Media Player meldet. Ohne ihn ist die Maske
        /// nicht ladbar — und gesagt muss werden, warum nicht, statt still gar nichts zu zeigen.</summary>
        public bool OhneMediaPlayer =>
            MischerVerbunden && !MischerQuellen.Any(q => q.PortArt == SwitcherPortType.MediaPlayerFill);

        /// <summary>
        /// <c>true</c>, wenn sich dieses Programm für die aufgeklappte Vorlage schon eine Quellenzuordnung gemerkt hat.
        /// </summary>
        [ObservableProperty]
        private bool _hatGemerkteQuellen;

        /// <summary>Was die Galerie darf; ohne Mischerverbindung sieht man sie, lädt aber nichts.</summary>
        public bool KannVorlageLaden => KannAnwenden && GewaehlteKachel != null;

        /// <summary>Was die Galerie gewählt hat, für die Zeile unter dem Raster.</summary>
        public string AuswahlHinweis
        {
            get
            {
                var kachel = GewaehlteKachel;
                if (kachel == null) return Localization.L("Eine Vorlage auswählen.");
                return kachel.Bewegt
                    ? Localization.L("Bewegtes Layout · %@ Fenster", $"{kachel.Layout.ActiveBoxCount}")
                    : Localization.L("Stehendes Layout · %@ Fenster", $"{kachel.Layout.ActiveBoxCount}");
            }
        }

        /// <summary>Die gewählte Vorlage.</summary>
        [ObservableProperty]
        private VorlagenKachel? _gewaehlteKachel;

        partial void OnGewaehlteKachelChanged(VorlagenKachel? value)
        {
            OnPropertyChanged(nameof(KannVorlageLaden));
            OnPropertyChanged(nameof(AuswahlHinweis));
            BaueQuellenfelder();
        }

        /// <summary>Ob jede Änderung an den Fenstern sofort zum Mischer geht.</summary>
        [ObservableProperty]
        private bool _live;

        [ObservableProperty]
        private string? _hinweis;

        /// <summary>
        /// Was am Anfang steht: vier Fenster an den Ecken, halbe Größe, die oberen beiden an.
        /// </summary>
        private static readonly SuperSourceBox[] StartLayout =
        [
            new SuperSourceBox { Index = 0, IsEnabled = true,  SourceName = "Camera1", Size = 0.5, X = -8, Y = +4.5 },
            new SuperSourceBox { Index = 1, IsEnabled = true,  SourceName = "Camera2", Size = 0.5, X = +8,   Y = +4.5 },
            new SuperSourceBox { Index = 2, IsEnabled = false, SourceName = "Camera3", Size = 0.5, X = -8, Y = -4.5 },
            new SuperSourceBox { Index = 3, IsEnabled = false, SourceName = "Camera4", Size = 0.5, X = +8,   Y = -4.5 },
        ];

        public SuperSourceSeiteModell(AtemSeiteModell? atem = null, VorlagenQuellenSpeicher? quellen = null)
        {
            _atem = atem;
            _quellen = quellen ?? new VorlagenQuellenSpeicher();
            // Raster starts at Mittel, which is in Rasterstufen, so First finds a match.
            GewaehltesRaster = Rasterstufen.First(r => r.Wert == Raster);
            GewaehlteMaskenform = Maskenformen[0];
            for (int i = 0; i < 4; i++)
            {
                // Each window row is created once; on a device switch StelleUm only gives it the
                // new source list.
                var zeile = new FensterZeile(i, MischerQuellen, () => WennLiveAsync());
                Fenster.Add(zeile);
            }
            foreach (var pack in PresetKatalogLeser.Katalog.Packs)
            {
                var ziel = pack.IsAnimated ? KapitelAnimiert : KapitelStatisch;
                foreach (var stoff in pack.Chapters) ziel.Add(new KapitelZeile(stoff));
            }
            GewaehltesKapitelStatisch = KapitelStatisch.FirstOrDefault();
            GewaehltesKapitelAnimiert = KapitelAnimiert.FirstOrDefault();
            // Ließ sich der Katalog nicht lesen, sagt die Meldung, warum.
            var fehlend = PresetKatalogLeser.Fehler;
            // A catalog read error shows at start; the tabs then hold only what could be read.
            if (fehlend != null) Fehler = fehlend;
            // _atem can be null only through a null argument; then the page stays without
            // connection.
            if (_atem != null) _atem.PropertyChanged += AtemHatSichGeaendert;
        }

        /// <summary>
        /// Ändert sich die Verbindung, ziehen die davon abhängigen Anzeigen nach.
        /// </summary>
        private void AtemHatSichGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(AtemSeiteModell.Verbunden)) return;
            MeldeAbhaengige();
        }

        /// <summary>
        /// Auf einen anderen Mischer umstellen. Die Vorlagen sind die eingebauten und bleiben; was am alten Gerät gelten
        /// sollte, ist am neuen nicht getroffen — die Quellen an den Eingängen, die Auswahl.
        /// </summary>
        public void AufGeraetUmstellen(AtemSeiteModell neu)
        {
            // Switching to the same device keeps everything, including live mode and the chosen
            // SuperSource.
            if (ReferenceEquals(neu, _atem)) return;
            // The handler is moved from the old page model to the new one so Verbunden changes of
            // the old device no longer update this page.
            if (_atem != null) _atem.PropertyChanged -= AtemHatSichGeaendert;
            _atem = neu;
            if (_atem != null) _atem.PropertyChanged += AtemHatSichGeaendert;
            // A drag started on the previous switcher's windows must not continue on the new one.
            _zieheAb = null;
            foreach (var zeile in Fenster) zeile.StelleUm(MischerQuellen);
            Live = false; HatSuperSource = false; Zustand = "";
            Fehler = null; MaskenHinweis = null;
            // _laedtGrafik keeps the cleared art selection from being sent to the new switcher as
            // "no art".
            _laedtGrafik = true;
            try { GrafikQuellen.Clear(); GrafikQuelle = null; GrafikVorn = false; }
            finally { _laedtGrafik = false; }
            MediaPoolPlaetze.Clear(); GewaehlterPlatz = null;
            // Leeren auch bei der SuperSource-Wahl: jede ihrer SuperSources hat wieder je ein Fenster
            // an jeder Adresse, und die gezeigte Wahl muss zur gezeigten Belegung gehören.
            _laedtWahl = true;
            try { SuperSources.Clear(); GewaehlteSuperSource = null; }
            finally { _laedtWahl = false; }
            OnPropertyChanged(nameof(ZeigtSuperSourceWahl));
            BaueQuellenfelder();
            MeldeAbhaengige();
            OnPropertyChanged(nameof(GrafikHinweis));   // der Hinweis hängt am Vordergrund
            OnPropertyChanged(nameof(OhneMediaPlayer)); // neuer Mischer, neue Frage — die Antwort hing an den alten Quellen
        }

        private void MeldeAbhaengige()
        {
            OnPropertyChanged(nameof(KannAnwenden));
            OnPropertyChanged(nameof(KannVorlageLaden));
            OnPropertyChanged(nameof(KannMaskeLaden));
            OnPropertyChanged(nameof(OhneMediaPlayer));
            OnPropertyChanged(nameof(GalerieHinweis));
            OnPropertyChanged(nameof(ZeigtGalerieHinweis));
        }

        /// <summary>
        /// Was für das ausgewählte Layout gelten soll: das zuletzt Gewählte aus diesem Programm, andernfalls
        /// der Vorschlag des Kataloges.
        /// </summary>
        private QuellenBelegung AktuelleBelegung(PresetLayout vorlage) =>
            _quellen.Fuer(vorlage.Id) ?? VorlagenQuellenSpeicher.Vorschlag(vorlage);

        private void BaueQuellenfelder()
        {
            // The fields are rebuilt from scratch on every tile change, device switch and reset of
            // the suggestion.
            Quellenfelder.Clear();
            HatGemerkteQuellen = false;
            var kachel = GewaehlteKachel;
            if (kachel == null) return;
            var vorlage = kachel.Layout;
            var belegung = AktuelleBelegung(vorlage);
            // HatGemerkteQuellen is set after the reset at the top so switching to a tile without
            // stored sources clears it.
            HatGemerkteQuellen = _quellen.Hat(vorlage.Id);
            Quellenfelder.Add(new QuellenFeld(
                Localization.L("Hintergrund"),
                null, Auswahlliste(belegung.Hintergrund), belegung.Hintergrund, MerkeQuellen));
            foreach (var box in vorlage.Boxes.Where(b => b.IsEnabled).OrderBy(b => b.Index))
            {
                // Windows without a remembered or suggested source get null, which the list offers
                // as "unverändert".
                int? gewaehlt = belegung.Fenster.TryGetValue(box.Index, out var n) ? n : null;
                Quellenfelder.Add(new QuellenFeld(
                    Localization.L("Fenster %@", $"{box.Index + 1}"),
                    box.Index, Auswahlliste(gewaehlt), gewaehlt, MerkeQuellen));
            }
        }

        /// <summary>
        /// Die Eingänge zur Wahl; was gemerkt ist, steht darin auch, wenn der Mischer es gerade nicht kennt —
        /// damit es nicht kommentarlos verschwindet.
        /// </summary>
        private List<QuellenWahl> Auswahlliste(int? gemerkt)
        {
            // The first entry with null number means the field leaves that source as it is on the
            // switcher.
            var liste = new List<QuellenWahl> { new(null, Localization.L("unverändert")) };
            liste.AddRange(MischerQuellen.Select(q => new QuellenWahl((int)q.Nummer, $"{q.Nummer} — {q.Name}")));
            // A remembered source the current switcher does not report is still added, labeled
            // with "?", so the field does not silently lose it.
            if (gemerkt is int n && liste.All(w => w.Nummer != n))
                liste.Add(new QuellenWahl(n, $"{n} — ?"));
            return liste;
        }

        /// <summary>Schreibt die Auswahl der Felder fort, sobald es eine gibt.</summary>
        private void MerkeQuellen()
        {
            var kachel = GewaehlteKachel;
            if (kachel == null) return;
            var fenster = new Dictionary<int, int>();
            int? hintergrund = null;
            foreach (var feld in Quellenfelder)
            {
                // Fields left at "unverändert" are skipped, so they are not stored in the
                // remembered assignment.
                if (feld.Gewaehlt is not { Nummer: int n }) continue;
                // Only the background field has no window number; every other field writes its
                // window index.
                if (feld.FensterNummer is int i) fenster[i] = n;
                else hintergrund = n;
            }
            _quellen.Merke(kachel.Layout.Id, new QuellenBelegung { Hintergrund = hintergrund, Fenster = fenster });
            // Read back from the store rather than set to true, since the store decides whether
            // this counts as a remembered assignment.
            HatGemerkteQuellen = _quellen.Hat(kachel.Layout.Id);
        }

        /// <summary>Wirft die Merkung der aufgeklappten Vorlage weg und zeigt den Vorschlag.</summary>
        [RelayCommand]
        private void VorschlagZuruecksetzen()
        {
            var kachel = GewaehlteKachel;
            if (kachel == null) return;
            _quellen.Vergiss(kachel.Layout.Id);
            BaueQuellenfelder();
        }

        [RelayCommand]
        private void ZeigeReiter(SuperSourceReiter welcher) => Reiter = welcher;

        // --- Ziehen ---

        /// <summary>Das Raster, auf das gezogene Fenster einrasten.</summary>
        [ObservableProperty]
        private Raster _raster = Raster.Mittel;

        /// <summary>Die Rasterstufen zur Wahl.</summary>
        public IReadOnlyList<RasterWahl> Rasterstufen { get; } =
        [
            new(Raster.Fein,   Localization.L("Fein")),
            new(Raster.Mittel, Localization.L("Mittel")),
            new(Raster.Grob,   Localization.L("Grob")),
        ];

        [ObservableProperty]
        private RasterWahl? _gewaehltesRaster;

        partial void OnGewaehltesRasterChanged(RasterWahl? value)
        {
            if (value != null) Raster = value.Wert;
        }

        /// <summary>Die gerade gezogene Kachel und wo der Zeiger angefasst hat; <c>null</c>, wenn nichts gezogen wird.</summary>
        private (int Nummer, double px, double py, double x, double y)? _zieheAb;

        /// <summary>
        /// Greift das Fenster, das am Anfasspunkt liegt; die nächsten Bewegungen ziehen es.
        /// </summary>
        public void BeginneZiehen(double px, double py)
        {
            var treffer = Arbeitsflaeche.FensterAn(Fenster.Select(f => f.AlsKasten()).ToList(),
                                                   px, py, VorschauBreite, VorschauHoehe);
            // A press outside every window starts no drag, and _zieheAb stays null so Ziehe does
            // nothing.
            if (treffer is not int nummer) return;
            WaehleFenster(nummer);
            var zeile = Fenster[nummer];
            // The pointer start and the window's position at grab time are kept, so each move is
            // computed from the start, not added up step by step.
            _zieheAb = (nummer, px, py, zeile.X, zeile.Y);
        }

        /// <summary>Zieht das gegriffene Fenster zum Zeiger; ohne Greifen geschieht nichts.</summary>
        public void Ziehe(double px, double py)
        {
            if (_zieheAb is not { } gezogen) return;
            var (nummer, px0, py0, x0, y0) = gezogen;
            // Only the pointer offset since the grab counts; NachZiehen converts it to switcher
            // units and snaps to the chosen grid.
            var (x, y) = Arbeitsflaeche.NachZiehen(x0, y0, px - px0, py - py0,
                                                   VorschauBreite, VorschauHoehe, Raster);
            var zeile = Fenster[nummer];
            zeile.X = x; zeile.Y = y;   // meldet Änderung → bei Live geht es zum Mischer.
        }

        /// <summary>Das Ziehen ist zu Ende.</summary>
        public void BeendeZiehen() => _zieheAb = null;

        /// <summary>Markiert das Fenster mit dieser Nummer als gewählt, alle anderen nicht.</summary>
        public void WaehleFenster(int nummer)
        {
            foreach (var zeile in Fenster) zeile.IstGewaehlt = zeile.Index == nummer;
        }

        // --- Stand vom Mischer ---

        /// <summary>Holt den Stand der gewählten SuperSource vom Mischer und zeigt ihn.</summary>
        public async Task LadeAsync()
        {
            try
            {
                var quelle = _atem;
                var alle = await Mischer.FetchSuperSourcesAsync();
                // The awaited fetch can outlast a device switch; comparing the captured page model
                // with the current one drops a reply from the previous switcher so it never
                // overwrites the new one's state.
                if (!ReferenceEquals(quelle, _atem)) return; // auf einen anderen Mischer umgestellt, während er antwortete
                var stand = UebernimmAuswahl(alle);
                // HatSuperSource stays false when the switcher reports no SuperSource, which
                // disables applying, recording and mask upload through KannAnwenden.
                HatSuperSource = stand != null;
                if (stand == null)
                {
                    Zustand = Localization.L("Dieser Mischer hat keinen SuperSource.");
                    return;
                }
                foreach (var zeile in Fenster)
                {
                    var box = stand.Boxes.FirstOrDefault(b => b.Index == zeile.Index);
                    if (box != null) zeile.VomMischer(box);
                }
                Zustand = Localization.L("%1$@ von %2$@ Fenstern an",
                    $"{stand.Boxes.Count(b => b.Enabled)}", $"{stand.Boxes.Count}");
                UebernimmGrafik(stand);
            }
            catch (AtemClientException ex) { Fehler = ex.Message; }
        }

        /// <summary>
        /// Baut die SuperSource-Wahl nach dem, was der Mischer meldet, und gibt den Stand der gewählten zurück —
        /// möglichst der bisher gewählten, sonst der ersten.
        /// </summary>
        private SuperSourceState? UebernimmAuswahl(IReadOnlyList<SuperSourceState> alle)
        {
            var vorher = GewaehlteSuperSource;
            // Prefers the SuperSource chosen before, matched by its index; falls back to the first
            // one reported, or null when the switcher reports none.
            var stand = (vorher == null ? null : alle.FirstOrDefault(q => q.Index == vorher.Stelle))
                        ?? alle.FirstOrDefault();
            _laedtWahl = true;
            try
            {
                // The list is only rebuilt when the reported indices differ, so a reload with the
                // same SuperSources keeps the existing items and the bound selection.
                if (!SuperSources.Select(w => w.Stelle).SequenceEqual(alle.Select(q => q.Index)))
                {
                    SuperSources.Clear();
                    foreach (var s in alle) SuperSources.Add(new SuperSourceWahl(s.Index, $"{s.Index + 1}"));
                }
                // First cannot fail here: stand comes from alle, and SuperSources now holds
                // exactly the indices of alle.
                GewaehlteSuperSource = stand == null ? null : SuperSources.First(w => w.Stelle == stand.Index);
            }
            finally { _laedtWahl = false; }
            OnPropertyChanged(nameof(ZeigtSuperSourceWahl));
            // Only when a previously chosen SuperSource has vanished and another one took its
            // place is the shown state discarded; on first load (vorher null) nothing is reset.
            if (vorher != null && vorher.Stelle != stand?.Index) SetzeStandZurueck();
            return stand;
        }

        /// <summary>Vergisst, was an der bisherigen SuperSource galt.</summary>
        private void SetzeStandZurueck()
        {
            _zieheAb = null;
            // Windows get the current switcher's sources again and lose selection, since their
            // shown state came from the previous SuperSource.
            foreach (var zeile in Fenster) { zeile.StelleUm(MischerQuellen); zeile.IstGewaehlt = false; }
            // Live is turned off so the next edit is not sent to the newly chosen SuperSource with
            // values of the old one.
            Live = false; Zustand = ""; Hinweis = null;
            Fehler = null; MaskenHinweis = null;
            _laedtGrafik = true;
            try { GrafikQuellen.Clear(); GrafikQuelle = null; GrafikVorn = false; }
            finally { _laedtGrafik = false; }
            OnPropertyChanged(nameof(GrafikHinweis));
        }

        /// <summary>Übernimmt die Grafik der SuperSource in die Auswahl, ohne sie zurückzuschicken.</summary>
        private void UebernimmGrafik(SuperSourceState stand)
        {
            _laedtGrafik = true;
            try
            {
                GrafikQuellen.Clear();
                GrafikQuellen.Add(new QuellenWahl(null, Localization.L("keine")));
                foreach (var eingang in SuperSourceGrafik.MoeglicheQuellen(AlsEingaenge()))
                    GrafikQuellen.Add(new QuellenWahl((int)eingang.Id, eingang.LongName));
                // Falls back to "keine" when the switcher's fill input is not among the sources
                // offered as art.
                GrafikQuelle = GrafikQuellen.FirstOrDefault(q => q.Nummer == stand.FillInputId) ?? GrafikQuellen[0];
                GrafikVorn = stand.ArtIsForeground;
            }
            finally { _laedtGrafik = false; }
            OnPropertyChanged(nameof(GrafikHinweis));
            OnPropertyChanged(nameof(OhneMediaPlayer));
            // The pool is fetched once after the first state load; later refreshes happen after a
            // mask upload.
            if (MediaPoolPlaetze.Count == 0) _ = LadeMediaPoolAsync();
        }

        /// <summary>Die Eingänge des Mischers in der Form, die die Grafikregeln erwarten.</summary>
        private IReadOnlyList<SwitcherInput> AlsEingaenge() =>
        [
            .. MischerQuellen.Select(q => new SwitcherInput
            {
                Id = q.Nummer, LongName = q.Name, ShortName = q.KurzName, PortType = q.PortArt,
            }),
        ];

        /// <summary>Schickt die gewählte Grafik zum Mischer, sofern sie nicht gerade von dort kommt.</summary>
        private void SetzeGrafik()
        {
            // Art that is being taken over from the switcher is not sent back, and nothing is sent
            // while not connected or without a SuperSource.
            if (_laedtGrafik || !KannAnwenden) return;
            // Without a chosen art source the fill is sent as 0.
            _ = SetzeGrafikAsync(GrafikQuelle?.Nummer ?? 0, GrafikVorn, _stelle);
        }

        /// <summary>Füllung, Stanze und Lage der Grafik gemeinsam zum Mischer.</summary>
        private async Task SetzeGrafikAsync(long fuellung, bool vorn, int stelle)
        {
            try
            {
                await Mischer.SetSuperSourceArtAsync(fuellung, SuperSourceGrafik.StanzeZu(fuellung, AlsEingaenge()), vorn, true, stelle);
                Fehler = null;
            }
            catch (AtemClientException ex) { Fehler = ex.Message; }
        }

        // --- Farben und Maske ---

        /// <summary>Die Form der Maske.</summary>
        [ObservableProperty]
        private MaskenformWahl? _gewaehlteMaskenform;

        /// <summary>Die Farbe hinter der Form, als <c>#RRGGBB</c>.</summary>
        [ObservableProperty]
        private string _flaechenfarbe = "#000000";


        /// <summary>Ob die Form einen Rand bekommt.</summary>
        [ObservableProperty]
        private bool _mitRahmen = true;

        /// <summary>Die Farbe des Randes, als <c>#RRGGBB</c>.</summary>
        [ObservableProperty]
        private string _rahmenfarbe = "#D9B34D";

        /// <summary>Wie gross die Form ist.</summary>
        [ObservableProperty]
        private double _maskengroesse = 78;

        /// <summary>Die Plätze im Media Pool des Mischers.</summary>
        public ObservableCollection<PlatzWahl> MediaPoolPlaetze { get; } = [];

        /// <summary>Der Platz, auf den die Maske geladen wird.</summary>
        [ObservableProperty]
        private PlatzWahl? _gewaehlterPlatz;

        /// <summary>Ob die Maske gerade geladen wird.</summary>
        [ObservableProperty]
        private bool _laedtMaske;

        partial void OnLaedtMaskeChanged(bool value) => OnPropertyChanged(nameof(KannMaskeLaden));

        /// <summary>Was nach dem Laden der Maske zu sagen ist; <c>null</c>, wenn nichts.</summary>
        [ObservableProperty]
        private string? _maskenHinweis;

        /// <summary>Die Vorschau der Maske.</summary>
        [ObservableProperty]
        private Bitmap? _maskenbild;

        /// <summary>Ob sich die Maske jetzt laden lässt.</summary>
        public bool KannMaskeLaden => KannAnwenden && MediaPoolPlaetze.Count > 0 && !LaedtMaske;

        /// <summary>Die Maske, wie sie gerade eingestellt ist.</summary>
        public Maskenentwurf AktuellerEntwurf
        {
            get => new()
            {
                Form       = GewaehlteMaskenform is { } f ? f.Wert : Maskenform.Herz,
                Flaeche    = Farbe.Lies(Flaechenfarbe) ?? Farbe.Schwarz,
                MitRahmen  = MitRahmen,
                Rahmenfarbe = Farbe.Lies(Rahmenfarbe) ?? new Farbe(0xD9, 0xB3, 0x4D),
                Groesse    = Maskengroesse,
            };
        }

        /// <summary>Neu ziehen, sobald irgendetwas an der Form und am Rand anders steht.</summary>
        partial void OnGewaehlteMaskenformChanged(MaskenformWahl? value) => ZeichneMaske();
        /// <summary>siehe <see cref="OnGewaehlteMaskenformChanged"/>.</summary>
        partial void OnFlaechenfarbeChanged(string value) => ZeichneMaske();
        /// <summary>siehe <see cref="OnGewaehlteMaskenformChanged"/>.</summary>
        partial void OnMitRahmenChanged(bool value) => ZeichneMaske();
        /// <summary>siehe <see cref="OnGewaehlteMaskenformChanged"/>.</summary>
        partial void OnRahmenfarbeChanged(string value) => ZeichneMaske();
        /// <summary>siehe <see cref="OnGewaehlteMaskenformChanged"/>.</summary>
        partial void OnMaskengroesseChanged(double value) => ZeichneMaske();

        private void ZeichneMaske() => Maskenbild = Maskenvorschau.AlsBitmap(Maskenvorschau.Zeichne(AktuellerEntwurf, 320));

        /// <summary>Wählt eine Deckfarbe fürs Innere; aufgerufen mit einem <c>#RRGGBB</c>.</summary>
        [RelayCommand]
        private void FlaecheFaerben(string? hex) { if (!string.IsNullOrWhiteSpace(hex)) Flaechenfarbe = hex!; }

        /// <summary>Wählt die Farbe des Randes; aufgerufen mit einem <c>#RRGGBB</c>.</summary>
        [RelayCommand]
        private void RahmenFaerben(string? hex) { if (!string.IsNullOrWhiteSpace(hex)) Rahmenfarbe = hex!; }

        /// <summary>Der Media Pool am Mischer, so wie er gerade ist — nach einem Upload neu zu holen.</summary>
        private async Task LadeMediaPoolAsync()
        {
            if (!MischerVerbunden) return;
            var quelle = _atem;
            try
            {
                var pool = await Mischer.FetchMediaPoolAsync();
                // Same guard as in LadeAsync: a pool list from the previous switcher would
                // otherwise fill the slot list of the new one.
                if (!ReferenceEquals(quelle, _atem)) return; // auf einen anderen Mischer umgestellt, während er antwortete
                // The earlier choice is kept by slot number; when it is gone or nothing was
                // chosen, the first slot is taken.
                var vorher = GewaehlterPlatz?.Nummer ?? 0;
                MediaPoolPlaetze.Clear();
                foreach (var slot in pool.Slots) MediaPoolPlaetze.Add(PlatzWahl.Aus(slot));
                // Möglichst der zuvor gewählte, sonst der erste.
                GewaehlterPlatz = MediaPoolPlaetze.FirstOrDefault(p => p.Nummer == vorher) ?? MediaPoolPlaetze.FirstOrDefault();
            }
            catch (AtemClientException)
            {
                // A failed fetch empties the list, which disables mask upload via KannMaskeLaden.
                MediaPoolPlaetze.Clear(); GewaehlterPlatz = null;
            }
            OnPropertyChanged(nameof(KannMaskeLaden));
        }

        [RelayCommand]
        private async Task MaskeLadenAsync()
        {
            if (!KannMaskeLaden) { return; }
            // Was jetzt gilt, vorab festhalten; nach dem Laden kann beides anders sein.
            var platz  = GewaehlterPlatz?.Nummer ?? 0;
            var entwurf = AktuellerEntwurf;
            var name = GewaehlteMaskenform?.Name ?? Localization.L("Herz");
            var stelle = _stelle;
            LaedtMaske = true; MaskenHinweis = null;
            try
            {
                // Das Bild gerade so groß, wie der Mischer es erwartet.
                var pool = await Mischer.FetchMediaPoolAsync();
                var still = Maskenwerk.Zeichne(entwurf, pool.FrameWidth, pool.FrameHeight);
                if (still == null) { Fehler = Localization.L("Die Maske ließ sich nicht zeichnen."); return; }

                // Der erste Media Player trägt die Maske.
                var spieler = AlsEingaenge().Where(q => q.PortType == SwitcherPortType.MediaPlayerFill)
                                            .OrderBy(q => q.Id).Select(q => (long?)q.Id).FirstOrDefault();
                if (spieler is null) { Fehler = Localization.L("Diesen Media Player gibt es an diesem Mischer nicht."); return; }

                // Erst das Bild auf den Pool laden, DANN den Spieler darauf zeigen, DANN sichtbar machen —
                // in Folge, weil jeder Schritt auf dem vorigen aufbaut.
                await Mischer.UploadStillAsync(platz, name, still);
                // The player is addressed by index 0 here, while the art fill uses the Id of the
                // lowest MediaPlayerFill input; both are meant to be the first media player.
                await Mischer.SetMediaPlayerStillAsync(0, platz);
                await SetzeGrafikAsync(spieler.Value, true, stelle);
                // SetzeGrafikAsync swallows AtemClientException into Fehler instead of throwing,
                // so Fehler is the only sign the last step failed; the still is then already in
                // the pool.
                if (Fehler != null) return; // der Upload ging, die Grafik nicht

                // Der Platz gehört der geantworteten Stelle, nicht der gerade gewählten.
                if (stelle != _stelle) { await LadeMediaPoolAsync(); return; }

                // Die Grafik zeigt jetzt diesen Spieler — zeigt sie dann auch so in der Auswahl.
                _laedtGrafik = true;
                try
                {
                    // If the player is not among the offered art sources, the previous choice
                    // stays rather than becoming null.
                    GrafikQuelle = GrafikQuellen.FirstOrDefault(q => q.Nummer == spieler) ?? GrafikQuelle;
                    GrafikVorn = true;
                }
                finally { _laedtGrafik = false; }
                OnPropertyChanged(nameof(GrafikHinweis));

                // The slot is zero-based on the switcher and shown one-based, so slot 0 reads as
                // "Platz 1".
                MaskenHinweis = Localization.L("Die Maske liegt auf Platz %@ und vor den Fenstern.", $"{platz + 1}");
                await LadeMediaPoolAsync();
            }
            catch (AtemClientException ex) { Fehler = ex.Message; }
            finally { LaedtMaske = false; }
        }

        // --- Anwenden ---

        /// <summary>Schickt die Fenster nur, wenn Live an ist.</summary>
        private Task WennLiveAsync() => Live ? SchickeAsync() : Task.CompletedTask;

        /// <summary>Schickt die Fenster der Anzeige zum Mischer.</summary>
        private async Task SchickeAsync()
        {
            try
            {
                // No background source is given, so the art stays as it is.
                await Mischer.ApplySuperSourceBoxesAsync([.. Fenster.Select(f => f.AlsWunsch())], null, _stelle);
                Zustand = Localization.L("%1$@ von %2$@ Fenstern an",
                    $"{Fenster.Count(f => f.An)}", $"{Fenster.Count}");
                Fehler = null;
            }
            catch (AtemClientException ex) { Fehler = ex.Message; }
        }

        [RelayCommand]
        private async Task JetztAnwendenAsync()
        {
            if (!KannAnwenden) return;
            await SchickeAsync();
            // Fehler is set by SchickeAsync on failure, so the note only appears after a
            // successful send.
            if (Fehler == null) Hinweis = Localization.L("Layout liegt am Mischer.");
        }

        [RelayCommand]
        private async Task ZuruecksetzenAsync()
        {
            foreach (var zeile in Fenster)
            {
                var startbox = StartLayout.FirstOrDefault(b => b.Index == zeile.Index);
                if (startbox != null) zeile.Uebernimm(startbox);
            }
            Hinweis = null;
            // The reset layout goes to the switcher only in live mode.
            await WennLiveAsync();
        }

        /// <summary>
        /// Sichert die Fenster der Anzeige als ATEM-Macro-XML.
        /// </summary>
        [RelayCommand]
        private async Task AlsMacroXmlSichernAsync()
        {
            try
            {
                var boxen = new List<SuperSourceBox>();
                boxen.AddRange(Fenster.Select(f => f.AlsKasten()));
                var xml = SuperSourceMacroXml.Text(boxen, "SuperSource-Layout");
                var pfad = await Dateiauswahl.SichereTextAsync(
                    Localization.L("Layout als ATEM-Macro sichern"), "SuperSource-Layout.xml", "xml", xml);
                Hinweis = pfad == null ? null : Localization.L("Gesichert: %@", pfad);
            }
            catch (Exception ex) { Hinweis = null; Fehler = Localization.L("Konnte nicht sichern: %@", ex.Message); }
        }

        [RelayCommand]
        private async Task VorlageAnwendenAsync()
        {
            var kachel = GewaehlteKachel;
            if (kachel == null) return;
            var belegung = AktuelleBelegung(kachel.Layout);
            // In die Fenster der Anzeige zuerst — das ist, was gesehen wird.
            foreach (var zeile in Fenster)
            {
                var k = kachel.Layout.Boxes.FirstOrDefault(b => b.Index == zeile.Index);
                if (k != null) zeile.Uebernimm(k);
                if (belegung.Fenster.TryGetValue(zeile.Index, out var nummer))
                    zeile.Quelle = zeile.MoeglicheQuellen.FirstOrDefault(q => q.Nummer == nummer) ?? zeile.Quelle;
            }
            try
            {
                // Abmessung, Schnittrahmen und (wo das Layout eine nennt) die Quelle je Fenster.
                var wuensche = WuenscheAus(kachel.Layout, belegung);
                // Quelle des Hintergrundfeldes; ohne den wird keine mitgegeben, und die Grafik bleibt, wie sie ist.
                await Mischer.ApplySuperSourceBoxesAsync([.. wuensche],
                    belegung.Hintergrund is int n ? n : null, _stelle);
                Zustand = Localization.L("%1$@ von %2$@ Fenstern an",
                    $"{Fenster.Count(f => f.An)}", $"{Fenster.Count}");
                Fehler = null;
            }
            catch (AtemClientException ex) { Fehler = ex.Message; }
        }

        /// <summary>Je Fenster der Vorlage der Wunsch, dazu die Quelle aus der Belegung — sonst keine.</summary>
        private static IEnumerable<SuperSourceBoxSpec> WuenscheAus(PresetLayout vorlage, QuellenBelegung belegung) =>
            vorlage.Boxes.Select(k => AlsWunsch(k) with
            {
                InputId = belegung.Fenster.TryGetValue(k.Index, out var n) ? n : null,
            });

        /// <summary>Zeichnet die gewählte Vorlage samt ihren Bewegungen als Macro am Mischer auf.</summary>
        [RelayCommand]
        private async Task AlsMacroAufzeichnenAsync()
        {
            var kachel = GewaehlteKachel;
            if (kachel == null) return;
            var belegung = AktuelleBelegung(kachel.Layout);
            try
            {
                var schritte = new List<SuperSourceRecordingStep>();
                // Erst die Anfahrt, dann jeder Schritt der Bewegungen einzeln.
                schritte.Add(new SuperSourceRecordingStep
                {
                    Boxes = new List<SuperSourceBoxSpec>(WuenscheAus(kachel.Layout, belegung)),
                    PauseFrames = 0,
                });
                // Wo die Fenster nach dem jeweils letzten Schritt liegen.
                var jetzt = kachel.Layout.Boxes.ToDictionary(b => b.Index);
                // Templates without movements record only the opening step.
                foreach (var macro in kachel.Layout.Macros ?? Array.Empty<SuperSourceMacro>())
                    foreach (var schritt in macro.Steps)
                    {
                        var boxen = new List<SuperSourceBoxSpec>();
                        foreach (var aenderung in schritt.Changes)
                        {
                            // A change for a window index the template does not have is ignored.
                            if (!jetzt.TryGetValue(aenderung.Index, out var kasten)) continue;
                            var neu = aenderung.Applied(kasten);
                            jetzt[aenderung.Index] = neu;
                            boxen.Add(AlsWunsch(neu));
                        }
                        schritte.Add(new SuperSourceRecordingStep
                        {
                            Boxes = boxen,
                            PauseFrames = (uint)Math.Max(schritt.PauseFrames, 0),
                        });
                    }
                // MacroPlatz is shown one-based while the switcher counts from 0; MacroPlatz 1
                // records to slot 0, and 0 would wrap to uint.MaxValue.
                await Mischer.RecordSuperSourceMacroAsync(MacroPlatz - 1, kachel.Layout.Id, "aus ATEMcontrol", _stelle, schritte);
                // Den Mischer neu lesen, damit die Macros-Seite das neue Macro zeigt.
                await _atem.LadeNeuAsync();
                Zustand = Localization.L("Als Macro %@ aufgezeichnet", $"{MacroPlatz}");
                Fehler = null;
            }
            catch (AtemClientException ex) { Fehler = ex.Message; }
        }

        /// <summary>Je Fenster alles, was die Galerie und die Anwendung wissen wollen; die Quelle bleibt offen.</summary>
        private static SuperSourceBoxSpec AlsWunsch(SuperSourceBox b) => new()
        {
            Index       = b.Index,
            Enabled     = b.IsEnabled,
            Size        = b.Size,
            PositionX   = b.X,
            PositionY   = b.Y,
            Cropped     = b.IsCropped,
            CropLeft    = b.CropLeft,
            CropRight   = b.CropRight,
            CropTop     = b.CropTop,
            CropBottom  = b.CropBottom,
        };
    }
}
