namespace ATEMcontrol.Kern.Projekt;

/// <summary>
///     Bereich des Verteiler-Arbeits-Projekts (Einrichtung je Bereich oder alle gemeinsam).
/// </summary>
public enum VideohubProjektBereich
{
    /// <summary>
    /// Each section can be set up on its own, or all together.
    /// </summary>
    Beschriftungen,
    Routing,
    Sperren
}
