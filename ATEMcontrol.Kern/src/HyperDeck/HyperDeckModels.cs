/*
 * Immutable records holding HyperDeck device, slot, clip, disk-entry and transport state, with
 * string properties defaulting to empty rather than null. Flags and the slot fill fraction are
 * computed from stored fields on every read and marked JsonIgnore, so System.Text.Json writes only
 * the stored values.
 */
using System;
using System.Text.Json.Serialization;

namespace ATEMcontrol.Kern.HyperDeck;

public sealed record HyperDeckDevice
{
    public string ProtocolVersion { get; init; } = "";
    public string Model { get; init; } = "";
    public string UniqueId { get; init; } = "";
    public string SoftwareVersion { get; init; } = "";
    public string Name { get; init; } = "";
    public int SlotCount { get; init; }
}

public sealed record HyperDeckSlot
{
    public int Id { get; init; }
    public string Status { get; init; } = "";
    public string VolumeName { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string VideoFormat { get; init; } = "";
    public int RecordingTime { get; init; }
    public long RemainingSize { get; init; }
    public long TotalSize { get; init; }
    public bool Blocked { get; init; }

    /// <summary>
    /// The Status match ignores case, so "Mounted" also counts, while the empty default reads as
    /// not mounted.
    /// </summary>
    [JsonIgnore]
    public bool IsMounted => Status.Equals("mounted", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null when TotalSize is not positive or RemainingSize lies outside 0..TotalSize, which avoids
    /// dividing by zero; TotalSize 1000 with RemainingSize 250 gives (1000-250)/1000 = 0.75.
    /// </summary>
    [JsonIgnore]
    public double? UsedFraction =>
        TotalSize > 0 && RemainingSize >= 0 && RemainingSize <= TotalSize
            ? (double)(TotalSize - RemainingSize) / TotalSize
            : null;
}

public sealed record HyperDeckClip
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string StartTimecode { get; init; } = "";
    public string DurationTimecode { get; init; } = "";
}

public sealed record HyperDeckDiskEntry
{
    public int Index { get; init; }
    public string Name { get; init; } = "";
    public string FileFormat { get; init; } = "";
    public string VideoFormat { get; init; } = "";
    public string DurationTimecode { get; init; } = "";
}

public sealed record HyperDeckTransport
{
    public string Status { get; init; } = "";
    public int Speed { get; init; }
    public int? SlotId { get; init; }
    public int? ClipId { get; init; }
    public string DisplayTimecode { get; init; } = "";
    public string Timecode { get; init; } = "";
    public string VideoFormat { get; init; } = "";
    public bool Loop { get; init; }
    public bool SingleClip { get; init; }

    /// <summary>
    /// Both flags match Status case-insensitively, so any other status makes both false.
    /// </summary>
    [JsonIgnore] public bool IsPlaying => Status.Equals("play", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool IsRecording => Status.Equals("record", StringComparison.OrdinalIgnoreCase);
}
