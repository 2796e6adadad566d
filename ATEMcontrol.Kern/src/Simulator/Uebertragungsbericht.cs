namespace ATEMcontrol.Kern.Simulator;

/// <summary>
/// Was auf einem anderen Gerät geschehen ist — in Sätzen, die man auch zeigen kann.
///
/// <para>Wer Daten umzieht, will wissen, <em>was</em> er mitgenommen hat. Ein bloßes
/// „fertig“ beantwortet das nicht. Darum steht jeder Eintrag als eigener Satz da.</para>
/// </summary>
public sealed class Uebertragungsbericht
{
    /// <summary>Was verändert worden ist.</summary>
    public List<string> Geaendert { get; } = new();

    /// <summary>Was nicht übernommen wurde.</summary>
    public List<string> Uebersprungen { get; } = new();

    /// <summary>Was dabei schiefgegangen ist.</summary>
    public List<string> Probleme { get; } = new();

    /// <summary>
    /// Empty only when all three lists are empty. A report with only skipped entries is not empty.
    /// </summary>
    public bool IstLeer => Geaendert.Count == 0 && Uebersprungen.Count == 0 && Probleme.Count == 0;

    /// <summary>Ob mindestens ein Problem aufgetreten ist.</summary>
    public bool HatProbleme => Probleme.Count > 0;
}
