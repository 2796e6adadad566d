/*
 * Checks that the desk page follows routing on a connected simulated Videohub. Routing the first
 * output to the fifth input must make the first desk row read "ATEM IN 1" with "Input 5".
 */
using ATEMcontrol.App.ViewModels;
using ATEMcontrol.Tests.Netz;
using Avalonia.Headless.XUnit;

namespace ATEMcontrol.Tests.App;

public class SchreibtischTests
{
    [AvaloniaFact]
    public async Task Zeilen_folgen_dem_Routing_des_gewaehlten_Hubs()
    {
        var modell = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        var hub = await Fensterprobe.AngelegtUndVerbunden(modell.Videohubs.SimulatorAnlegenCommand, modell.Videohubs.Geraete, h => h.VerbindenCommand);
        await Warten.BisAsync(() => hub.Ausgaenge.Count > 0 && modell.Schreibtisch.HatZeilen);

        hub.Ausgaenge[0].GewaehlterEingang = hub.Eingaenge[4];

        await Warten.BisAsync(() => modell.Schreibtisch.Zeilen[0] == new SchreibtischZeile(1, "ATEM IN 1", "Input 5"));
    }
}
