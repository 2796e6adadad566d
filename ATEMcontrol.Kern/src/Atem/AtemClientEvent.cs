using ATEMcontrol.Kern.Modelle;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Ereignisse des Mischer-Zugriffs. Der Client meldet nur, was sich geändert hat; wie darauf
/// reagiert wird, entscheidet die Oberfläche. Als record, damit gleiche Ereignisse als gleich gelten.
/// </summary>
public abstract record AtemClientEvent
{
    /// <summary>Die <see cref="SwitcherConnectionState"/> hat sich geändert.</summary>
    public sealed record ConnectionStateChanged(SwitcherConnectionState State) : AtemClientEvent;

    /// <summary>
    /// Ein Eingang hat sich geändert.
    /// </summary>
    public sealed record InputChanged(long InputId) : AtemClientEvent;

    /// <summary>Eine Multiview-Ansicht hat sich geändert.</summary>
    public sealed record MultiviewChanged(int MultiviewIndex) : AtemClientEvent;

    /// <summary>Der <see cref="StreamingStatus"/> hat sich geändert.</summary>
    public sealed record StreamingStatusChanged(StreamingStatus Status) : AtemClientEvent;

    /// <summary>Die Streaming-Einstellungen haben sich geändert.</summary>
    public sealed record StreamingSettingsChanged : AtemClientEvent;

    /// <summary>Der <see cref="RecordingStatus"/> hat sich geändert.</summary>
    public sealed record RecordingStatusChanged(RecordingStatus Status) : AtemClientEvent;

    /// <summary>Die Recording-Einstellungen haben sich geändert.</summary>
    public sealed record RecordingSettingsChanged : AtemClientEvent;
}
