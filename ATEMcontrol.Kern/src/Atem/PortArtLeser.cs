using System.Text.Json.Serialization;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Übersetzt die FourCC der Speise-Art in <see cref="SwitcherPortType"/>.
/// </summary>
public static class PortArtLeser
{
    /// <summary>
    /// FourCC values are four ASCII characters packed big-endian, e.g. 'extn' =
    /// 0x65,0x78,0x74,0x6E. Unlisted codes become Unknown rather than throwing.
    /// </summary>
    public static SwitcherPortType Lies(uint wert) => wert switch
    {
        0x6578746E => SwitcherPortType.External,        // 'extn'
        0x626C616B => SwitcherPortType.Black,           // 'blak'
        0x636F6C62 => SwitcherPortType.ColorBars,       // 'colb'
        0x636F6C67 => SwitcherPortType.ColorGenerator,  // 'colg'
        0x6D70666C => SwitcherPortType.MediaPlayerFill, // 'mpfl'
        0x6D706374 => SwitcherPortType.MediaPlayerCut,  // 'mpct'
        0x73737263 => SwitcherPortType.SuperSource,     // 'ssrc'
        0x6D65626F => SwitcherPortType.MeOutput,        // 'mebo'
        0x6175786F => SwitcherPortType.AuxOutput,       // 'auxo'
        0x6B63746F => SwitcherPortType.KeyCutOutput,    // 'kcto'
        0x6D6C7677 => SwitcherPortType.Multiview,       // 'mlvw'
        0x6175646D => SwitcherPortType.AudioMonitor,    // 'audm'
        0x65646972 => SwitcherPortType.ExternalDirect,  // 'edir'
        _ => SwitcherPortType.Unknown,
    };
}
