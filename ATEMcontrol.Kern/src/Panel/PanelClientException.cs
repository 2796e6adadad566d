/*
 * Pairs an exception message with a PanelClientErrorKind so callers can branch on the kind instead
 * of the text. The static factories fix one German message for each kind.
 */
namespace ATEMcontrol.Kern.Panel;

/// <summary>Was am Panel schiefging, nach Art eingeteilt.</summary>
public sealed class PanelClientException : Exception
{
    /// <summary>Die Fehlerart, an der die Anzeige sich ausrichtet.</summary>
    public PanelClientErrorKind Kind { get; }

    public PanelClientException(PanelClientErrorKind kind, string nachricht) : base(nachricht)
    {
        Kind = kind;
    }

    public static PanelClientException NotConnected()
        => new(
            PanelClientErrorKind.NotConnected,
            "Nicht mit dem Panel verbunden.");

    public static PanelClientException ConnectionFailed(string grund)
        => new(
            PanelClientErrorKind.ConnectionFailed,
            $"Verbindung fehlgeschlagen: {grund}");

    public static PanelClientException CommandRejected()
        => new(
            PanelClientErrorKind.CommandRejected,
            "Das Panel hat den Befehl abgelehnt (NAK).");

    /// <summary>
    /// The button number is zero-based but shown one-based, so index 0 reads as 1 in the message.
    /// </summary>
    public static PanelClientException UnknownButton(int nummer)
        => new(
            PanelClientErrorKind.UnknownButton,
            $"Diese Taste gibt es an diesem Panel nicht ({nummer + 1}).");
}
