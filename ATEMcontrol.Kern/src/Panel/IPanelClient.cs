using ATEMcontrol.Kern.Modelle;

namespace ATEMcontrol.Kern.Panel;

/// <summary>
///     Kontrakt zur Gegenseite einer Panel-Fernsteuerung. Liegt im Kern, greift sich aber <b>kein</b> Gerät
///     an: die Verbindung zu echten Geräten läuft über die Bedienoberfläche.
///     Verbindungsgrenze je Uhrwerk — siehe <c>Kern/Modelle/SwitcherConnectionState.cs</c>.
/// </summary>
public interface IPanelClient : IAsyncDisposable
{
    SwitcherConnectionState ConnectionState { get; }

    event EventHandler<PanelClientEvent> Updates;

    /// <summary>Verbindet zu Host und Port und löst die Geräte-Identität auf.</summary>
    Task<PanelDevice> ConnectAsync(string host, int port, CancellationToken abbruch = default);

    /// <summary>Beendet die Verbindung; der Snapshot wird wie nach einem Verbindungsabbruch gelöscht.</summary>
    Task DisconnectAsync();

    /// <summary>
    /// Cleared on disconnect, like the snapshot of the other device clients.
    /// </summary>
    PanelSnapshot CurrentSnapshot { get; }

    /// <summary>
    /// An index the device does not have fails as UnknownButton, and nothing is sent.
    /// </summary>
    Task SetButtonKindAsync(int index, PanelButtonKind kind);

    /// <summary>
    /// The level chooses which of the four levels A to D the port is set on.
    /// </summary>
    Task SetButtonPortAsync(int index, PanelLevel level, int port);

    Task SetTakeModeAsync(int value);

    Task SetBacklightAsync(int value);

    Task SetDestinationBacklightAsync(int value);
}
