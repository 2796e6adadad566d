/*
 * Tests the key-assignment page against a Smart Control panel simulator. VerbundenerSimulator
 * connects the page and drains the dispatcher. Angekommen reads the snapshot the simulator stored
 * under the test folder, so assertions can compare what was sent with what the page shows.
 * Restarts are modelled by a second model built on the same folder.
 */
using ATEMcontrol.App.ViewModels;
using ATEMcontrol.Kern.Panel;
using ATEMcontrol.Kern.Simulator;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;

namespace ATEMcontrol.Tests.App;

/// <summary>Die Seite Tastenbelegung an einem Panel-Simulator, so wie das Hauptfenster sie verbindet.</summary>
public class TastenbelegungTests
{
    private static async Task<SmartControlSeiteModell> VerbundenerSimulator(HauptFensterModell modell)
    {
        // Creates a simulator only when the model has no panel yet, so a panel restored from the
        // folder is reused.
        if (modell.SmartControl is null) modell.SmartControls.SimulatorAnlegenCommand.Execute(null);
        var seite = modell.SmartControl!;
        await seite.VerbindenCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        return seite;
    }

    /// <summary>Was beim Simulator angekommen ist: er legt jeden Stand im Ordner ab.</summary>
    private static PanelSnapshot Angekommen(string ordner, SmartControlSeiteModell seite) =>
        new SimulatorSpeicher(Path.Combine(ordner, "simulatoren")).PanelStand(seite.Kennung)!;

    [AvaloniaFact]
    public async Task Die_Art_einer_Taste_geht_ans_Panel_und_kommt_zurueck()
    {
        var ordner = Fensterprobe.NeuerOrdner();
        var seite = await VerbundenerSimulator(Fensterprobe.Modell(ordner));

        // Setting Art alone sends the kind. After draining the queue, both the snapshot and the
        // page show Destination for the key at index 3.
        seite.Tasten[3].Art = TasteZeile.AlleArten.Single(a => a.Wert == PanelButtonKind.Destination);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(PanelButtonKind.Destination, Angekommen(ordner, seite).Buttons[3].Kind);
        Assert.Equal(PanelButtonKind.Destination, seite.Tasten[3].Art.Wert);
    }

    [AvaloniaFact]
    public async Task Anschluesse_werden_ab_1_gezeigt_ab_0_gesendet_und_leer_geloescht()
    {
        var ordner = Fensterprobe.NeuerOrdner();
        var seite = await VerbundenerSimulator(Fensterprobe.Modell(ordner));
        var zeile = seite.Tasten[2];

        // Ports are shown counting from 1 and sent counting from 0: "12" in C arrives as 11.
        // Clearing A to "" sends -1, and the field stays empty.
        zeile.PortA = "3";
        zeile.PortC = "12";
        zeile.PortA = "";
        Dispatcher.UIThread.RunJobs();

        var taste = Angekommen(ordner, seite).Buttons[2];
        Assert.Equal((-1, 11), (taste.PortA, taste.PortC));
        Assert.Equal(("", "12"), (zeile.PortA, zeile.PortC));
    }

    [AvaloniaFact]
    public async Task Die_Einstellungen_gehen_ans_Panel()
    {
        var ordner = Fensterprobe.NeuerOrdner();
        var seite = await VerbundenerSimulator(Fensterprobe.Modell(ordner));

        // Backlight 40, destination backlight 20 and a required take key must arrive as 40, 20 and
        // TakeMode 1.
        seite.Helligkeit = 40;
        seite.ZielHelligkeit = 20;
        seite.TakeTasteNoetig = true;
        Dispatcher.UIThread.RunJobs();

        var einstellungen = Angekommen(ordner, seite).Settings;
        Assert.Equal((40, 20, 1), (einstellungen.Backlight, einstellungen.DestinationBacklight, einstellungen.TakeMode));
    }

    [AvaloniaFact]
    public async Task Beschriftungen_vom_Router_werden_gezeigt_und_der_Simulator_sagt_es()
    {
        var ordner = Fensterprobe.NeuerOrdner();
        var modell = Fensterprobe.Modell(ordner);
        modell.SmartControls.SimulatorAnlegenCommand.Execute(null);
        // An empty state for the default panel model gets a label on the first key. It is written
        // into the simulator store under this panel's Kennung before connecting. The rebuilt model
        // must then show that label and a non-empty simulator note.
        var stand = SimuliertesPanel.LeererStand(PanelModelle.Voreinstellung);
        stand.Buttons[0].Label = "Kamera 1";
        new SimulatorSpeicher(Path.Combine(ordner, "simulatoren")).SchreibPanel(modell.SmartControl!.Kennung, stand);

        var seite = await VerbundenerSimulator(Fensterprobe.Modell(ordner));

        Assert.Equal("Kamera 1", seite.Tasten[0].Name);
        Assert.NotEqual("", seite.SimulatorHinweis);
    }

    [AvaloniaFact]
    public async Task Das_freie_Raster_des_Simulators_bleibt_nach_dem_Neustart()
    {
        var ordner = Fensterprobe.NeuerOrdner();
        var seite = await VerbundenerSimulator(Fensterprobe.Modell(ordner));
        // Applies a free 4 by 3 grid and sets a port on the key at index 5. After a restart the
        // grid, its 4 × 3 = 12 keys and the port "2" must all come back.
        seite.EigenesRaster = true;
        seite.QuerText = "4";
        seite.HochText = "3";
        seite.RasterUebernehmenCommand.Execute(null);
        seite.Tasten[5].PortB = "2";
        Dispatcher.UIThread.RunJobs();

        var wieder = await VerbundenerSimulator(Fensterprobe.Modell(ordner));

        Assert.True(wieder.ZeigtFreiesRaster);
        Assert.Equal(("4", "3", 12), (wieder.QuerText, wieder.HochText, wieder.Tasten.Count));
        Assert.Equal("2", wieder.Tasten[5].PortB);
    }

    [AvaloniaFact]
    public async Task Die_Seite_zeigt_eine_Zeile_je_Taste()
    {
        var modell = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        var fenster = Fensterprobe.Fenster(modell);
        var seite = await VerbundenerSimulator(modell);
        modell.ZeigeCommand.Execute(Seite.Tastenbelegung);
        Dispatcher.UIThread.RunJobs();

        // Every key must have a realized container in the Tasten list.
        var tasten = fenster.FindControl<ItemsControl>("Tasten")!;
        Assert.Equal(seite.Tasten.Count, tasten.GetRealizedContainers().Count());
    }

    [AvaloniaFact]
    public void Die_Modellwahl_im_Eintrag_laesst_das_freie_Raster_stehen()
    {
        var ordner = Fensterprobe.NeuerOrdner();
        var modell = Fensterprobe.Modell(ordner);
        // Here the window is built for each model and the panel is never connected. After a 4 by 3
        // grid is applied, the old page and the rebuilt model must both name the simulator model
        // "Smart Control 4×3".
        Fensterprobe.Fenster(modell);
        modell.SmartControls.SimulatorAnlegenCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var seite = modell.SmartControl!;
        seite.EigenesRaster = true;
        seite.QuerText = "4";
        seite.HochText = "3";
        seite.RasterUebernehmenCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        var wieder = Fensterprobe.Modell(ordner);
        Fensterprobe.Fenster(wieder);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("Smart Control 4×3", seite.SimModell.Name);
        Assert.Equal("Smart Control 4×3", wieder.SmartControl!.SimModell.Name);
    }
}
