/*
 * Holds the raw uint codes the switcher interface uses for streaming and recording state, errors
 * and change events, and maps the state and error codes onto the program's own enums. Each Lies
 * method is a pure switch from one code to one enum value and never throws. Any code without its
 * own arm falls through to Unknown, including a code from the other group. The event codes are
 * only declared here; no method in this class maps them.
 */
namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Die kleinen Zahlen, die der ATEM-Anschluss für den Zustand der Sendung und der
/// Aufnahme verwendet (BMDSwitcherStreamingStatus und BMDSwitcherRecordingStatus
/// im Anschlusskopf Include/BMDSwitcherAPI.h).
/// </summary>
internal static class StreamAufnahmeWerte
{
    // ---- Zustand der Sendung ----
    public const uint StreamIdle = 1920234345u;
    public const uint StreamConnecting = 1920234339u;
    public const uint StreamStreaming = 1920234355u;
    public const uint StreamStopping = 1920234356u;

    // Fehler der Sendung
    public const uint StreamFehlerKein = 1920230766u;
    public const uint StreamFehlerZustand = 1920230761u;
    public const uint StreamFehlerUnbekannt = 1920230773u;


    // ---- Zustand der Aufnahme ----
    public const uint AufnahmeIdle = 1918989161u;
    public const uint AufnahmeRecording = 1918989170u;
    public const uint AufnahmeStopping = 1918989171u;

    // Fehler der Aufnahme
    public const uint AufnahmeFehlerKein = 1919250030u;
    public const uint AufnahmeFehlerKeinMedium = 1919250029u;
    public const uint AufnahmeFehlerVoll = 1919249766u;
    public const uint AufnahmeFehlerMedium = 1919249765u;
    public const uint AufnahmeFehlerUnformatiert = 1919249781u;
    public const uint AufnahmeFehlerBilderVerloren = 1919247462u;
    public const uint AufnahmeFehlerUnbekannt = 1919251819u;

    // ---- Ereignisse der Sendung und der Aufnahme ----
    public const uint StreamEreignisDienst = 1920167528u;
    public const uint StreamEreignisAdresse = 1920169315u;
    public const uint StreamEreignisSchluessel = 1920166755u;
    public const uint StreamEreignisVideoRate = 1920164451u;
    public const uint StreamEreignisAudioRate = 1918984803u;
    public const uint StreamEreignisEncoderRate = 1920165219u;
    public const uint StreamEreignisZwischenspeicher = 1920164707u;
    public const uint StreamEreignisDauer = 1920164981u;
    public const uint StreamEreignisVerfuegbar = 1920229731u;
    public const uint StreamEreignisProfil = 1936093283u;
    public const uint StreamEreignisGeladen = 1819238758u;

    public const uint AufnahmeEreignisDateiname = 1919772259u;
    public const uint AufnahmeEreignisDauer = 1919186275u;
    public const uint AufnahmeEreignisRestzeit = 1919775843u;
    public const uint AufnahmeEreignisVerfuegbar = 1919770998u;

    /// <summary>
    /// Maps a streaming state code; Connecting is the one state that has no recording counterpart
    /// in this class.
    /// </summary>
    public static MediaTransportState LiesStreamZustand(uint wert) => wert switch
    {
        StreamIdle => MediaTransportState.Idle,
        StreamConnecting => MediaTransportState.Connecting,
        StreamStreaming => MediaTransportState.Active,
        StreamStopping => MediaTransportState.Stopping,
        _ => MediaTransportState.Unknown,
    };

    /// <summary>
    /// Only None and InvalidState get their own arm; every other value, StreamFehlerUnbekannt among
    /// them, becomes Unknown.
    /// </summary>
    public static StreamingError LiesStreamFehler(uint wert) => wert switch
    {
        StreamFehlerKein => StreamingError.None,
        StreamFehlerZustand => StreamingError.InvalidState,
        _ => StreamingError.Unknown,
    };

    /// <summary>
    /// Uses the same MediaTransportState as LiesStreamZustand, so AufnahmeRecording maps to Active
    /// just as StreamStreaming does, and a recording never reports Connecting.
    /// </summary>
    public static MediaTransportState LiesAufnahmeZustand(uint wert) => wert switch
    {
        AufnahmeIdle => MediaTransportState.Idle,
        AufnahmeRecording => MediaTransportState.Active,
        AufnahmeStopping => MediaTransportState.Stopping,
        _ => MediaTransportState.Unknown,
    };

    /// <summary>
    /// Five error codes get their own RecordingError; AufnahmeFehlerUnbekannt and any unlisted
    /// value both reach Unknown through the discard arm.
    /// </summary>
    public static RecordingError LiesAufnahmeFehler(uint wert) => wert switch
    {
        AufnahmeFehlerKein => RecordingError.None,
        AufnahmeFehlerKeinMedium => RecordingError.NoMedia,
        AufnahmeFehlerVoll => RecordingError.MediaFull,
        AufnahmeFehlerMedium => RecordingError.MediaError,
        AufnahmeFehlerUnformatiert => RecordingError.MediaUnformatted,
        AufnahmeFehlerBilderVerloren => RecordingError.DroppingFrames,
        _ => RecordingError.Unknown,
    };
}
