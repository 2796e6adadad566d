namespace ATEMcontrol.Kern.Projekt;

/// <summary>
///     Bereich des Umschalter-Arbeits-Projekts:
///     jeder kann je einzeln — oder alle gemeinsam — gelesen und/oder eingerichtet werden.
/// </summary>
public enum AtemProjektBereich
{
    /// <summary>
    /// Each section can be read or set up on its own, or all together.
    /// </summary>
    Beschriftungen,
    Multiview,
    Streaming,
    Aufnahme
}
