using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ATEMcontrol.Kern.Einstellungen;
using ATEMcontrol.Kern.Sprache;
using ATEMcontrol.Kern.Videohub;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Der Schreibtisch: seine Einstellungen, seine Anzeige und seine Verkabelung.
///
/// Die Anzeige rechnet sich aus dem Stand des angeschlossenen Videohubs und der
/// Verkabelungskarte, die hier gepflegt und gemerkt wird.
/// </summary>
public partial class SchreibtischModell : ObservableObject
{
    /// <summary>
    /// Receives a fresh, cleaned settings object on every change of scale, opacity, position,
    /// switch state or wiring; null means nothing is persisted.
    /// </summary>
    private readonly Action<SchreibtischEinstellungen>? _merken;

    /// <summary>
    /// Kommt die Änderung aus dem Gerät oder aus der Oberfläche?
    ///
    /// Gerade füllen wir die Karte neu — dann ist jede Änderung der Zeilen unser
    /// eigenes Werk. Wir rechnen nicht neu und schreiben nichts zurück.
    /// </summary>
    private bool _fuellt;

    private VideohubSeiteModell? _hub;
    private ISchreibtischFenster? _fenster;
    private Func<SchreibtischModell, ISchreibtischFenster>? _fensterBauen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SkalierungText))]
    [NotifyPropertyChangedFor(nameof(SchriftGroesse))]
    private double _skalierung;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeckkraftText))]
    private double _deckkraft;

    [ObservableProperty]
    private bool _eingeschaltet;

    [ObservableProperty]
    private int _x;

    [ObservableProperty]
    private int _y;

    /// <summary>Warum das Fenster nicht aufging — ohne Fenster merkt es sonst niemand.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HatFehler))]
    private string? _fehler;

    /// <summary>Die Zeilen der Anzeige.</summary>
    public ObservableCollection<SchreibtischZeile> Zeilen { get; } = [];

    /// <summary>Die Verkabelungskarte — eine Zeile je Ausgang.</summary>
    public ObservableCollection<VerkabelungsZeile> Verkabelung { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KeineVerbindung))]
    private bool _verbunden;

    /// <summary>Warum die Anzeige leer bleibt — ohne Grund steht da nur leere Fläche.</summary>
    public SchreibtischLeerGrund? LeerGrund { get; private set; } = SchreibtischLeerGrund.KeinGeraet;

    /// <summary>Ob der Satz zum Grund gezeigt wird.</summary>
    public bool ZeigtHinweis => LeerGrund is not null;

    public bool HatFehler => !string.IsNullOrEmpty(Fehler);
    public bool HatZeilen => Zeilen.Count > 0;

    /// <summary>
    /// Der eine Satz unter der leeren Anzeige, passend zum Grund.
    /// </summary>
    public string HinweisText => LeerGrund switch
    {
        SchreibtischLeerGrund.KeinGeraet => Localization.L("Noch kein Videohub angelegt."),
        SchreibtischLeerGrund.NichtVerbunden => Localization.L("Nicht verbunden"),
        SchreibtischLeerGrund.NichtsZuZeigen => Localization.L("Verbunden, aber nichts anzuzeigen."),
        _ => "",
    };

    /// <summary>Die Zahl, die neben dem Regler steht.</summary>
    public string SkalierungText => $"{Math.Round(Skalierung)} %";

    /// <summary>Die Deckkraft in Prozent.</summary>
    public string DeckkraftText => $"{Math.Round(Deckkraft * 100)} %";

    /// <summary>Die Schriftgröße aus der Skalierung.</summary>
    public double SchriftGroesse => 18 * Skalierung / 100;


    public bool KeineVerbindung => !Verbunden;

    public SchreibtischModell(SchreibtischEinstellungen einstellungen,
                              Action<SchreibtischEinstellungen>? merken = null)
    {
        _merken = merken;

        // Work from the cleaned settings so the fields start from the same values that
        // ZuEinstellungen later hands back.
        var e = einstellungen.Bereinigt();

        // Backing fields are set directly so the generated change handlers stay silent: no window
        // is opened and nothing is saved while the object is still being built.
        _eingeschaltet = e.Eingeschaltet;
        _x = e.X;
        _y = e.Y;
        _skalierung = e.Skalierung;
        _deckkraft = e.Deckkraft;

        FuelleKarte(e.Verkabelung);
    }

    /// <summary>Das Fenster baut die Fläche selbst — die Avalonia-Oberfläche nicht der Kern.</summary>
    public Func<SchreibtischModell, ISchreibtischFenster>? FensterBauen
    {
        get => _fensterBauen;
        // Setting the builder may open the window at once if the panel is already switched on.
        set { _fensterBauen = value; AktualisiereFenster(); }
    }

    /// <summary>Gleicht das Fenster an die Einstellung an.</summary>
    private void AktualisiereFenster()
    {
        try
        {
            if (Eingeschaltet && _fensterBauen is not null)
            {
                if (_fenster is null)
                {
                    // The window is built only once; while it exists, later calls just clear the
                    // error.
                    _fenster = _fensterBauen(this);
                    _fenster.Zeige();
                }

                Fehler = null;
            }
            else
            {
                // Also reached when switched on but no builder is set yet; then any earlier error
                // stays visible.
                Schliesse();

                // Ausgeschaltet gibt es keinen Fehler mehr zu melden.
                if (!Eingeschaltet) Fehler = null;
            }
        }
        catch (Exception e)
        {
            // Gefangen und gemeldet statt den Schalter zu werfen — sonst bleibt er stehen.
            _fenster = null;
            // The window is dropped so the next switch-on tries a fresh build instead of reusing a
            // broken one.
            Fehler = e.Message;
        }
    }

    /// <summary>
    /// Schließt das Fenster, ohne die Einstellung anzufassen.
    /// </summary>
    public void Schliesse()
    {
        if (_fenster is null) return;

        var f = _fenster;
        // The field is cleared before closing, so a window that calls back here while closing
        // finds nothing left to close.
        _fenster = null;

        try { f.Schliesse(); } catch (Exception) { }
    }

    /// <summary>
    /// Hängt den Schreibtisch an einen Videohub und rechnet die Anzeige neu.
    /// Ohne Hub bleibt die Anzeige leer.
    /// </summary>
    public void Anschliessen(VideohubSeiteModell? hub)
    {
        // Reconnecting the same hub does not subscribe twice, but it still recalculates.
        if (!ReferenceEquals(_hub, hub))
        {
            if (_hub is not null) _hub.PropertyChanged -= HubGeaendert;
            _hub = hub;
            if (hub is not null) hub.PropertyChanged += HubGeaendert;
        }

        Berechne();
    }

    private void HubGeaendert(object? absender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(VideohubSeiteModell.Stand) or nameof(VideohubSeiteModell.Verbunden))
            Berechne();
    }

    private void Berechne()
    {
        Verbunden = _hub?.Verbunden ?? false;

        // A hub that is not connected counts as having no state, even if it still holds an old
        // one.
        var stand = Verbunden ? _hub?.Stand : null;

        // Hat das Gerät mehr Ausgänge als die Karte, wächst die Karte mit.
        if (stand?.Device is { } geraet) ErweitereKarte(geraet.OutputCount);

        var zeilen = SchreibtischBerechnung.Zeilen(stand, KarteAusZeilen());

        // The rows are replaced only when the result differs, so a hub update that changes nothing
        // does not make the panel rebuild.
        if (!Zeilen.SequenceEqual(zeilen))
        {
            Zeilen.Clear();
            foreach (var z in zeilen) Zeilen.Add(z);
        }

        // The reason for an empty panel is checked in order: no hub first, then not connected,
        // then connected with nothing to show.
        LeerGrund = Zeilen.Count > 0
            ? null
            : _hub is null ? SchreibtischLeerGrund.KeinGeraet
            : !Verbunden ? SchreibtischLeerGrund.NichtVerbunden
            : SchreibtischLeerGrund.NichtsZuZeigen;

        OnPropertyChanged(nameof(HatZeilen));
        OnPropertyChanged(nameof(LeerGrund));
        OnPropertyChanged(nameof(ZeigtHinweis));
        OnPropertyChanged(nameof(HinweisText)); // der Satz hängt am Grund
    }

    // MARK: Verkabelung

    private void FuelleKarte(IReadOnlyList<VerkabelungsEintrag> karte)
    {
        _fuellt = true;
        try
        {
            Verkabelung.Clear();

            // The map always has at least 20 rows; a saved entry for output 32 gives 32 rows, and
            // the outputs with no entry stay empty.
            var groesste = Math.Max(20, karte.Count == 0 ? 0 : karte.Max(k => k.Ausgang));
            // ToDictionary throws if the saved map holds the same output twice.
            var je = karte.ToDictionary(k => k.Ausgang, k => k.Ziel);

            for (var a = 1; a <= groesste; a++)
                Verkabelung.Add(NeueZeile(a, je.TryGetValue(a, out var z) ? z : ""));
        }
        finally { _fuellt = false; }
    }

    private VerkabelungsZeile NeueZeile(int ausgang, string ziel) => new(ausgang, ziel, KarteGeaendert);

    private void ErweitereKarte(int ausgaenge)
    {
        // Grows only, to at most 288 rows; a device with fewer outputs never makes the map
        // shorter.
        for (var a = Verkabelung.Count + 1; a <= Math.Min(ausgaenge, SchreibtischEinstellungen.HoechsteAusgangsnummer); a++)
            Verkabelung.Add(NeueZeile(a, ""));
    }

    /// <summary>
    /// Rows that are blank or only whitespace are left out, so they are neither shown nor saved.
    /// </summary>
    private IEnumerable<VerkabelungsEintrag> KarteAusZeilen() =>
        Verkabelung
        .Where(z => z.Ziel.Trim().Length > 0)
        .Select(z => new VerkabelungsEintrag { Ausgang = z.Ausgang, Ziel = z.Ziel.Trim() })
        .ToList();

    /// <summary>
    /// Eine Änderung der Karte rechnen und zum Merken reichen.
    /// </summary>
    private void KarteGeaendert()
    {
        // While the map is being refilled, each row change would otherwise recalculate and save a
        // half-finished map.
        if (_fuellt) return;

        Berechne();
        Merke();
    }

    /// <summary>Setzt die Verkabelung auf die Vorgabe zurück.</summary>
    [RelayCommand]
    private void Zuruecksetzen()
    {
        var je = SchreibtischEinstellungen.Vorgabe.ToDictionary(k => k.Ausgang, k => k.Ziel);

        // All rows are reset first, then the change is recalculated and saved once rather than
        // once per row.
        _fuellt = true;
        try
        {
            // Outputs that are not in the default are cleared; rows past the default stay in
            // place, but empty.
            foreach (var z in Verkabelung)
                z.Ziel = je.TryGetValue(z.Ausgang, out var ziel) ? ziel : "";
        }
        finally { _fuellt = false; }

        KarteGeaendert();
    }

    /// <summary>Der Stand der Oberfläche wieder als Einstellung.</summary>
    public SchreibtischEinstellungen ZuEinstellungen() => new SchreibtischEinstellungen
    {
        Eingeschaltet = Eingeschaltet,
        X = X,
        Y = Y,
        Skalierung = (int)Math.Round(Skalierung),
        Deckkraft = Deckkraft,
        Verkabelung = KarteAusZeilen().ToList(),
    }.Bereinigt();

    private void Merke()
    {
        if (_fuellt) return;
        _merken?.Invoke(ZuEinstellungen());
    }

    partial void OnSkalierungChanged(double value) => Merke();

    partial void OnDeckkraftChanged(double value) => Merke();

    partial void OnEingeschaltetChanged(bool value)
    {
        // The window is updated before saving, so the saved state matches the switch even if
        // opening fails.
        AktualisiereFenster();
        Merke();
    }

    partial void OnXChanged(int value) => Merke();

    partial void OnYChanged(int value) => Merke();
}
