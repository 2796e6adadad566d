using System.Windows.Input;
using ATEMcontrol.App;
using ATEMcontrol.App.ViewModels;
using ATEMcontrol.App.Views;
using ATEMcontrol.Kern.Einstellungen;
using ATEMcontrol.Kern.Simulator;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ATEMcontrol.Tests.App.Fensterprobe))]
// Die Sprache ist für das ganze Programm eine: Tests, die sie umstellen, laufen nicht neben anderen.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ATEMcontrol.Tests.App;

/// <summary>Die App ohne Bildschirm, und ein Fenster mit eigenem Ablageort je Test.</summary>
public static class Fensterprobe
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<ATEMcontrol.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Ein leerer Ordner für Einstellungen und Simulatoren.</summary>
    public static string NeuerOrdner() => Directory.CreateTempSubdirectory("atemcontrol-test").FullName;

    /// <summary>Das Modell, wie die App es baut, nur mit Ablage im Ordner.</summary>
    public static HauptFensterModell Modell(string ordner) =>
        new(new Einstellungsspeicher(Path.Combine(ordner, "einstellungen.json")),
            new SimulatorSpeicher(Path.Combine(ordner, "simulatoren")));

    /// <summary>Das Hauptfenster mit dem Modell, gezeigt.</summary>
    public static HauptFenster Fenster(HauptFensterModell modell)
    {
        var fenster = new HauptFenster { DataContext = modell };
        fenster.Show();
        return fenster;
    }

    /// <summary>
    /// Ein Gerät mehr, mit <paramref name="anlegen"/> angelegt (Simulator oder Testbetrieb) und
    /// verbunden; seine Meldungen sind über die Oberfläche gelaufen.
    /// </summary>
    public static async Task<T> AngelegtUndVerbunden<T>(ICommand anlegen, IList<T> geraete, Func<T, IAsyncRelayCommand> verbinden)
    {
        anlegen.Execute(null);
        var geraet = geraete[^1];
        await verbinden(geraet).ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        return geraet;
    }
}
