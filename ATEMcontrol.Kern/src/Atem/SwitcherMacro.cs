using System;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Plain data einer Macro-Info: welcher Index, wie heißt er, ist das Macro überhaupt auswertbar.
/// </summary>
public sealed record SwitcherMacro
{
    /// <summary>0-basierter Macro-Index im Macro-Pool.</summary>
    public required uint Index { get; init; }

    /// <summary>Macro-Name.</summary>
    public required string Name { get; init; } = "";

    /// <summary>Beschreibung.</summary>
    public required string Description { get; init; } = "";

    /// <summary>True, wenn das Macro im Pool nicht leer ist.</summary>
    public required bool IsValid { get; init; }

    /// <summary>
    /// True, wenn das Macro Ops enthält, die nicht als Command
    /// deserialisiert werden.
    /// </summary>
    public bool HasUnsupportedOps { get; init; }
}
