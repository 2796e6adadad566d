using System;
using System.Collections.Generic;
using System.Linq;
using ATEMcontrol.Kern.Atem;

namespace ATEMcontrol.Kern.Projekt;

/// <summary>Der Name eines Quellentyps im Projekt — der Name des Enum-Werts mit kleinem Anfangsbuchstaben,
/// nicht aus Übersetzungen abgeleitet: im Projekt steht der feste Wert, nicht der sprachabhängige Text.</summary>
public static class PortTypeNamen
{
    /// <summary>
    /// Keys come from the enum's names, e.g. a value named Unknown maps to "unknown". Enum members
    /// that share a value would give a duplicate key and throw at type initialisation.
    /// </summary>
    private static readonly Dictionary<SwitcherPortType, string> NachTyp =
        Enum.GetValues<SwitcherPortType>().ToDictionary(t => t, t => KleinAnfang(t.ToString()));

    /// <summary>
    /// Ordinal comparison means lookups are case-sensitive, so a key stored as "Unknown" would not
    /// match and would fall back to Unknown.
    /// </summary>
    private static readonly Dictionary<string, SwitcherPortType> NachName = NachTyp.ToDictionary(p => p.Value, p => p.Key, StringComparer.Ordinal);

    /// <summary>
    /// Enum names are never empty, so indexing the first character cannot fail.
    /// </summary>
    private static string KleinAnfang(string name) => char.ToLowerInvariant(name[0]) + name[1..];

    /// <summary>Der Name zum <see cref="SwitcherPortType"/>.</summary>
    public static string VonTyp(SwitcherPortType typ) => NachTyp[typ];

    /// <summary>Der <see cref="SwitcherPortType"/> zu einem Namen — für unbekannte Namen <see cref="SwitcherPortType.Unknown"/>.</summary>
    public static SwitcherPortType ZuTyp(string name) => NachName.TryGetValue(name, out var typ) ? typ : SwitcherPortType.Unknown;
}
