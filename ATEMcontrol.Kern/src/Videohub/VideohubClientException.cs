/*
 * Wraps failures of the videohub link in one exception type that carries a
 * VideohubClientErrorKind, so callers can branch on the kind rather than the message; each static
 * factory pairs one kind with its German message.
 */
namespace ATEMcontrol.Kern.Videohub;

/// <summary>Was an der Gegenstelle schiefging, nach Art eingeteilt.</summary>
public sealed class VideohubClientException : Exception
{
    /// <summary>Die Fehlerart, an der die Anzeige sich ausrichtet.</summary>
    public VideohubClientErrorKind Kind { get; }

    public VideohubClientException(VideohubClientErrorKind kind, string nachricht) : base(nachricht)
    {
        Kind = kind;
    }

    public static VideohubClientException NotConnected()
        => new(
            VideohubClientErrorKind.NotConnected,
            "Nicht mit dem Videohub verbunden.");

    public static VideohubClientException ConnectionFailed(string grund)
        => new(
            VideohubClientErrorKind.ConnectionFailed,
            $"Verbindung fehlgeschlagen: {grund}");

    /// <summary>
    /// The message is the validation error's Beschreibung, passed on unchanged.
    /// </summary>
    public static VideohubClientException InvalidLabel(VideohubLabelValidationError fehler)
        => new(VideohubClientErrorKind.InvalidLabel, fehler.Beschreibung);

    public static VideohubClientException CommandRejected()
        => new(
            VideohubClientErrorKind.CommandRejected,
            "Der Videohub hat den Befehl abgelehnt (NAK).");

    /// <summary>
    /// The port number is zero-based, so the message adds one to match the device's labels; for
    /// example, 0 is shown as 1.
    /// </summary>
    public static VideohubClientException UnknownPort(int nummer)
        => new(
            VideohubClientErrorKind.UnknownPort,
            $"Diesen Anschluss gibt es an diesem Gerät nicht ({nummer + 1}).");
}
