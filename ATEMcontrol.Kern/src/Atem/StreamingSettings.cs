using System.Text;
using System.Text.Json.Serialization;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Einstellungen für das Streaming
/// </summary>
public sealed record StreamingSettings {
    /// <summary>Name des Dienstes</summary>
    public string ServiceName { get; init; } = "";

    /// <summary>Adresse des Streams</summary>
    public string Url { get; init; } = "";

    /// <summary>Schlüssel des Streams</summary>
    public string StreamKey { get; init; } = "";

    /// <summary>Niedrige Video-Bitrate in Bit pro Sekunde</summary>
    public int VideoBitrateLowBitsPerSecond { get; init; } = 6000000;

    /// <summary>Hohe Video-Bitrate in Bit pro Sekunde</summary>
    public int VideoBitrateHighBitsPerSecond { get; init; } = 6000000;

    /// <summary>Niedrige Audio-Bitrate in Bit pro Sekunde</summary>
    public int AudioBitrateLowBitsPerSecond { get; init; } = 128000;

    /// <summary>Hohe Audio-Bitrate in Bit pro Sekunde</summary>
    public int AudioBitrateHighBitsPerSecond { get; init; } = 128000;

    /// <summary>
    /// Prüft, ob der Bitfrequenzwert nicht negativ ist
    /// <exception cref="AtemClientException">
    /// Falls der Bitfrequenzwert nicht erlaubt ist
    /// </exception>
    /// </summary>
    public void PruefeFuerGeraet() {
        // Only negative values are rejected; zero passes, and low is never compared with high, so
        // a low rate above the high rate is accepted. Every field is tested in one expression, so
        // the message does not say which rate failed.
        if (
            VideoBitrateLowBitsPerSecond < 0 ||
            VideoBitrateHighBitsPerSecond < 0 ||
            AudioBitrateLowBitsPerSecond < 0 ||
            AudioBitrateHighBitsPerSecond < 0
        ) {
            throw AtemClientException.OperationFailed(
                "Die Bitrate ist ungültig."
            );
        }
    }

    /// <summary>
    /// Replaces the record's generated member printing so ToString never contains the stream key
    /// itself, only whether it is set; an empty key shows as "(leer)", any other as "(gesetzt)". A
    /// new property added to the record is left out of ToString unless appended here. ServiceName
    /// and Url are printed as they are.
    /// </summary>
    private bool PrintMembers(StringBuilder builder) {
        builder
            .Append("ServiceName = ").Append(ServiceName)
            .Append(", Url = ").Append(Url)
            .Append(", StreamKey = ")
            .Append(string.IsNullOrEmpty(StreamKey) ? "(leer)" : "(gesetzt)")
            .Append(", VideoBitrateLowBitsPerSecond = ")
            .Append(VideoBitrateLowBitsPerSecond)
            .Append(", VideoBitrateHighBitsPerSecond = ")
            .Append(VideoBitrateHighBitsPerSecond)
            .Append(", AudioBitrateLowBitsPerSecond = ")
            .Append(AudioBitrateLowBitsPerSecond)
            .Append(", AudioBitrateHighBitsPerSecond = ")
            .Append(AudioBitrateHighBitsPerSecond);
        // Returning true tells the record's ToString that members were written, so it adds the
        // space before the closing brace.
        return true;
    }
}
