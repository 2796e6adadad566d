/*
 * Runs the Videohub page models against the simulator the main window creates. The tests cover
 * routing and lock commands, label entry through real TextBoxes in a headless window with the
 * Enter key, a custom port count that must survive a reload, and status texts in the chosen
 * language. Dispatcher.UIThread.RunJobs follows the actions so queued UI updates are applied
 * before the assertions read the models.
 */
using ATEMcontrol.App.ViewModels;
using ATEMcontrol.Kern.Sprache;
using ATEMcontrol.Kern.Videohub;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ATEMcontrol.Tests.App;

/// <summary>Die Videohub-Seite am Simulator, so wie das Hauptfenster sie verbindet.</summary>
public class VideohubSeiteTests
{
    /// <summary>
    /// Creates a simulator entry through the page's command and connects it, returning the
    /// connected page model.
    /// </summary>
    private static Task<VideohubSeiteModell> VerbundenerSimulator(HauptFensterModell modell) =>
        Fensterprobe.AngelegtUndVerbunden(modell.Videohubs.SimulatorAnlegenCommand, modell.Videohubs.Geraete, h => h.VerbindenCommand);

    [AvaloniaFact]
    public async Task Routing_und_Sperre_gehen_an_den_Simulator()
    {
        var hub = await VerbundenerSimulator(Fensterprobe.Modell(Fensterprobe.NeuerOrdner()));
        // List index 1 is output 1 in the device state, both counted from 0.
        var ausgang = hub.Ausgaenge[1];

        // Choosing an input on the row sends the route; list index 4 shows up as input 4 in Stand.
        ausgang.GewaehlterEingang = hub.Eingaenge[4];
        await ausgang.SperreUmschaltenCommand.ExecuteAsync(null);
        // Runs queued UI work so the replies are applied before Stand and Sperre are read.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(4, hub.Stand!.Routes.Single(r => r.Output == 1).Input);
        Assert.Equal(VideohubLockState.OwnedByUs, ausgang.Sperre);
    }

    [AvaloniaFact]
    public async Task Name_geht_mit_der_Eingabetaste_und_ein_zu_langer_wird_markiert()
    {
        var modell = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        // The window and the Videohub page must exist before connecting, so the name boxes are
        // created and bound.
        var fenster = Fensterprobe.Fenster(modell);
        modell.ZeigeCommand.Execute(Seite.Videohub);
        var hub = await VerbundenerSimulator(modell);
        Dispatcher.UIThread.RunJobs();
        // Only boxes bound to input rows, in visual order, so felder[0] edits input 0.
        var felder = fenster.GetVisualDescendants().OfType<TextBox>().Where(t => t.DataContext is EingangZeile).ToList();

        felder[0].Focus();
        felder[0].Text = "Kamera";
        // The name is sent when Enter is pressed in the focused box, not when Text changes.
        fenster.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        felder[1].Focus();
        // 33 characters are too long: the device keeps its default label and the box gets the
        // abgelehnt class.
        felder[1].Text = new string('x', 33);
        fenster.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("Kamera", hub.Stand!.InputLabels[0].Label);
        // Input index 1 keeps the simulator's default label "Input 2".
        Assert.Equal("Input 2", hub.Stand.InputLabels[1].Label);
        Assert.Contains("abgelehnt", felder[1].Classes);
    }

    [AvaloniaFact]
    public async Task Freie_Portzahl_bleibt_im_gespeicherten_Stand()
    {
        var ordner = Fensterprobe.NeuerOrdner();
        var modell = Fensterprobe.Modell(ordner);
        Fensterprobe.Fenster(modell);
        modell.ZeigeCommand.Execute(Seite.Videohub);
        var hub = await VerbundenerSimulator(modell);

        // With EigenePortzahl the typed counts are parsed and applied only when
        // PortzahlUebernehmen runs.
        hub.EigenePortzahl = true;
        hub.EingaengeText = "8";
        hub.AusgaengeText = "4";
        hub.PortzahlUebernehmenCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(4, hub.Ausgaenge.Count);
        // A new model on the same folder reads the stored simulator model, whose name carries
        // inputs x outputs.
        Assert.Equal("Videohub 8x4", Fensterprobe.Modell(ordner).Videohub!.SimModell.Name);
    }

    [AvaloniaFact]
    public async Task Zustand_und_Geraet_stehen_in_der_gewaehlten_Sprache()
    {
        var modell = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        // The language is set before the simulator exists, so its first status text must already
        // be English.
        modell.Sprache = modell.Sprachen.Single(s => s.Wert == AppLanguage.En);
        try
        {
            modell.Videohubs.SimulatorAnlegenCommand.Execute(null);
            var hub = modell.Videohub!;
            Assert.Equal("Not connected", hub.Zustand);

            await hub.VerbindenCommand.ExecuteAsync(null);
            Dispatcher.UIThread.RunJobs();

            Assert.Equal("Connected", hub.Zustand);
            // The device description uses the English wording for its inputs.
            Assert.Contains(" inputs · ", hub.Geraet);
        }
        finally
        {
            Localization.Shared.Language = AppLanguage.De;
        }
    }
}
