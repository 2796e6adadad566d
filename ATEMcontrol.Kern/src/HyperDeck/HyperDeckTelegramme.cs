using ATEMcontrol.Kern.Modelle;

namespace ATEMcontrol.Kern.HyperDeck;

/// <summary>Die Bezeichnungen des HyperDecks für das Dateisystem.</summary>
public static class HyperDeckFileSystemExtensions
{
    /// <summary>Die Bezeichnung, die der HyperDeck in seinen Befehlen erwartet.</summary>
    public static string ProtocolName(this HyperDeckFileSystem system) => system switch
    {
        HyperDeckFileSystem.ExFat => "exFAT",
        _ => "HFS+",
    };

    /// <summary>Eine Bezeichnung für die Oberfläche.</summary>
    public static string DisplayName(this HyperDeckFileSystem system) => system switch
    {
        HyperDeckFileSystem.ExFat => "exFAT (Windows und Mac)",
        _ => "HFS+ (Mac)",
    };
}

/// <summary>
/// Die Befehle, die an den HyperDeck gehen. Wie beim ATEM sind das reine Texte — dieser
/// Teil arbeitet ohne Netzwerk und ohne Gerät und ist damit ohne Umweg prüfbar.
/// </summary>
public static class HyperDeckCommandEncoder
{
    /// <summary>Das Gerät — Bezeichnung, Kanäle, Plattenplätze, Seriennummer.</summary>
    public static string DeviceInfo() => "device info\n";

    /// <summary>Ob der HyperDeck gerade abspielt, aufnimmt oder steht.</summary>
    public static string TransportInfo() => "transport info\n";

    /// <summary>Der Stand des aktuellen Plattenplatzes (`slot info`).</summary>
    public static string SlotInfo() => "slot info\n";

    /// <summary>`slot info` für einen Plattenplatz.</summary>
    public static string SlotInfo(int slotId) => $"slot info: slot id: {slotId}\n";

    /// <summary>Die Clips auf der Platte.</summary>
    public static string ClipsGet() => "clips get\n";

    /// <summary>Die Liste der Platten — `disk list`.</summary>
    public static string DiskList() => "disk list\n";

    /// <summary>`disk list` nur für einen Platz.</summary>
    public static string DiskList(int slotId) => $"disk list: slot id: {slotId}\n";

    /// <summary>Ob die Fernsteuerung am HyperDeck freigegeben ist (`remote`).</summary>
    public static string RemoteInfo() => "remote\n";

    /// <summary>`remote` — gibt das Gerät frei oder sperrt es.</summary>
    public static string SetRemote(bool enabled) => "remote: enable: " + JaNein(enabled) + "\n";

    /// <summary>
    /// `notify` — der HyperDeck sagt von allein Bescheid, wenn sich ein Thema ändert.
    /// *art* ist eines von `transport`, `slot`, `remote`, `configuration` und `dropped frames`.
    /// </summary>
    public static string Notify(string art, bool enabled) =>
        $"notify: {art}: {JaNein(enabled)}\n";

    // ---------------------------------------------------------------- Abspielen und Aufnehmen

    /// <summary>
    /// `play` — startet die Wiedergabe, und `clip id` wählt vorher einen Clip. *singleClip*
    /// hält am Ende des gewählten Clips an (das Gegenstück, wenn die Sendung aus nur einem
    /// Clip besteht).
    /// </summary>
    public static string Play(int? clipId = null, bool? loop = null, bool? singleClip = null)
    {
        // Only the parameters that were passed go into the command; a null leaves the device's own
        // setting untouched.
        var teile = new List<string>();
        if (clipId is not null)
        {
            teile.Add($"clip id: {clipId.Value}");
        }

        // Loop and single clip are passed through independently, so both can be sent together and
        // the device decides how they combine.
        if (loop is not null)
        {
            teile.Add("loop: " + JaNein(loop.Value));
        }

        if (singleClip is not null)
        {
            teile.Add("single clip: " + JaNein(singleClip.Value));
        }

        // With no parameter at all the bare "play" is sent. Example: Play(3, null, true) gives
        // "play: clip id: 3 single clip: true".
        return teile.Count == 0
            ? "play\n"
            : "play: " + string.Join(' ', teile) + "\n";
    }

    /// <summary>`stop` — hält ein Aufnehmen oder Abspielen an.</summary>
    public static string Stop() => "stop\n";

    /// <summary>`goto: clip id:` — springt zum Anfang des nummerierten Clips.</summary>
    public static string GotoClip(int clipId) => $"goto: clip id: {clipId}\n";

    /// <summary>
    /// `record` — beginnt die Aufnahme. *name* gibt dem Clip einen eigenen Namen statt des
    /// vorbestimmten *StreamNNNN*, den der HyperDeck sonst benutzt.
    /// </summary>
    public static string Record(string? name = null) =>
        string.IsNullOrWhiteSpace(name) ? "record\n" : "record: name: " + name!.Trim() + "\n";

    // ------------------------------------------------------------------------- Platte

    /// <summary>`slot select:` — wählt den Plattenplatz für die nächste Aufnahme.</summary>
    public static string SelectSlot(int slotId) => $"slot select: slot id: {slotId}\n";

    /// <summary>`format: prepare:` — bittet um die Einmal-Bestätigung, die das Formatieren braucht.</summary>
    public static string PrepareFormat(int slotId, HyperDeckFileSystem fileSystem, string volumeName) =>
        $"format: slot id: {slotId} prepare: {fileSystem.ProtocolName()} name: {volumeName.Trim()}\n";

    /// <summary>`format: confirm:` — bestätigt mit der beim Vorbereiten erhaltenen Bezeichnung.</summary>
    public static string ConfirmFormat(string token) => "format: confirm: " + token + "\n";

    /// <summary>
    /// `identify: enable:` — lässt das HyperDeck-Panel blinken, damit man weiß, welches
    /// Gerät gemeint ist.
    /// </summary>
    public static string Identify(bool enabled) => "identify: enable: " + JaNein(enabled) + "\n";

    /// <summary>
    /// The protocol expects lowercase "true" and "false", so bool.ToString() with its "True" and
    /// "False" cannot be used here.
    /// </summary>
    private static string JaNein(bool wert) => wert ? "true" : "false";
}
