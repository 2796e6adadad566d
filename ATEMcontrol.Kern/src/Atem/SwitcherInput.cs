namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Input-Metadaten: alles, was für die Button-Beschriftung gebraucht wird.
/// Keine Tally-Logik, keine Referenzen auf Strips oder Swap-Zustände.
/// </summary>
public sealed record SwitcherInput
{
    /// <summary>Interne Input-ID.</summary>
    public required long Id { get; init; }

    /// <summary>Voller Name.</summary>
    public required string LongName { get; init; } = "";

    /// <summary>Kurzer Name.</summary>
    public required string ShortName { get; init; } = "";

    /// <summary>Art des physischen Ports (siehe <see cref="SwitcherPortType"/>).</summary>
    public required SwitcherPortType PortType { get; init; } = SwitcherPortType.Unknown;

    /// <summary>
    /// Eingang ist aktuell am Program-Ausgang.
    /// Plain data vom Switcher – Fusion passiert in der Tally-Schicht.
    /// </summary>
    public bool IsProgramTallied { get; init; }

    /// <summary>
    /// Eingang ist aktuell am Preview-Ausgang.
    /// Plain data vom Switcher – Fusion passiert in der Tally-Schicht.
    /// </summary>
    public bool IsPreviewTallied { get; init; }
}
