using System.Collections.Generic;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Die Einstellungen einer einzelnen SuperSource-Kachel.
/// Alle Felder außer dem Index sind optional: null bedeutet „nicht anrühren".
/// </summary>
public sealed record SuperSourceBoxSpec
{
    /// <summary>
    /// Identifies the box and is the only field always applied; it has no null value.
    /// </summary>
    public int Index { get; init; }

    /// Kachel aus-/einschalten.
    public bool? Enabled { get; init; }

    /// Speise-Nummer.
    public long? InputId { get; init; }

    /// Position.
    public double? PositionX { get; init; }
    /// <summary>
    /// Like PositionX, null leaves the current value unchanged.
    /// </summary>
    public double? PositionY { get; init; }

    /// Größe.
    public double? Size { get; init; }

    /// Ausschnitt aktiv.
    public bool? Cropped { get; init; }

    /// Beschnitt je Kante.
    public double? CropLeft { get; init; }
    /// <summary>
    /// Each edge follows the same rule: null keeps the current crop value.
    /// </summary>
    public double? CropRight { get; init; }
    public double? CropTop { get; init; }
    public double? CropBottom { get; init; }
}

/// <summary>
/// Ein Schritt der SuperSource-Bildfolge: Kacheln, Füllung und Pause.
/// </summary>
public sealed record SuperSourceRecordingStep
{
    /// Einstellungen der Kacheln.
    public IReadOnlyList<SuperSourceBoxSpec> Boxes { get; init; }
        = [];

    /// Füllungs-Speisenummer je Schritt (null: ruhen lassen).
    public long? FillInputId { get; init; }

    /// Einzelbildpause am Schrittschluss (0: nicht abwarten).
    public uint PauseFrames { get; init; }
}
