/*
 * Contract for a Videohub router connection: ConnectAsync yields the device, CurrentSnapshot and
 * Updates expose state, and setters change labels, routes and locks.
 */
using ATEMcontrol.Kern.Modelle;

namespace ATEMcontrol.Kern.Videohub;

public interface IVideohubClient : IAsyncDisposable
{
    SwitcherConnectionState ConnectionState { get; }

    event EventHandler<VideohubClientEvent> Updates;

    Task<VideohubDevice> ConnectAsync(string host, int port, CancellationToken abbruch = default);

    Task DisconnectAsync();

    VideohubSnapshot CurrentSnapshot { get; }

    Task SetInputLabelAsync(int index, string name);

    Task SetOutputLabelAsync(int index, string name);

    /// <summary>
    /// Output is the first argument, input the second.
    /// </summary>
    Task SetRouteAsync(int output, int input);

    Task SetLockAsync(int output, VideohubLockState state);
}
