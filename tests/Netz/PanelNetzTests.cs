using ATEMcontrol.Geraete;
using ATEMcontrol.Kern.Panel;
using ATEMcontrol.Kern.Simulator;

namespace ATEMcontrol.Tests.Netz;

/// <summary>PanelConnection gegen das Ersatzgerät auf 127.0.0.1.</summary>
public sealed class PanelNetzTests : IAsyncLifetime
{
    private readonly PanelGeraet _geraet = new();
    private readonly PanelConnection _panel = new();

    /// <summary>
    /// The port that Starte returns is used at once; the tests then start with a connected panel.
    /// </summary>
    public async Task InitializeAsync() => await _panel.ConnectAsync("127.0.0.1", _geraet.Starte(0));

    public async Task DisposeAsync()
    {
        await _panel.DisposeAsync();
        await _geraet.DisposeAsync();
    }

    /// <summary>
    /// Single throws unless exactly one button has that index.
    /// </summary>
    private PanelButton Taste(int index) => _panel.CurrentSnapshot.Buttons.Single(t => t.Index == index);

    [Fact(Timeout = 10_000)]
    public async Task Setzt_die_Art_einer_Taste()
    {
        await _panel.SetButtonKindAsync(4, PanelButtonKind.Destination);

        await Warten.BisAsync(() => Taste(4).Kind == PanelButtonKind.Destination);
    }

    [Fact(Timeout = 10_000)]
    public async Task Nach_einem_NAK_gehen_die_Quittungen_weiter_auf()
    {
        // Das Gerät hat nur noch 2 × 2 Tasten; der Client kennt noch die 48 vom Verbinden.
        _geraet.Panel.ModellWechseln(PanelModelle.FreieEingabe(2, 2));
        // Button 10 does not exist on the 2 × 2 device, so the device rejects the command and the
        // client reports CommandRejected.
        var fehler = await Assert.ThrowsAsync<PanelClientException>(
            () => _panel.SetButtonPortAsync(10, PanelLevel.A, 1));
        Assert.Equal(PanelClientErrorKind.CommandRejected, fehler.Kind);

        // A command after the rejection must still complete and take effect.
        await _panel.SetDestinationBacklightAsync(10);
        await Warten.BisAsync(() => _panel.CurrentSnapshot.Settings.DestinationBacklight == 10);
    }

    [Fact(Timeout = 10_000)]
    public async Task Eine_unbekannte_Taste_wird_abgelehnt()
    {
        // Das Panel hat 8 × 6 Tasten, von 0 an gezählt.
        var fehler = await Assert.ThrowsAsync<PanelClientException>(
            () => _panel.SetButtonKindAsync(48, PanelButtonKind.Source));
        // Index 48 is one past the last button, 0 to 47; after the rejection neither the device
        // nor the client snapshot may hold it.
        Assert.Equal(PanelClientErrorKind.UnknownButton, fehler.Kind);

        Assert.DoesNotContain(_geraet.Panel.Stand.Buttons, t => t.Index == 48);
        Assert.DoesNotContain(_panel.CurrentSnapshot.Buttons, t => t.Index == 48);
    }
}
