using System.Collections.Generic;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Zustand einer SuperSource-Instanz mit Art-Fill-, Art-Key-Input und Boxen.
/// </summary>
public sealed record SuperSourceState
{
    /// <summary>SuperSource-Index.</summary>
    public int Index { get; init; }

    /// <summary>Art ID (interne Input-ID des Art-Inputs).</summary>
    public long InputId { get; init; }

    /// <summary>Art Fill ID (interne Input-ID des Fill-Inputs).</summary>
    public long FillInputId { get; init; }

    /// <summary>True, wenn die Art im Vordergrund liegt, nicht unter den Boxen.</summary>
    public bool ArtIsForeground { get; init; }

    /// <summary>Alle Boxen in Pool-Reihenfolge (Box 1 = Index 0).</summary>
    public IReadOnlyList<SuperSourceBoxState> Boxes { get; init; } = System.Array.Empty<SuperSourceBoxState>();
}
