using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.SuperSource;
using static ATEMcontrol.Kern.Sprache.Localization;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Die Multiview-Seite des Geräts: ein Reiter je Multiview des Mischers, die
/// Aufteilung des gewählten Multiviews in Viertel und die Einstellungen jedes
/// Fensters (Quelle, Bildrandmarkierung, Namen, Pegel, Rand), die an den
/// Mischer geschrieben werden, sobald man sie ändert.
/// Beim Umschalten auf ein anderes Gerät (<see cref="AufGeraetUmstellen"/>)
/// kommt die Seite zurück auf das erste Multiview.
/// </summary>
public partial class MultiviewSeiteModell : ObservableObject
{
    /// <summary>Nummer des gewählten Multiviews.</summary>
    [ObservableProperty]
    private int _gewaehlt;

    /// <summary>Das Gerät, dessen Mischer die Seite zeigt.</summary>
    private AtemSeiteModell? _atem;

    /// <summary>Ein Reiter je Multiview des Mischers.</summary>
    public ObservableCollection<MultiviewReiter> Reiter { get; } = [];

    /// <summary>Die Viertel der gewählten Aufteilung, mit den Zeilen ihrer Fenster.</summary>
    public ObservableCollection<MultiviewViertel> Viertel { get; } = [];

    /// <summary>Die vier Schalter, mit denen ein Viertel umgeschaltet wird.</summary>
    public ObservableCollection<ViertelSchalter> Vierfeld { get; } = [];

    /// <summary>Die letzte Fehlermeldung des Mischers, oder <c>null</c>.</summary>
    [ObservableProperty]
    private string? _fehler;

    /// <summary>Die vom Mischer gelesenen Multiviews.</summary>
    private IReadOnlyList<MultiviewStand> _staende = [];

    /// <summary>Die Quellen des Mischers — leer, solange kein Gerät gewählt ist.</summary>
    private ObservableCollection<QuellenZeile> MischerQuellen => _atem?.Quellen ?? _keineQuellen;

    /// <summary>Leere Quellenliste, solange kein Gerät gewählt ist.</summary>
    private readonly ObservableCollection<QuellenZeile> _keineQuellen = [];

    /// <summary>
    /// Every switcher call goes through this. With no device it throws the client exception, which
    /// the callers' catch blocks turn into Fehler.
    /// </summary>
    private IAtemClient Mischer => _atem?.Verbindung ?? throw AtemClientException.NotConnected();

    /// <summary>Ob das jeweilige Viertel in kleine Fenster geteilt ist.</summary>
    [ObservableProperty]
    private bool _viertelObenLinksKlein;

    /// <summary>
    /// Top right quarter split into small windows.
    /// </summary>
    [ObservableProperty]
    private bool _viertelObenRechtsKlein;

    /// <summary>
    /// Bottom left quarter split into small windows.
    /// </summary>
    [ObservableProperty]
    private bool _viertelUntenLinksKlein;

    /// <summary>
    /// Bottom right quarter split into small windows.
    /// </summary>
    [ObservableProperty]
    private bool _viertelUntenRechtsKlein;

    /// <summary>
    /// Whether program and preview swap places in the multiview. Changing it writes to the
    /// switcher.
    /// </summary>
    [ObservableProperty]
    private bool _programmVorschauGetauscht;

    /// <summary>Ob das Gerät verbunden ist.</summary>
    public bool Verbunden => _atem?.Verbunden == true;

    /// <summary>Ob der gewählte Mischer Multiviews hat.</summary>
    public bool HatMultiview => _staende.Count > 0;

    /// <summary>
    /// Tabs are shown only when there are at least two multiviews.
    /// </summary>
    public bool ZeigtReiter => _staende.Count > 1;

    /// <summary>
    /// The layout is shown only when connected and the switcher has a multiview.
    /// </summary>
    public bool ZeigtBildschirm => Verbunden && HatMultiview;

    /// <summary>Hinweis, wenn der Mischer kein Multiview hat.</summary>
    public bool ZeigtKeinMultiview => Verbunden && !HatMultiview;

    /// <summary>Der Name der Aufteilung des gewählten Multiviews.</summary>
    public string Aufteilungsname => Stand?.Aufteilung.Name ?? "";

    /// <summary>Ob der gewählte Mischer die Aufteilung ändern kann.</summary>
    public bool KannAufteilungAendern => Stand?.KannAufteilungAendern == true;

    /// <summary>Ob der gewählte Mischer die Viertel einzeln umschalten lässt.</summary>
    public bool KannViertelFrei => Stand?.KannViertelFrei == true;

    /// <summary>
    /// Ob die Leiste der benannten Aufteilungen gezeigt wird: nur, wenn die
    /// Aufteilung änderbar ist, die Viertel aber nicht einzeln.
    /// </summary>
    public bool ZeigtBenannteAufteilungen => KannAufteilungAendern && !KannViertelFrei;

    /// <summary>Ob der Mischer Pegelanzeigen in den Fenstern hat.</summary>
    public bool KannPegel => Stand?.KannPegel == true;

    /// <summary>Ob der Mischer die Namenseinblendungen ändern lässt.</summary>
    public bool KannEinblendungen => Stand?.KannEinblendungenAendern == true;

    /// <summary>Ob der Mischer Bildrand-Markierungen hat.</summary>
    public bool KannMarkierungen => Stand?.KannBildrandmarkierungen == true;

    /// <summary>Ob der Mischer das Tauschen von Programm und Vorschau kennt.</summary>
    public bool KannTauschen => Stand?.KannProgrammVorschauTauschen == true;

    /// <summary>Die benannten Aufteilungen für die Leiste.</summary>
    public IReadOnlyList<AufteilungWahl> BenannteAufteilungen { get; } =
        [.. Multiviewaufteilung.Benannte.Select(a => new AufteilungWahl(a, a.Name))];

    /// <summary>Der Stand des gewählten Multiviews.</summary>
    private MultiviewStand? Stand =>
        Gewaehlt >= 0 && Gewaehlt < _staende.Count ? _staende[Gewaehlt] : null;

    /// <summary>
    /// True while BaueBildschirm sets bound properties. Change handlers must not send anything
    /// while it is set.
    /// </summary>
    private bool _laedt;

    /// <summary>
    /// With no device, the page stays empty until AufGeraetUmstellen is called.
    /// </summary>
    public MultiviewSeiteModell(AtemSeiteModell? atem = null)
    {
        _atem = atem;
        if (_atem is not null) _atem.PropertyChanged += AtemHatSichGeaendert;
    }

    /// <summary>
    /// Keeps the page in step with the device's connection.
    /// </summary>
    private void AtemHatSichGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only connection changes matter. Other properties of the device page are ignored.
        if (e.PropertyName != nameof(AtemSeiteModell.Verbunden)) return;
        MeldeAbhaengige();
        // On connect, load the multiviews. On disconnect, clear the page so it shows no stale
        // state.
        if (_atem?.Verbunden == true)
        {
            _ = LadeAsync();
        }
        else
        {
            Leere();
        }
    }

    /// <summary>
    /// Stellt die Seite auf ein anderes Gerät um: die alte Verdrahtung lösen,
    /// die neue einbinden und zurück auf das erste Multiview.
    /// </summary>
    public void AufGeraetUmstellen(AtemSeiteModell? neu)
    {
        // Re-selecting the same device keeps the selection and avoids a needless reload.
        if (ReferenceEquals(neu, _atem)) return;
        // Unsubscribe from the old device so its connection changes no longer reach this page.
        if (_atem is not null) _atem.PropertyChanged -= AtemHatSichGeaendert;
        _atem = neu;
        if (_atem is not null) _atem.PropertyChanged += AtemHatSichGeaendert;
        Leere();
        Gewaehlt = 0;
        Fehler = null;
        if (_atem?.Verbunden == true) _ = LadeAsync();
    }

    /// <summary>
    /// Only hides the message. Nothing is sent and nothing is reloaded.
    /// </summary>
    [RelayCommand]
    private void FehlerSchliessen() => Fehler = null;

    /// <summary>
    /// Liest die Multiviews und ihre Aufteilung aus dem Gerät und
    /// baut die Platte.
    /// </summary>
    public async Task LadeAsync()
    {
        // Ohne Verbindung keine Anfrage.
        if (_atem?.Verbunden != true) { Leere(); return; }
        var betrachtet = _atem;
        try
        {
            var staende = await Mischer.FetchMultiviewsAsync().ConfigureAwait(true);
            // The device may have been switched while the fetch was awaited. Its result then
            // belongs to the old device and is dropped, so it never overwrites the new device's
            // page.
            if (!ReferenceEquals(betrachtet, _atem)) return;   // Gerätewechsel während Ladens
            _staende = staende;
            Fehler = null;
        }
        catch (AtemClientException ex)
        {
            // Same rule for errors: a failure from the previous device must not clear the current
            // page or show its message.
            if (!ReferenceEquals(betrachtet, _atem)) return;
            _staende = [];
            Fehler = ex.Message;
        }
        // A new device may have fewer multiviews than the current index. Falling back to 0 keeps
        // Stand from being null while views still exist.
        if (Gewaehlt >= _staende.Count) Gewaehlt = 0;
        Reiter.Clear();
        foreach (var stand in _staende)
            Reiter.Add(new MultiviewReiter(stand.Nummer, stand.Name, ReiterWaehlenCommand)
            { IstGewaehlt = stand.Nummer == Gewaehlt });
        BaueBildschirm();
        MeldeAbhaengige();
    }

    /// <summary>
    /// Empties the page but leaves Gewaehlt and Fehler as they are.
    /// </summary>
    private void Leere()
    {
        _staende = [];
        Reiter.Clear();
        Viertel.Clear();
        Vierfeld.Clear();
        MeldeAbhaengige();
    }

    /// <summary>
    /// Baut die Viertelschalter, die Auswahl der Aufteilung und die Viertel
    /// mit den Zeilen ihrer Fenster aus dem gewählten Stand.
    /// </summary>
    private void BaueBildschirm()
    {
        Viertel.Clear();
        Vierfeld.Clear();
        if (Stand is not { } stand) return;
        // These codes must match the ones parsed in ViertelUmschaltenAsync.
        foreach (var (wo, oben, links) in new[] { ("ol", true, true), ("or", true, false), ("ul", false, true), ("ur", false, false) })
            Vierfeld.Add(new ViertelSchalter(wo, stand.Aufteilung.IstKlein(oben, links), ViertelUmschaltenCommand));
        // Setting the bound properties below fires their change handlers. While this flag is set,
        // those handlers return early, so rebuilding the page from the switcher's state never
        // writes that state back to the switcher.
        _laedt = true;
        try
        {
            GewaehlteAufteilung = BenannteAufteilungen
                .FirstOrDefault(a => a.Wert == stand.Aufteilung);
            ViertelObenLinksKlein = stand.Aufteilung.IstKlein(true, true);
            ViertelObenRechtsKlein = stand.Aufteilung.IstKlein(true, false);
            ViertelUntenLinksKlein = stand.Aufteilung.IstKlein(false, true);
            ViertelUntenRechtsKlein = stand.Aufteilung.IstKlein(false, false);
            ProgrammVorschauGetauscht = stand.ProgrammVorschauGetauscht;
            Randfarbe = AlsHex(stand.Randfarbe);
        }
        finally { _laedt = false; }
        // Exactly 16 windows are treated as four quarters, each filled with the window numbers of
        // that quarter. Any other count cannot be mapped that way.
        if (stand.Fenster.Count == 16)
        {
            foreach (var (oben, links) in new[] { (true, true), (true, false), (false, true), (false, false) })
            {
                var klein = stand.Aufteilung.IstKlein(oben, links);
                var zeilen = Multiviewaufteilung.Fensternummern(oben, links)
                    .Select(n => stand.Fenster.FirstOrDefault(f => f.Nummer == n))
                    .Where(f => f is not null)
                    .Select(f => Zeile(f!, stand, istGross: !klein))
                    .ToList();
                Viertel.Add(new MultiviewViertel(klein, zeilen));
            }
        }
        else
        {
            // Sonst bekommt jedes Fenster ein eigenes kleines Viertel.
            foreach (var f in stand.Fenster)
                Viertel.Add(new MultiviewViertel(istKlein: true, [Zeile(f, stand, istGross: false)]));
        }
    }

    /// <summary>Die Zeile eines Multiview-Fensters auf der Platte.</summary>
    private MultiviewFensterZeile Zeile(MultiviewFenster fenster, MultiviewStand stand,
        bool istGross)
    {
        // Each row gets its own copy of the source list.
        var quellen = MischerQuellen.Select(q => new QuellenWahl((int)q.Nummer, q.Name)).ToList();
        // A source the list doesn't know is shown by its number, so the row never stays blank.
        var gewaehlt = MischerQuellen.FirstOrDefault(q => q.Nummer == fenster.QuelleId)?.Name
            ?? L("Eingang %@", $"{fenster.QuelleId}");
        return new MultiviewFensterZeile(fenster, stand, istGross, quellen, gewaehlt, Geaendert);
    }

    /// <summary>Schickt die geänderte Einstellung des Fensters an den Mischer und lädt die Seite neu.</summary>
    private async void Geaendert(MultiviewFensterZeile zeile)
    {
        // Rows fire this while the page is being built, and also when no multiview is selected.
        // Neither case is a user edit, so nothing is sent.
        if (_laedt || Stand is not { } stand) return;
        try
        {
            switch (zeile.Zuletzt)
            {
                case MultiviewFensterZeile.Feld.Quelle:
                    if (zeile.Quelle is { } quelle)
                        await Mischer.SetMultiviewWindowSourceAsync(Gewaehlt, zeile.Nummer, quelle.Nummer ?? 0);
                    break;
                case MultiviewFensterZeile.Feld.Markierung:
                    if (zeile.Markierung is { } markierung)
                        await Mischer.SetMultiviewWindowSafeAreaTypeAsync(Gewaehlt, zeile.Nummer, markierung.Wert);
                    break;
                case MultiviewFensterZeile.Feld.Namen:
                case MultiviewFensterZeile.Feld.Pegel:
                    var fenster = stand.Fenster.FirstOrDefault(f => f.Nummer == zeile.Nummer);
                    // The switcher sets all three overlays in one call. The safe-area flag comes
                    // from the last read state, so changing names or meters leaves it as it was.
                    await Mischer.SetMultiviewWindowOverlaysAsync(Gewaehlt, zeile.Nummer,
                        fenster?.ZeigtBildrandmarkierungen == true, zeile.ZeigtPegel, zeile.ZeigtNamen);
                    break;
            }
            Fehler = null;
        }
        catch (AtemClientException ex)
        {
            Fehler = ex.Message;
        }
        // Reload even after an error, so the row shows what the switcher really holds, not the
        // rejected edit.
        await LadeUndBehalteFehlerAsync();
    }

    /// <summary>Wählt ein Multiview an.</summary>
    [RelayCommand]
    private void ReiterWaehlen(int nummer)
    {
        Gewaehlt = nummer;
    }

    /// <summary>
    /// Switching tabs rebuilds the page from the already-read state without a new fetch.
    /// </summary>
    partial void OnGewaehltChanged(int value)
    {
        MerkeGewaehltenReiter();
        BaueBildschirm();
        MeldeAbhaengige();
    }

    /// <summary>Hebt das gewählte Multiview in der Reihe der Reiter hervor.</summary>
    private void MerkeGewaehltenReiter()
    {
        foreach (var reiter in Reiter) reiter.IstGewaehlt = reiter.Nummer == Gewaehlt;
    }

    /// <summary>Schaltet ein Viertel um und schreibt die neue Aufteilung an den Mischer.</summary>
    [RelayCommand]
    private Task ViertelUmschaltenAsync(string wo)
    {
        // Fixed layouts ignore the quarter buttons.
        if (Stand is not { KannAufteilungAendern: true } stand) return Task.CompletedTask;
        // The codes "ol", "or", "ul" and "ur" are the ones given to the buttons in BaueBildschirm.
        var oben = wo is "ol" or "or";
        var links = wo is "ol" or "ul";
        return SchickeAsync(() => Mischer.SetMultiviewStyleAsync(Gewaehlt,
            stand.Aufteilung.Umgeschaltet(oben, links)));
    }

    /// <summary>Die Namenseinblenden aller Fenster der gewählten Aufteilung schalten.</summary>
    [RelayCommand]
    private Task AlleNamenAsync() => FuerAlleAsync(namen: !AlleNamenAn);

    /// <summary>Die Pegelanzeigen aller Fenster der gewählten Aufteilung schalten.</summary>
    [RelayCommand]
    private Task AllePegelAsync() => FuerAlleAsync(pegel: !AllePegelAn);

    /// <summary>Die Bildrand-Markierungen aller Fenster der gewählten Aufteilung schalten.</summary>
    [RelayCommand]
    private Task AlleMarkierungenAsync() => FuerAlleAsync(markierungen: !AlleMarkierungenAn);

    /// <summary>
    /// Die Umrandung aller Fenster der gewählten Aufteilung schalten: an,
    /// solange nicht alle Fenster sie zeigen, sonst aus.
    /// </summary>
    [RelayCommand]
    private async Task AlleRaenderAsync()
    {
        if (Stand is not { } stand) return;
        // The target is fixed once, before the loop. The state read by AlleRaenderAn does not
        // change until LadeAsync runs.
        var an = !AlleRaenderAn;
        try
        {
            foreach (var fenster in stand.Fenster)
                await Mischer.SetMultiviewWindowBorderAsync(Gewaehlt, fenster.Nummer, an);
            Fehler = null;
        }
        catch (AtemClientException ex)
        {
            Fehler = ex.Message;
        }
        await LadeUndBehalteFehlerAsync();
    }

    /// <summary>
    /// Only windows that can show names are counted. If none can, All on an empty set is true, so
    /// the button reads "Alle aus".
    /// </summary>
    private bool AlleNamenAn => Stand is { } stand
        && stand.Fenster.Where(f => f.KannNamen).All(f => f.ZeigtNamen);

    private bool AllePegelAn => Stand is { } stand
        && stand.Fenster.Where(f => f.KannPegel).All(f => f.ZeigtPegel);

    private bool AlleMarkierungenAn => Stand is { } stand
        && stand.Fenster.Where(f => f.KannBildrandmarkierungen).All(f => f.ZeigtBildrandmarkierungen);

    /// <summary>
    /// Every window counts here. With no windows the result is true.
    /// </summary>
    private bool AlleRaenderAn => Stand is { } stand
        && stand.Fenster.All(f => f.ZeigtRand);

    /// <summary>
    /// Setzt die angegebenen Anzeigen an allen Fenstern der gewählten
    /// Aufteilung; nicht angegebene bleiben, wie sie sind.
    /// </summary>
    private async Task FuerAlleAsync(bool? namen = null, bool? pegel = null, bool? markierungen = null)
    {
        if (Stand is not { } stand) return;
        try
        {
            // Windows are written one by one. If one fails, the rest are skipped, and the reload
            // shows the partial result.
            foreach (var fenster in stand.Fenster)
                await Mischer.SetMultiviewWindowOverlaysAsync(Gewaehlt, fenster.Nummer,
                    markierungen ?? fenster.ZeigtBildrandmarkierungen,
                    pegel ?? fenster.ZeigtPegel,
                    namen ?? fenster.ZeigtNamen);
            Fehler = null;
        }
        catch (AtemClientException ex)
        {
            Fehler = ex.Message;
        }
        await LadeUndBehalteFehlerAsync();
    }

    /// <summary>
    /// Ändert das Tauschen der Ansichten, sobald der Schalter umgelegt wird.
    /// </summary>
    partial void OnProgrammVorschauGetauschtChanged(bool value)
    {
        // The value set while building the page is not sent back.
        if (_laedt) return;
        _ = SchickeAsync(() => Mischer.SetMultiviewProgramPreviewSwappedAsync(Gewaehlt, value));
    }

    /// <summary>Die Randfarbe des gewählten Multiviews (<c>#RRGGBB</c>).</summary>
    [ObservableProperty]
    private string _randfarbe = "#FFFFFF";

    /// <summary>
    /// Schreibt die Randfarbe an den Mischer, sobald sie sich als Farbe lesen
    /// lässt; die Deckkraft bleibt die des Stands.
    /// </summary>
    partial void OnRandfarbeChanged(string value)
    {
        if (_laedt) return;
        // Text that cannot be read as a colour, such as a half-typed value, is ignored until it
        // becomes valid.
        if (Farbe.Lies(value) is not { } farbe) return;
        // Only RGB comes from the text. Alpha keeps the value read from the switcher, or 1.0 if no
        // multiview is selected.
        _ = SchickeAsync(() => Mischer.SetMultiviewBorderColorAsync(Gewaehlt,
            new Randfarbe(farbe.R / 255.0, farbe.G / 255.0, farbe.B / 255.0,
                Stand?.Randfarbe.Alpha ?? 1.0)));
    }

    /// <summary>Die in der Leiste gewählte benannte Aufteilung.</summary>
    [ObservableProperty]
    private AufteilungWahl? _gewaehlteAufteilung;

    /// <summary>Ändert die Bildschirmaufteilung, sobald die Leiste geschaltet wird.</summary>
    partial void OnGewaehlteAufteilungChanged(AufteilungWahl? value)
    {
        // A null value, such as a style that is not in the bar, sends nothing.
        if (_laedt || value is null) return;
        _ = SchickeAsync(() => Mischer.SetMultiviewStyleAsync(Gewaehlt, value.Wert));
    }

    /// <summary>Schickt einen Befehl an den Mischer und lädt den Stand neu.</summary>
    private async Task SchickeAsync(Func<Task> was)
    {
        try
        {
            await was();
            Fehler = null;
        }
        catch (AtemClientException ex)
        {
            Fehler = ex.Message;
        }
        await LadeUndBehalteFehlerAsync();
    }

    /// <summary>Lädt neu und behält die Meldung des Befehls, wenn das Laden selbst keine bringt.</summary>
    private async Task LadeUndBehalteFehlerAsync()
    {
        var fehler = Fehler;
        var atem = _atem;
        await LadeAsync();
        if (ReferenceEquals(atem, _atem)) Fehler ??= fehler;
    }

    /// <summary>Die Beschriftungen der Alle-Knöpfe.</summary>
    public string NamenKnopf => AlleNamenAn ? L("Alle aus") : L("Alle ein");
    /// <summary>
    /// Each label names the action the button will perform, not the current state.
    /// </summary>
    public string PegelKnopf => AllePegelAn ? L("Alle aus") : L("Alle ein");
    public string MarkierungenKnopf => AlleMarkierungenAn ? L("Alle aus") : L("Alle ein");
    public string RaenderKnopf => AlleRaenderAn ? L("Alle aus") : L("Alle ein");

    /// <summary>Die Farbe als <c>#RRGGBB</c>-Text.</summary>
    private static string AlsHex(Randfarbe farbe)
    {
        // Clamp to 0..1 before scaling. Example: 0.5 × 255 = 127.5, which rounds to 128 and gives
        // "80".
        static int Stufe(double wert) => (int)Math.Round(Math.Clamp(wert, 0, 1) * 255);
        return $"#{Stufe(farbe.Rot):X2}{Stufe(farbe.Gruen):X2}{Stufe(farbe.Blau):X2}";
    }

    /// <summary>Meldet die Eigenschaften an, die von der Verbindung, dem Stand
    /// und den verfügbaren Funktionen abhängen.</summary>
    private void MeldeAbhaengige()
    {
        OnPropertyChanged(nameof(Verbunden));
        OnPropertyChanged(nameof(HatMultiview));
        OnPropertyChanged(nameof(ZeigtReiter));
        OnPropertyChanged(nameof(ZeigtBildschirm));
        OnPropertyChanged(nameof(ZeigtKeinMultiview));
        OnPropertyChanged(nameof(Aufteilungsname));
        OnPropertyChanged(nameof(KannAufteilungAendern));
        OnPropertyChanged(nameof(KannViertelFrei));
        OnPropertyChanged(nameof(ZeigtBenannteAufteilungen));
        OnPropertyChanged(nameof(KannPegel));
        OnPropertyChanged(nameof(KannEinblendungen));
        OnPropertyChanged(nameof(KannMarkierungen));
        OnPropertyChanged(nameof(KannTauschen));
        OnPropertyChanged(nameof(NamenKnopf));
        OnPropertyChanged(nameof(PegelKnopf));
        OnPropertyChanged(nameof(MarkierungenKnopf));
        OnPropertyChanged(nameof(RaenderKnopf));
    }
}
