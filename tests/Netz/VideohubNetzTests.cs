/*
 * Runs VideohubConnection against the VideohubGeraet replacement device on loopback; each test
 * gets its own device and a connection opened in InitializeAsync. Tests check that a route reaches
 * both the client snapshot and the device state, that input and output labels change, and how a
 * lock set by one connection looks to a second one.
 */
using ATEMcontrol.Geraete;
using ATEMcontrol.Kern.Videohub;

namespace ATEMcontrol.Tests.Netz;

/// <summary>VideohubConnection gegen das Ersatzgerät auf 127.0.0.1.</summary>
public sealed class VideohubNetzTests : IAsyncLifetime
{
    private readonly VideohubGeraet _geraet = new();
    private readonly VideohubConnection _hub = new();
    private int _port;

    public async Task InitializeAsync()
    {
        _port = _geraet.Starte(0);
        // The port is kept so a second connection can join in the lock test.
        await _hub.ConnectAsync("127.0.0.1", _port);
    }

    public async Task DisposeAsync()
    {
        await _hub.DisposeAsync();
        await _geraet.DisposeAsync();
    }

    [Fact(Timeout = 10_000)]
    public async Task Leitet_einen_Eingang_auf_einen_Ausgang()
    {
        await _hub.SetRouteAsync(2, 5);

        // Waits for the client's snapshot, then also reads the device's own state.
        await Warten.BisAsync(() => _hub.CurrentSnapshot.Routes.Single(r => r.Output == 2).Input == 5);
        Assert.Equal(5, _geraet.Hub.Stand.Routes.Single(r => r.Output == 2).Input);
    }

    [Fact(Timeout = 10_000)]
    public async Task Benennt_Eingang_und_Ausgang_um()
    {
        await _hub.SetInputLabelAsync(0, "Kamera Süd");
        await _hub.SetOutputLabelAsync(1, "Bühne");

        // Both labels are awaited in one condition because their updates may arrive at different
        // times.
        await Warten.BisAsync(() =>
            _hub.CurrentSnapshot.InputLabels.Single(l => l.Index == 0).Label == "Kamera Süd"
            && _hub.CurrentSnapshot.OutputLabels.Single(l => l.Index == 1).Label == "Bühne");
    }

    [Fact(Timeout = 10_000)]
    public async Task Sperre_gehoert_dem_der_sie_setzt()
    {
        // A second client on the same device, so one lock can be seen from both sides.
        await using var anderer = new VideohubConnection();
        await anderer.ConnectAsync("127.0.0.1", _port);

        await _hub.SetLockAsync(3, VideohubLockState.OwnedByUs);
        // The lock on output 3 must read OwnedByUs for the connection that set it and
        // LockedByOther for the other.
        await Warten.BisAsync(() => _hub.CurrentSnapshot.Locks[3] == VideohubLockState.OwnedByUs
                                    && anderer.CurrentSnapshot.Locks[3] == VideohubLockState.LockedByOther);
        // Eine fremde Sperre lässt sich nicht lösen.
        var fehler = await Assert.ThrowsAsync<VideohubClientException>(
            () => anderer.SetLockAsync(3, VideohubLockState.Unlocked));
        // The device refuses the other connection's unlock, and the client reports it as
        // CommandRejected.
        Assert.Equal(VideohubClientErrorKind.CommandRejected, fehler.Kind);

        // The owner can unlock, and both connections must then see Unlocked.
        await _hub.SetLockAsync(3, VideohubLockState.Unlocked);
        await Warten.BisAsync(() => _hub.CurrentSnapshot.Locks[3] == VideohubLockState.Unlocked
                                    && anderer.CurrentSnapshot.Locks[3] == VideohubLockState.Unlocked);
    }
}
