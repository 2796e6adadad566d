namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Die Art einer Quelle am Mischer, wie <see cref="PortArtLeser"/> sie aus der FourCC liest.
/// Die Namen stehen so in den Projekt- und Simulator-Dateien.
/// </summary>
public enum SwitcherPortType
{
    Unknown,
    External,
    Black,
    ColorBars,
    ColorGenerator,
    MediaPlayerFill,
    MediaPlayerCut,
    SuperSource,
    MeOutput,
    AuxOutput,
    KeyCutOutput,
    Multiview,
    AudioMonitor,
    ExternalDirect,
}
