namespace ATEMcontrol.Kern.Videohub;

/// <summary>
/// Decide on the category, not the device's message text.
/// </summary>
public enum VideohubClientErrorKind
{
    /// <summary>
    ///     Es besteht gar keine Verbindung (z.B. nach Abfall oder noch nicht aufgebaut).
    /// </summary>
    NotConnected,

    /// <summary>
    ///     Verbindung konnte nicht aufgebaut werden.
    /// </summary>
    ConnectionFailed,

    /// <summary>
    ///     Eine Bezeichnung, die das Gerät nicht annimmt (nur druckbares ASCII, höchstens 32 Zeichen)
    ///     — die Bedienoberfläche schickt sie nicht.
    /// </summary>
    InvalidLabel,

    /// <summary>
    ///     Die Gerätenachricht sagt ausdrücklich, dass das Kommando nicht akzeptiert wurde.
    /// </summary>
    CommandRejected,

    /// <summary>
    ///     Ein Anschluss, den das Gerät nicht führt — nichts wurde gesendet.
    /// </summary>
    UnknownPort,
}
