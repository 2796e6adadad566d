namespace ATEMcontrol.Kern.HyperDeck;

/// <summary>
///     Grobe Fehlerkategorie bei einem fehlgeschlagenen HyperDeck-Schreibvorgang. Dieselbe Absicht
///     wie bei den übrigen Geräte-Clients: Bedienoberfläche und Ablaufsteuerung entscheiden nach dieser
///     Kategorie — nie nach dem Wortlaut der Fehlermeldung, der je Firmware und Sprache abweicht.
/// </summary>
public enum HyperDeckClientErrorKind
{
    /// <summary>Es besteht gar keine Verbindung (z.B. nach Abfall oder noch nicht aufgebaut).</summary>
    NotConnected,

    /// <summary>Verbindung konnte nicht aufgebaut werden.</summary>
    ConnectionFailed,

    /// <summary>Die Fernsteuerung des Rekorders ist nicht eingeschaltet.</summary>
    RemoteDisabled,

    /// <summary>Kein Datenträger in der gewählten Einschublade.</summary>
    NoDisk,

    /// <summary>Datenträger voll — nichts mehr aufzeichnen möglich.</summary>
    DiskFull,

    /// <summary>Datenträgerfehler ohne nähere Kategorie (Schreib-/Lesefehler, Dateisystem-Problem).</summary>
    DiskError,

    /// <summary>Wiedergabe angefordert, aber die Zeitleiste enthält kein Material.</summary>
    TimelineEmpty,

    /// <summary>Die angegebene Clip-Nummer kommt in der Zeitleiste nicht vor.</summary>
    ClipNotFound,

    /// <summary>Der Rekorder ist in einem Zustand, der den Vorgang nicht zulässt (z.B. bereits
    /// am Aufzeichnen).</summary>
    InvalidState,

    /// <summary>Ein Parameter entspricht nicht dem Protokoll.</summary>
    InvalidFormat,

    /// <summary>Der Bestätigungs-Schlüssel für das Formatieren ist ungültig.</summary>
    InvalidToken,

    /// <summary>Das Formatieren ist ohne eine vorherige <c>PrepareFormat</c>-Antwort angefordert worden.</summary>
    FormatNotPrepared,

    /// <summary>Der Rekorder hat das Kommando aus einem anderen Grund abgelehnt.</summary>
    CommandRejected,
}
