namespace ATEMcontrol.Kern.Panel;

/// <summary>
///     Grobe Fehlerkategorie. Die Kategorie ist je Firmware gleich, der Wortlaut der Gegenseite nicht.
/// </summary>
public enum PanelClientErrorKind
{
    /// <summary>Es besteht gar keine Verbindung (z.B. nach Abfall oder noch nicht aufgebaut).</summary>
    NotConnected,

    /// <summary>Verbindung konnte nicht aufgebaut werden.</summary>
    ConnectionFailed,

    /// <summary>Die Gegenseite sagt ausdrücklich, dass das Kommando nicht akzeptiert wurde.</summary>
    CommandRejected,

    /// <summary>Eine Tastennummer, die das Gerät nicht führt — nichts wurde gesendet.</summary>
    UnknownButton,

    /// <summary>Beschriftungen sind nicht am Pult selbst, sondern nur über den Router einstellbar
    /// — diese Schicht unternimmt bewusst nichts.</summary>
    LabelsComeFromRouter,
}
