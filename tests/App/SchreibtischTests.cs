using ATEMcontrol.App.ViewModels;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;

namespace ATEMcontrol.Tests.App;

public class SchreibtischTests
{
    /// <summary>Bis die Meldungen des Hubs über die Oberfläche gelaufen sind, höchstens fünf Sekunden.</summary>
    internal static async Task BisAsync(Func<bool> bedingung)
    {
        var frist = DateTime.UtcNow.AddSeconds(5);
        while (!bedingung())
        {
            Assert.True(DateTime.UtcNow < frist, "Der erwartete Stand kam nicht an.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }

    [AvaloniaFact]
    public async Task Zeilen_folgen_dem_Routing_des_gewaehlten_Hubs()
    {
        var modell = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        modell.Videohubs.SimulatorAnlegenCommand.Execute(null);
        var hub = modell.Videohub!;
        await hub.VerbindenCommand.ExecuteAsync(null);
        await BisAsync(() => hub.Ausgaenge.Count > 0 && modell.Schreibtisch.HatZeilen);

        hub.Ausgaenge[0].GewaehlterEingang = hub.Eingaenge[4];

        await BisAsync(() => modell.Schreibtisch.Zeilen[0] == new SchreibtischZeile(1, "ATEM IN 1", "Input 5"));
    }
}
