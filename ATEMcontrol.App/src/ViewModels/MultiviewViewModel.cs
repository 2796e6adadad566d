using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ATEMcontrol.Kern.Atem;
using CommunityToolkit.Mvvm.ComponentModel;
using ATEMcontrol.Kern.Sprache;

namespace ATEMcontrol.App.ViewModels;




/// <summary>
/// Ein Viertel der Multiviewoberfläche: klein oder groß.
/// </summary>
public sealed record ViertelSchalter(string Wo, bool IstKlein,
    CommunityToolkit.Mvvm.Input.IRelayCommand Umschalten);




/// <summary>Eine wählbare Multiviewaufteilung.</summary>
public sealed record AufteilungWahl(Multiviewaufteilung Wert, string Name)
{
    /// <summary>Zeigt den Namen.</summary>
    public override string ToString() => Name;
}

/// <summary>Eine wählbare Bildrandmarkierung.</summary>
public sealed record MarkierungWahl(Bildrandmarkierung Wert, string Name)
{
    /// <summary>Zeigt den Namen.</summary>
    public override string ToString() => Name;

    /// <summary>Die Wahl zu einem Atemwert.</summary>
    public static MarkierungWahl Aus(Bildrandmarkierung wert) => new(wert, wert switch
    {
        Bildrandmarkierung.Auf16zu9 => "16:9",
        Bildrandmarkierung.Auf9zu16 => "9:16",
        _ => Localization.L("Aus")
    });
}

/// <summary>
/// Eine Zeile der Multiviewoberfläche – ein Fenster der aktuellen Aufteilung.
/// </summary>
public sealed partial class MultiviewFensterZeile : ObservableObject
{
    /// <summary>
    /// Baut die Zeile aus dem Fenster des Geräts. Die Quelle wird
    /// über ihre Nummer wiedergefunden.
    /// </summary>
    public MultiviewFensterZeile(MultiviewFenster fenster, MultiviewStand stand,
        bool istGross, IEnumerable<QuellenWahl> quellen, string quellenname,
        Action<MultiviewFensterZeile> geaendert)
    {
        Nummer = fenster.Nummer;
        IstFest = fenster.IstProgrammOderVorschau;
        IstGross = istGross;
        Quellenname = quellenname;
        MoeglicheQuellen = new ObservableCollection<QuellenWahl>(quellen);

        // A setting is editable only when both the window and the device allow it.
        KannNamen = fenster.KannNamen && stand.KannEinblendungenAendern;
        KannPegel = fenster.KannPegel && stand.KannPegel;
        KannMarkierungen = fenster.KannBildrandmarkierungen && stand.KannBildrandmarkierungen;

        // The marker choices come from the device state, so the order of MoeglicheMarkierungen
        // decides the fallback below.
        Markierungen = [.. stand.MoeglicheMarkierungen.Select(MarkierungWahl.Aus)];
        _geaendert = geaendert;

        // The source is found by its number. If no offered source has the window's QuelleId, this
        // yields null despite the non-null declaration.
        Quelle = MoeglicheQuellen.FirstOrDefault(q => q.Nummer == fenster.QuelleId)!;
        ZeigtNamen = fenster.ZeigtNamen;
        ZeigtPegel = fenster.ZeigtPegel;

        // Ist keine Markierung gezeigt, ist „Aus“ gewählt.
        var jetzt = fenster.ZeigtBildrandmarkierungen ? fenster.Markierung : Bildrandmarkierung.Aus;
        // Falls back to the first offered marker when the current one is not among the choices.
        // Throws if the device offers no markers at all.
        Markierung = Markierungen.FirstOrDefault(m => m.Wert == jetzt) ?? Markierungen[0];

        // Only from here on do setter changes reach the callback; every assignment above runs
        // while _laedt is still true, so building a row never reports a change.
        _laedt = false;
    }

    private readonly Action<MultiviewFensterZeile> _geaendert;
    /// <summary>
    /// Starts true so that the property assignments in the constructor are not reported.
    /// </summary>
    private bool _laedt = true;

    /// <summary>Meldet eine Änderung. Nur eine des Nutzers zählt; beim
    /// Laden nicht, die liegen der Zeile schon vor.</summary>
    private void Melde(Feld feld)
    {
        // Changes made while loading are swallowed, since the row already holds them.
        if (_laedt) return;
        // Set before the callback so the receiver can read which field changed.
        Zuletzt = feld;
        _geaendert(this);
    }

    /// <summary>
    /// The generated setters call these only when the value really differs, so assigning the same
    /// choice again reports nothing.
    /// </summary>
    partial void OnQuelleChanged(QuellenWahl value) => Melde(Feld.Quelle);
    partial void OnZeigtNamenChanged(bool value) => Melde(Feld.Namen);
    partial void OnZeigtPegelChanged(bool value) => Melde(Feld.Pegel);
    partial void OnMarkierungChanged(MarkierungWahl value) => Melde(Feld.Markierung);

    /// <summary>Welche Einstellung geändert wurde.</summary>
    public enum Feld { Quelle, Namen, Pegel, Markierung }

    /// <summary>Die zuletzt geänderte Einstellung.</summary>
    public Feld Zuletzt { get; private set; }

    /// <summary>Die Fensternummer.</summary>
    public int Nummer { get; }
    /// <summary>Ob das Fenster fest Programm oder Vorschau zeigt.</summary>
    public bool IstFest { get; }
    /// <summary>Ob es im großen Viertel liegt.</summary>
    public bool IstGross { get; }
    /// <summary>Der Name der Quelle, so wie das Gerät ihn kennt.</summary>
    public string Quellenname { get; }

    /// <summary>Die Quellen, die eingestellt werden können.</summary>
    public ObservableCollection<QuellenWahl> MoeglicheQuellen { get; }
    /// <summary>Die Quelle, die im Fenster gezeigt wird.</summary>
    [ObservableProperty] private QuellenWahl _quelle = null!;
    /// <summary>Ob der Name der Quelle eingeblendet wird.</summary>
    [ObservableProperty] private bool _zeigtNamen;
    /// <summary>Ob der Tonpegel dieser Quelle angezeigt wird.</summary>
    [ObservableProperty] private bool _zeigtPegel;

    /// <summary>Ob der Name in diesem Gerät einstellbar ist.</summary>
    public bool KannNamen { get; }
    /// <summary>Ob der Pegel in diesem Gerät einstellbar ist.</summary>
    public bool KannPegel { get; }
    /// <summary>Ob der Rand in diesem Gerät einstellbar ist.</summary>
    public bool KannMarkierungen { get; }

    /// <summary>Die Markierungen, die gesetzt werden können.</summary>
    public IReadOnlyList<MarkierungWahl> Markierungen { get; }
    /// <summary>Die gesetzte Markierung.</summary>
    [ObservableProperty] private MarkierungWahl _markierung = null!;
}

    /// <summary>
    /// Ein Viertel der Multiviewoberfläche: klein mit seinen Fenstern oder
    /// groß mit einem.
    /// </summary>
    public sealed class MultiviewViertel
    {
        /// <summary>Baut den kleinen oder den großen Teil.</summary>
        public MultiviewViertel(bool istKlein,
            IReadOnlyList<MultiviewFensterZeile> fenster)
        {
            IstKlein = istKlein;
            // Das große Viertel zeigt ein Fenster, das kleine mehrere.
            Kleine = istKlein ? fenster : Array.Empty<MultiviewFensterZeile>();
            // A large quarter keeps only the first given row and ignores the rest. With an empty
            // list, Gross stays null.
            Gross = istKlein ? null : fenster.FirstOrDefault();
        }

        /// <summary>Ob das Viertel klein ist.</summary>
        public bool IstKlein { get; }
        /// <summary>Ob das Viertel groß ist.</summary>
        public bool IstGross => !IstKlein;

        /// <summary>Die Fenster im kleinen Viertel.</summary>
        public IReadOnlyList<MultiviewFensterZeile> Kleine { get; }
        /// <summary>Das Fenster im großen Viertel.</summary>
        public MultiviewFensterZeile? Gross { get; }
    }
