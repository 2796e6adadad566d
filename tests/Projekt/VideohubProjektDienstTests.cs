/*
 * Tests the Videohub project service against a simulated hub: building a project from the hub's
 * state, playing a project back, and resetting the hub to its base state. Each assertion checks
 * the returned report (changed, skipped, problems) as well as the hub's resulting state.
 */
using ATEMcontrol.Kern.Projekt;
using ATEMcontrol.Kern.Simulator;
using ATEMcontrol.Kern.Videohub;

namespace ATEMcontrol.Tests.Projekt;

public sealed class VideohubProjektDienstTests
{
    /// <summary>
    /// Gives each test its own connected simulator, so no state carries over between tests.
    /// </summary>
    private static async Task<SimuliertesVideohub> Verbunden()
    {
        var hub = new SimuliertesVideohub();
        await hub.ConnectAsync("sim", 9990);
        return hub;
    }

    [Fact]
    public async Task Erstellen_nimmt_nur_die_gewaehlten_Bereiche()
    {
        var hub = await Verbunden();

        // Only Routing is requested, so the label and lock sections stay null and only Routing is
        // listed as available.
        var projekt = VideohubProjektDienst.Erstellen(hub, "Hub", "10.0.0.1", [VideohubProjektBereich.Routing]);

        Assert.Equal(hub.Stand.Routes.Count, projekt.Routen!.Count);
        Assert.Null(projekt.Eingangsbeschriftungen);
        Assert.Null(projekt.Sperren);
        Assert.Equal([VideohubProjektBereich.Routing], projekt.VerfuegbareBereiche);
    }

    [Fact]
    public async Task Zurueckspielen_sendet_nur_Unterschiede_und_nennt_Fehlendes_und_fremde_Sperren()
    {
        var hub = await Verbunden();
        var projekt = new VideohubProjekt
        {
            Eingangsbeschriftungen =
            [
                new ProjektPortLabel { Index = 0, Label = "Kamera" },
                new ProjektPortLabel { Index = 1, Label = "Input 2" },
                new ProjektPortLabel { Index = 99, Label = "Fehlt" },
            ],
            Sperren = new Dictionary<string, VideohubLockState> { ["2"] = VideohubLockState.LockedByOther },
        };

        // The project's own sections cover input labels and locks. Only label 0 differs from the
        // hub, so it is the single change, reported one-based as "Eingang 1". Label 1 already
        // matches, so nothing is sent for it. Index 99 is skipped as "Eingang 100". A lock held by
        // another client cannot be set, so output index 2 is skipped as "Ausgang 3" and stays
        // unlocked.
        var bericht = await VideohubProjektDienst.ZurueckspielenAsync(hub, projekt, projekt.VerfuegbareBereiche);

        Assert.Equal(["Eingang 1: „Kamera“"], bericht.Geaendert);
        Assert.Equal("Kamera", hub.Stand.InputLabels[0].Label);
        Assert.Contains(bericht.Uebersprungen, z => z.StartsWith("Eingang 100"));
        Assert.Contains(bericht.Uebersprungen, z => z.StartsWith("Ausgang 3"));
        Assert.Equal(VideohubLockState.Unlocked, hub.Stand.Locks[2]);
        Assert.Empty(bericht.Probleme);
    }

    [Fact]
    public async Task Zurueckspielen_laesst_die_Sperre_eines_anderen_Clients()
    {
        var hub = await Verbunden();
        // Puts output index 4 into a lock held by another client; the report names it one-based as
        // "Ausgang 5".
        await hub.SetLockAsync(4, VideohubLockState.LockedByOther);
        var projekt = new VideohubProjekt { Sperren = new Dictionary<string, VideohubLockState> { ["4"] = VideohubLockState.Unlocked } };

        var bericht = await VideohubProjektDienst.ZurueckspielenAsync(hub, projekt, projekt.VerfuegbareBereiche);

        Assert.Contains(bericht.Uebersprungen, z => z.StartsWith("Ausgang 5"));
        Assert.Equal(VideohubLockState.LockedByOther, hub.Stand.Locks[4]);
    }

    [Fact]
    public async Task Grundzustand_setzt_Namen_und_Routing_zurueck()
    {
        var hub = await Verbunden();
        await hub.SetInputLabelAsync(0, "Kamera");
        await hub.SetOutputLabelAsync(1, "Monitor");
        await hub.SetRouteAsync(1, 0);

        // Three changes are expected: input label 0, output label 1, and the route of output 1,
        // which goes back to input 1.
        var bericht = await VideohubProjektDienst.GrundzustandAsync(hub, routingAuch: true);

        Assert.Equal(3, bericht.Geaendert.Count);
        Assert.Equal("Input 1", hub.Stand.InputLabels[0].Label);
        Assert.Equal("Output 2", hub.Stand.OutputLabels[1].Label);
        Assert.Equal(1, hub.Stand.Routes.Single(r => r.Output == 1).Input);
    }

    [Fact]
    public async Task Zurueckspielen_ohne_Verbindung_meldet_ein_Problem()
    {
        // The hub is never connected, so the failure must show up as exactly one problem in the
        // report rather than as an exception.
        var hub = new SimuliertesVideohub();

        var bericht = await VideohubProjektDienst.ZurueckspielenAsync(hub, new VideohubProjekt(), [VideohubProjektBereich.Beschriftungen]);

        Assert.Single(bericht.Probleme);
    }
}
