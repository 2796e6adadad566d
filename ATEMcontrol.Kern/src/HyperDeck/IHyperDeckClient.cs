using ATEMcontrol.Kern.Modelle;

namespace ATEMcontrol.Kern.HyperDeck;

/// <summary>
///     Kontrakt zur Gegenseite einer HyperDeck-Fernsteuerung (Disk-Rekorder). Liegt im Kern, greift
///     sich aber <b>kein</b> Gerät an: die Bedienoberfläche reicht eine Adresse per Einstellung herein.
///     Verbindungsgrenze je Uhrwerk — siehe <c>Kern/Modelle/SwitcherConnectionState.cs</c>.
/// </summary>
public interface IHyperDeckClient : IAsyncDisposable
{
    /// <summary>
    /// Same connection state type as the switcher, so the interface can show all devices alike.
    /// </summary>
    SwitcherConnectionState ConnectionState { get; }

    /// <summary>
    /// Events carry the changes; the snapshot property holds the latest combined state.
    /// </summary>
    event EventHandler<HyperDeckClientEvent> Updates;

    /// <summary>Verbindet zu Host und Port und löst die Geräte-Identität auf.</summary>
    Task<HyperDeckDevice> ConnectAsync(string host, int port, CancellationToken abbruch = default);

    /// <summary>Beendet die Verbindung; der Snapshot wird wie nach Verbindungsabbruch gelöscht.</summary>
    Task DisconnectAsync();

    /// <summary>
    /// After a disconnect or connection loss this snapshot is cleared, so do not cache it across
    /// reconnects.
    /// </summary>
    HyperDeckSnapshot CurrentSnapshot { get; }

    /// <summary>Holt Transport-/Zeitleiste-/Einschubladenstand ab.</summary>
    Task RefreshAsync();

    /// <summary>Schaltet die Fernsteuerung des Rekorders ein/aus.</summary>
    Task SetRemoteEnabledAsync(bool enabled);

    /// <summary>
    ///     Startet die Wiedergabe ab der bezeichneten Clip-Nummer (<paramref name="clipId" /> leer = dort,
    ///     wo der Spielkopf liegt). <paramref name="singleClip" /> endet am Clip-Ende statt am Ende der
    ///     Zeitleiste.
    /// </summary>
    Task PlayAsync(int? clipId = null, bool? loop = null, bool? singleClip = null);

    /// <summary>Stoppt die Wiedergabe.</summary>
    Task StopAsync();

    /// <summary>Setzt den Spielkopf auf den bezeichneten Clip, ohne zu starten.</summary>
    Task GotoClipAsync(int clipId);

    /// <summary>Startet die Aufzeichnung.</summary>
    Task RecordAsync(string? name = null);

    /// <summary>Wählt die Einschublade für Spielen/Aufzeichnen.</summary>
    Task SelectSlotAsync(int slotId);

    /// <summary>Bereitet das Formatieren einer Einschublade vor (zerstört den gesamten Datenträgerinhalt — mit <see cref="ConfirmFormatAsync"/>).</summary>
    /// <returns>Den Bestätigungs-Schlüssel.</returns>
    Task<string> PrepareFormatAsync(int slotId, HyperDeckFileSystem fileSystem, string volumeName);

    /// <summary>Bestätigt die zuvor vorbereitete Formatierung.</summary>
    Task ConfirmFormatAsync(string token);

    /// <summary>Schaltet die Identifizierung des Geräts ein oder aus.</summary>
    Task IdentifyAsync(bool enabled);
}
