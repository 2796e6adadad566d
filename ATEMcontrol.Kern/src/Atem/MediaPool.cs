using System;
using System.Collections.Generic;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Ein Platz im Medienbestand des Geräts.
/// </summary>
public sealed record MediaPoolSlot
{
    /// <summary>
    /// Slot position in the pool; IsValid false means the slot is empty and Name may be "".
    /// </summary>
    public int Index { get; init; }
    public bool IsValid { get; init; }

    /// <summary>
    /// Name des Eintrags.
    /// </summary>
    public string Name { get; init; } = "";
}

/// <summary>
/// Eine Auskunft über den Medienbestand.
/// </summary>
public sealed record MediaPoolInfo
{
    /// <summary>
    /// Frame size for the pool's still images, in pixels.
    /// </summary>
    public int FrameWidth { get; init; }
    public int FrameHeight { get; init; }
    public IReadOnlyList<MediaPoolSlot> Slots { get; init; } = [];
}
