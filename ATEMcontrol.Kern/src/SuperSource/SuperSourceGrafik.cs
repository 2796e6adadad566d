using System.Linq;
using ATEMcontrol.Kern.Atem;

namespace ATEMcontrol.Kern.SuperSource;

/// <summary>
/// Die Paarung von Füllung und Stanze für den Super-Source, wie der Videotisch sie führt.
/// </summary>
public static class SuperSourceGrafik
{
    /// <summary>
    /// Die Quelle der Stanze zu einer Füllung.
    /// </summary>
    /// <remarks>
    /// Ist die Füllung die eines Medienspielers und folgt ihr unmittelbar dessen Stanzenquelle, wird diese
    /// geliefert, sonst die Füllung selbst.
    /// </remarks>
    public static long StanzeZu(long fuellung, System.Collections.Generic.IEnumerable<SwitcherInput> quellen)
    {
        // Einmal greifbar machen, denn hier werden zwei Suchen hintereinander geführt.
        System.Collections.Generic.IReadOnlyCollection<SwitcherInput> quellenAus = quellen is System.Collections.Generic.IReadOnlyCollection<SwitcherInput> greifbar
            ? greifbar : quellen.ToList();

        // Only a media player fill can have a separate key source; any other input keys on itself.
        if (!quellenAus.Any(q => q.Id == fuellung && q.PortType == SwitcherPortType.MediaPlayerFill))
        {
            return fuellung;
        }
        // This relies on the switcher numbering a media player's cut source directly after its
        // fill, for example fill 3010 paired with cut 3011.
        var daneben = fuellung + 1;
        // If the next id is missing or is some other kind of port, the fill is used as its own key
        // rather than the wrong input.
        if (!quellenAus.Any(q => q.Id == daneben && q.PortType == SwitcherPortType.MediaPlayerCut))
        {
            return fuellung;
        }
        return daneben;
    }

    /// <summary>
    /// Die Quellen, die als Füllung angeboten werden, samt der Farbgeneratoren.
    /// </summary>
    /// <remarks>
    /// Die Füllungen der Medienspieler stehen vorn, dahinter folgen Kameras und Farbgeneratoren.
    /// </remarks>
    public static System.Collections.Generic.IReadOnlyList<SwitcherInput> MoeglicheQuellen(
        System.Collections.Generic.IEnumerable<SwitcherInput> quellen)
    {
        // Materialised once because two filters run over it; a lazy sequence would otherwise be
        // enumerated twice.
        System.Collections.Generic.IReadOnlyCollection<SwitcherInput> quellenAus = quellen is System.Collections.Generic.IReadOnlyCollection<SwitcherInput> greifbar
            ? greifbar : quellen.ToList();
        // Concat keeps the order: all media player fills first, then cameras and colour generators
        // in their input order; every other port type is dropped.
        return quellenAus.Where(q => q.PortType == SwitcherPortType.MediaPlayerFill).Concat(
            quellenAus.Where(q => q.PortType is SwitcherPortType.External or SwitcherPortType.ExternalDirect or SwitcherPortType.ColorGenerator)).ToList();
    }
}
