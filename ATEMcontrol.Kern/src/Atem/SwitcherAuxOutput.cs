using System;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Ein AUX-Ausgang: Bus-Index und aktuell geroutete Quelle.
/// Bildet den AUX-Routing-Zustand des Switchers ab.
/// </summary>
public sealed record SwitcherAuxOutput
{
    /// <summary>AUX-Output-Index.</summary>
    public required long Id { get; init; }

    /// <summary>Langname.</summary>
    public required string LongName { get; init; } = "";

    /// <summary>Kurzname.</summary>
    public required string ShortName { get; init; } = "";

    /// <summary>Aktuell geroutete Quelle am AUX-Ausgang.</summary>
    public required long SourceId { get; init; }
}
