/*
 * Checks in a headless Avalonia window that showing a page makes that page, and no other, visible,
 * and that no binding warnings are logged along the way. A collecting log sink replaces the global
 * Avalonia logger during the test. One simulated device each of ATEM, Videohub and Smart Control
 * is created and connected, so the pages have data to bind. Every value of Seite is then shown in
 * turn. The page controls are found by the name "Seite" plus the enum value.
 */
using ATEMcontrol.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;

namespace ATEMcontrol.Tests.App;

public class HauptFensterTests
{
    /// <summary>Sammelt, was die Bindungen des Fensters melden.</summary>
    private sealed class Bindungsfehler : ILogSink
    {
        public List<string> Meldungen { get; } = new();

        /// <summary>
        /// Only warnings and errors from the binding area pass, so other log traffic does not fail
        /// the test.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Meldungen.Add(messageTemplate);

        /// <summary>
        /// The template and its values are joined for the failure message. For example, template T
        /// with values 1 and null gives "T | 1 | ", since a null interpolates as empty text.
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues) =>
            Meldungen.Add(string.Join(" | ", new[] { messageTemplate }.Concat(propertyValues.Select(w => $"{w}"))));
    }

    [AvaloniaFact]
    public async Task JedeSeiteWirdDurchZeigeSichtbarOhneBindungsfehler()
    {
        var fehler = new Bindungsfehler();
        Logger.Sink = fehler;
        var modell = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        var fenster = Fensterprobe.Fenster(modell);
        await Fensterprobe.AngelegtUndVerbunden(modell.Atems.SimulatorAnlegenCommand, modell.Atems.Geraete, a => a.VerbindenCommand);
        await Fensterprobe.AngelegtUndVerbunden(modell.Videohubs.SimulatorAnlegenCommand, modell.Videohubs.Geraete, h => h.VerbindenCommand);
        await Fensterprobe.AngelegtUndVerbunden(modell.SmartControls.SimulatorAnlegenCommand, modell.SmartControls.Geraete, p => p.VerbindenCommand);

        foreach (var seite in Enum.GetValues<Seite>())
        {
            modell.ZeigeCommand.Execute(seite);
            fenster.UpdateLayout();
            foreach (var andere in Enum.GetValues<Seite>())
                Assert.Equal(andere == seite, fenster.FindControl<Control>("Seite" + andere)!.IsVisible);
        }
        // The sink is cleared before the final assertion, so a failing count check does not leave
        // the collector on the global logger.
        Logger.Sink = null;

        Assert.True(fehler.Meldungen.Count == 0, string.Join("\n", fehler.Meldungen));
    }
}
