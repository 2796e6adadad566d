namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Zustand der Sendung oder der Aufnahme. Idle ist der Anfang: gestartet wird nur aus Idle.
/// </summary>
public enum MediaTransportState
{
    Idle,
    Connecting,
    Active,
    Stopping,
    Unknown,
}

/// <summary>Fehler der Sendung.</summary>
public enum StreamingError
{
    None,
    InvalidState,
    Unknown,
}

/// <summary>Fehler der Aufnahme.</summary>
public enum RecordingError
{
    None,
    NoMedia,
    MediaFull,
    MediaError,
    MediaUnformatted,
    DroppingFrames,
    Unknown,
}
