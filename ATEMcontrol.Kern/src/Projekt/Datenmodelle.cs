/*
 * Defines the project-file forms of switcher inputs, macro slots, streaming settings, border
 * colour and recording settings as JSON-mapped records. Each record fills missing JSON properties
 * with its initialiser defaults and captures unknown properties in WeitereFelder, so that
 * System.Text.Json writes them back on save. Inputs and border colours convert to and from their
 * ATEM counterparts. Each record replaces the compiler-generated equality with a hand-written
 * Equals that also compares the captured extra fields through ProjektVergleich.Weitere, and
 * overrides GetHashCode to match.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ATEMcontrol.Kern.Projekt;

/// <summary>
/// Videoeingang des Bildmischers im Projekt.
/// </summary>
public sealed record ProjektEingang {
    [JsonPropertyName("id")]
    public long Id { get; init; }

    [JsonPropertyName("longName")]
    public string LongName { get; init; } = "";

    [JsonPropertyName("shortName")]
    public string ShortName { get; init; } = "";

    /// <summary>
    /// Read from JSON as a string and turned into the ATEM port type only on conversion, through
    /// PortTypeNamen; "unknown" stays when the property is absent.
    /// </summary>
    [JsonPropertyName("portType")]
    public string PortType { get; init; } = "unknown";

    /// <summary>
    /// Defaults to true, so an entry saved without this property counts as having a signal.
    /// </summary>
    [JsonPropertyName("isSignalPresent")]
    public bool IsSignalPresent { get; init; } = true;

    /// <summary>
    /// Collects every JSON property without a mapped name, so fields this model does not know
    /// survive a load and save round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? WeitereFelder { get; set; }

    /// <summary>Wandelt den Projekteingang in einen SwitcherInput um.</summary>
    public ATEMcontrol.Kern.Atem.SwitcherInput ZuSwitcherInput() {
        // IsSignalPresent and WeitereFelder have no place in the SwitcherInput built here and are
        // dropped on this path.
        return new ATEMcontrol.Kern.Atem.SwitcherInput {
            Id = this.Id,
            LongName = this.LongName,
            ShortName = this.ShortName,
            PortType = PortTypeNamen.ZuTyp(this.PortType)
        };
    }

    /// <summary>Erzeugt einen Projekteingang aus einem SwitcherInput.</summary>
    public static ProjektEingang AusSwitcherInput(ATEMcontrol.Kern.Atem.SwitcherInput eingang, bool signalDa = true) {
        // The signal flag comes from the caller rather than the input; a caller that omits it gets
        // true, matching the property default.
        return new ProjektEingang {
            Id = eingang.Id,
            LongName = eingang.LongName,
            ShortName = eingang.ShortName,
            PortType = PortTypeNamen.VonTyp(eingang.PortType),
            IsSignalPresent = signalDa
        };
    }

    /// <summary>
    /// Declaring Equals(ProjektEingang?) on a sealed record replaces the generated member-by-member
    /// comparison, so every compared field must be listed here, including the extra fields.
    /// </summary>
    public bool Equals(ProjektEingang? andere) {
        return andere is not null
            && Id == andere.Id
            && LongName == andere.LongName
            && ShortName == andere.ShortName
            && PortType == andere.PortType
            && IsSignalPresent == andere.IsSignalPresent
            && ProjektVergleich.Weitere(WeitereFelder, andere.WeitereFelder);
    }

    public override int GetHashCode() {
        // WeitereFelder is left out of the hash, so two records that differ only in extra fields
        // share a hash code and are separated by Equals.
        return HashCode.Combine(Id, LongName, ShortName, PortType, IsSignalPresent);
    }
}

/// <summary>
/// Makroslot im Projekt.
/// </summary>
public sealed record ProjektMakro {
    [JsonPropertyName("index")]
    public long Index { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("description")]
    public string Description { get; init; } = "";

    [JsonPropertyName("isValid")]
    public bool IsValid { get; init; }

    [JsonPropertyName("isUnsupported")]
    public bool IsUnsupported { get; init; }

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? WeitereFelder { get; set; }

    public bool Equals(ProjektMakro? andere) {
        return andere is not null
            && Index == andere.Index
            && Name == andere.Name
            && Description == andere.Description
            && IsValid == andere.IsValid
            && IsUnsupported == andere.IsUnsupported
            && ProjektVergleich.Weitere(WeitereFelder, andere.WeitereFelder);
    }

    public override int GetHashCode() {
        return HashCode.Combine(Index, Name, Description, IsValid, IsUnsupported);
    }
}

/// <summary>
/// Streaming-Einstellungen im Projekt.
/// </summary>
public sealed record ProjektStreaming {
    [JsonPropertyName("serviceName")]
    public string ServiceName { get; init; } = "";

    [JsonPropertyName("url")]
    public string Url { get; init; } = "";

    [JsonPropertyName("streamKey")]
    public string StreamKey { get; init; } = "";

    /// <summary>
    /// Bits per second: the default 6000000 is 6 Mbit/s, and the audio default 128000 below is 128
    /// kbit/s.
    /// </summary>
    [JsonPropertyName("videoBitrateBitsPerSecond")]
    public long VideoBitrateBitsPerSecond { get; init; } = 6000000;

    [JsonPropertyName("audioBitrateBitsPerSecond")]
    public long AudioBitrateBitsPerSecond { get; init; } = 128000;

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? WeitereFelder { get; set; }

    public bool Equals(ProjektStreaming? andere) {
        return andere is not null
            && ServiceName == andere.ServiceName
            && Url == andere.Url
            && StreamKey == andere.StreamKey
            && VideoBitrateBitsPerSecond == andere.VideoBitrateBitsPerSecond
            && AudioBitrateBitsPerSecond == andere.AudioBitrateBitsPerSecond
            && ProjektVergleich.Weitere(WeitereFelder, andere.WeitereFelder);
    }

    public override int GetHashCode() {
        return HashCode.Combine(ServiceName, Url, StreamKey, VideoBitrateBitsPerSecond, AudioBitrateBitsPerSecond);
    }
}

/// <summary>
/// Randfarbe im Projekt (Rot/Grün/Blau/Alpha).
/// </summary>
public sealed record ProjektRandfarbe {
    /// <summary>
    /// All four channels default to 1, so a colour object missing every property reads as Red =
    /// Green = Blue = Alpha = 1.
    /// </summary>
    [JsonPropertyName("red")]
    public double Red { get; init; } = 1;

    [JsonPropertyName("green")]
    public double Green { get; init; } = 1;

    [JsonPropertyName("blue")]
    public double Blue { get; init; } = 1;

    [JsonPropertyName("alpha")]
    public double Alpha { get; init; } = 1;

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? WeitereFelder { get; set; }

    /// <summary>Wandelt die Projektfarbe in eine Randfarbe um.</summary>
    public ATEMcontrol.Kern.Atem.Randfarbe ZuRandfarbe() {
        // Passes the channels positionally as red, green, blue, alpha; AusRandfarbe reads them
        // back by name from Rot, Gruen, Blau and Alpha.
        return new ATEMcontrol.Kern.Atem.Randfarbe(this.Red, this.Green, this.Blue, this.Alpha);
    }

    public static ProjektRandfarbe AusRandfarbe(ATEMcontrol.Kern.Atem.Randfarbe farbe) {
        return new ProjektRandfarbe {
            Red = farbe.Rot,
            Green = farbe.Gruen,
            Blue = farbe.Blau,
            Alpha = farbe.Alpha
        };
    }

    public bool Equals(ProjektRandfarbe? andere) {
        // Channels are compared with exact double equality, without tolerance.
        return andere is not null
            && Red == andere.Red
            && Green == andere.Green
            && Blue == andere.Blue
            && Alpha == andere.Alpha
            && ProjektVergleich.Weitere(WeitereFelder, andere.WeitereFelder);
    }

    public override int GetHashCode() {
        return HashCode.Combine(Red, Green, Blue, Alpha);
    }
}

/// <summary>
/// Aufnahmeeinstellungen im Projekt.
/// </summary>
public sealed record ProjektAufnahme {
    /// <summary>Dateinamen-Präfix der Aufnahmen.</summary>
    [JsonPropertyName("filenamePrefix")]
    public string FilenamePrefix { get; init; } = "";

    /// <summary>Ziel-Laufwerke der Aufnahmen.</summary>
    [JsonPropertyName("targetDiskNames")]
    public IReadOnlyList<string> TargetDiskNames { get; init; } = [];

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? WeitereFelder { get; set; }

    public bool Equals(ProjektAufnahme? andere) {
        // The disk list is compared through ProjektVergleich.Folge rather than by reference, which
        // the generated record equality would use for a list.
        return andere is not null
            && FilenamePrefix == andere.FilenamePrefix
            && ProjektVergleich.Folge(TargetDiskNames, andere.TargetDiskNames)
            && ProjektVergleich.Weitere(WeitereFelder, andere.WeitereFelder);
    }

    public override int GetHashCode() {
        // Only the list's Count enters the hash, because a reference-based hash of the list would
        // differ for two separate lists holding the same names.
        return HashCode.Combine(FilenamePrefix, TargetDiskNames.Count);
    }
}
