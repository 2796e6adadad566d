using System.Collections.Generic;
using ATEMcontrol.Kern.Simulator;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
///     Eine Zeile des Übertragungsberichts — ein Zeichen, ein Satz, ob es ein Problem ist.
/// </summary>
public sealed record BerichtZeile(string Zeichen, string Text, bool IstProblem)
{
    /// <summary>
    /// Lines come out in a fixed order: changed entries first, then skipped, then problems. Only
    /// problem entries set IstProblem; the sequence is lazy and reads the report's lists only when
    /// enumerated.
    /// </summary>
    public static IEnumerable<BerichtZeile> Aus(Uebertragungsbericht bericht)
    {
        foreach (var eintrag in bericht.Geaendert) yield return new BerichtZeile("✓", eintrag, false);
        foreach (var eintrag in bericht.Uebersprungen) yield return new BerichtZeile("–", eintrag, false);
        foreach (var eintrag in bericht.Probleme) yield return new BerichtZeile("!", eintrag, true);
    }
}
