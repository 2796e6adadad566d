using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using CommunityToolkit.Mvvm.ComponentModel;

using ATEMcontrol.Kern.Projekt;

namespace ATEMcontrol.App.ViewModels;

public sealed record GeoeffneteProjektdatei(string Name, string Text);

/// <summary>
/// Kleiner Helfer für ein Abo auf den Sprachwechsel. Das Ziel wird nur schwach gehalten, damit ein
/// ViewModel, das sich nie abmeldet, nicht dauerhaft angemeldet bleibt. Ist das Ziel verschwunden,
/// meldet sich der Handler selbst ab.
/// </summary>
internal static class SpracheAbo
{
    public static void Melde<T>(T ziel, Action<T> tu) where T : class
    {
        // Only a weak reference is stored, so this subscription alone does not keep the target
        // alive.
        System.WeakReference<T> schwach = new(ziel);
        EventHandler? handler = null;
        // The handler is declared as null first so the lambda can refer to itself when it
        // unsubscribes.
        handler = (_, _) =>
        {
            // A handler whose target has been collected removes itself only when the next language
            // change fires. Until then it stays subscribed but does nothing.
            if (schwach.TryGetTarget(out T? z) == true)
                {
                    tu(z);
                }
            else
                {
                    ATEMcontrol.Kern.Sprache.Localization.Shared.LanguageChanged -= handler;
                }
        };
        ATEMcontrol.Kern.Sprache.Localization.Shared.LanguageChanged += handler!;
    }
}

/// <summary>
/// Eine angebotene Zeile zum Thema „welche Teile der Projektdatei nimmst du mit?".
/// Name und Erklärung werden bei jedem Abruf neu geholt, damit sie der aktuellen Sprache folgen.
/// </summary>
public sealed class ProjektBereichWahl : ObservableObject
{
    private readonly Func<string> _name;
    private readonly Func<string> _erklaerung;
    private readonly Action? _geaendert;
    private bool _gewaehlt;

    public ProjektBereichWahl(
        object wert,
        string kennung,
        Func<string> name,
        Func<string> erklaerung,
        bool waehlbar,
        bool gewaehlt,
        Action? geaendert = null)
    {
        Wert = wert;
        Kennung = kennung;
        _name = name;
        _erklaerung = erklaerung;
        Waehlbar = waehlbar;
        _geaendert = geaendert;
        // A non-selectable area always starts unselected, whatever the caller passes.
        _gewaehlt = gewaehlt && waehlbar;
    }

    public object Wert { get; }

    public string Kennung { get; }

    /// <summary>
    /// The delegates are called on every read, so the texts follow the current language once a
    /// property-changed event prompts the view to re-read them.
    /// </summary>
    public string Name => _name();

    public string Erklaerung => _erklaerung();

    public string ErklaerungMitStrich => "— " + Erklaerung;

    /// <summary>Kann der Bereich überhaupt gewählt werden?</summary>
    public bool Waehlbar { get; }

    /// <summary>Ist der Bereich gewählt? Nur möglich, wenn er wählbar ist.</summary>
    public bool Gewaehlt
    {
        get => _gewaehlt;
        set
        {
            // The callback runs only when the stored value really changes. Selecting a
            // non-selectable area keeps it false, and since it was already false, nothing is
            // raised.
            if (SetProperty(ref _gewaehlt, value && Waehlbar))
                _geaendert?.Invoke();
        }
    }

    /// <summary>Nach einem Sprachwechsel werden alle Beschriftungen neu gelesen.</summary>
    internal void SpracheHatGewechselt() => OnPropertyChanged(string.Empty);
}

/// <summary>
/// Eine Projektdatei, die schon gelesen wurde, aber noch nicht an ein Gerät übergeben wird:
/// der Nutzer soll erst wählen können, welche ihrer Sachen mit hinein.
/// </summary>
public sealed record GeladeneProjektdatei(
    object Projekt,
    string GeraetName,
    DateTime GesichertAm,
    bool NeuerAlsBekannt,
    bool HatMakros,
    IReadOnlyList<ProjektBereichWahl> Bereiche);

/// <summary>
/// Was vom Anwenden einer Projektdatei übrig bleibt, für die Ansicht lokalisiert.
/// </summary>
public sealed class ProjektBerichtAnsicht
{
    /// <summary>
    /// Only this many entries are listed. For example, 15 changed entries show the first 12
    /// followed by " … und 3 weitere".
    /// </summary>
    private const int GeaendertSichtbar = 12, UebersprungenSichtbar = 6;

    public string GeaendertKopf { get; } = "";
    public string GeaendertText { get; } = "";
    public string UebersprungenText { get; } = "";

    public ProjektBerichtAnsicht(ProjektBericht bericht)
    {
        ArgumentNullException.ThrowIfNull(bericht);
        Quelle = bericht;
        // A report that only has skipped entries still counts as "nothing to change".
        ZeigtNichtsZuAendern = bericht.Geaendert.Count == 0 && bericht.Probleme.Count == 0;
        HatGeaendert = bericht.Geaendert.Count > 0;
        if (HatGeaendert)
        {
            // The count is converted to a string so it can fill the %@ placeholder of the
            // localized text.
            GeaendertKopf = ATEMcontrol.Kern.Sprache.Localization.L(
                "Geändert (%@):", $"{bericht.Geaendert.Count}");
            GeaendertText = string.Join(", ", bericht.Geaendert.Take(GeaendertSichtbar))
                + (bericht.Geaendert.Count > GeaendertSichtbar
                    ? ATEMcontrol.Kern.Sprache.Localization.L(" … und %@ weitere",
                        $"{bericht.Geaendert.Count - GeaendertSichtbar}")
                    : "");
        }
        HatUebersprungenes = bericht.Uebersprungen.Count > 0;
        if (HatUebersprungenes)
        {
            // Only the first six skipped entries are shown, and there is no hint about the rest.
            UebersprungenText = ATEMcontrol.Kern.Sprache.Localization.L("Übersprungen: ")
                + string.Join(", ", bericht.Uebersprungen.Take(UebersprungenSichtbar));
        }
        List<BerichtZeile> zeilen = new();
        // Each problem becomes one row marked "!". Its order follows the report.
        zeilen.AddRange(bericht.Probleme.Select(p => new BerichtZeile("!", p, true)));
        Probleme = new System.Collections.ObjectModel.ReadOnlyCollection<BerichtZeile>(zeilen);
        HatProbleme = Probleme.Count > 0;
    }

    /// <summary>Der zugrunde liegende Bericht, mit dem die Ansicht gebaut wurde.</summary>
    public ProjektBericht Quelle { get; }

    /// <summary>Weder Änderungen noch Probleme.</summary>
    public bool ZeigtNichtsZuAendern { get; }

    /// <summary>Wurde wirklich etwas geändert?</summary>
    public bool HatGeaendert { get; }

    /// <summary>Der Bericht meldet Ausgelassenes.</summary>
    public bool HatUebersprungenes { get; }

    public bool HatProbleme { get; }

    /// <summary>Eine Zeile je Problem des Berichts.</summary>
    public IReadOnlyList<BerichtZeile> Probleme { get; }

    /// <summary>Ansicht für einen Bericht, der nur aus einem einzelnen Problem besteht.</summary>
    internal static ProjektBerichtAnsicht AusProblem(string text) => new(new ProjektBericht { Probleme = { text } });
}
