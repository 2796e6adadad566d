/*
 * Tests the connections page through HauptFensterModell built by Fensterprobe on a folder. Devices
 * created there and an edited name must reappear in a second model built on the same folder. A
 * source name applied on a simulator must reach another switcher through the transfer command. The
 * chosen language must be restored when a model is built again.
 */
using ATEMcontrol.App.ViewModels;
using ATEMcontrol.Kern.Sprache;
using Avalonia.Headless.XUnit;

namespace ATEMcontrol.Tests.App;

/// <summary>Die Seite Verbindungen: Geräte anlegen, sichern, wiederfinden, übertragen.</summary>
public class VerbindungenTests
{
    [AvaloniaFact]
    public void AngelegteGeraeteKommenNachDemNeustartWieder()
    {
        var ordner = Fensterprobe.NeuerOrdner();
        var modell = Fensterprobe.Modell(ordner);
        modell.Atems.SimulatorAnlegenCommand.Execute(null);
        modell.Videohubs.SimulatorAnlegenCommand.Execute(null);
        modell.SmartControls.GeraetAnlegenCommand.Execute(null);
        // The name is changed after the device was created, so the reload also shows that later
        // edits are stored, not only the creation.
        modell.Videohubs.Geraete[0].EigenerName = "Bühne";

        // A second model on the same folder is the restart: only what was stored there can show
        // up.
        var wieder = Fensterprobe.Modell(ordner);

        Assert.True(wieder.Atems.Geraete.Single().IstSimulator);
        Assert.Equal("Bühne", wieder.Videohubs.Geraete.Single().EigenerName);
        // GeraetAnlegen makes a device that is not a simulator, and that flag must survive the
        // reload too.
        Assert.False(wieder.SmartControls.Geraete.Single().IstSimulator);
    }

    [AvaloniaFact]
    public async Task PlanungDesSimulatorsWirdAufDenMischerUebertragen()
    {
        var modell = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        var simulator = await Fensterprobe.AngelegtUndVerbunden(modell.Atems.SimulatorAnlegenCommand, modell.Atems.Geraete, a => a.VerbindenCommand);
        var mischer = await Fensterprobe.AngelegtUndVerbunden(modell.Atems.GeraetAnlegenCommand, modell.Atems.Geraete, a => a.VerbindenCommand);
        var quelle = simulator.Quellen.First();
        quelle.Name = "Kanzel";
        // The name is applied and the test waits until the simulator reports it back, so the
        // transfer reads the confirmed name.
        quelle.NameUebernehmenCommand.Execute(null);
        await ATEMcontrol.Tests.Netz.Warten.BisAsync(() => quelle.NameImMischer == "Kanzel");

        // The source is chosen through Waehle and the target through Ziel, both before the
        // transfer runs.
        modell.Atems.Waehle(simulator);
        modell.Atems.Ziel = mischer;
        await modell.Atems.UebertragenCommand.ExecuteAsync(null);

        // Meldung becomes the failure text when no report is shown.
        Assert.True(modell.Atems.ZeigtBericht, modell.Atems.Meldung);
        // Matched by Nummer, the same source on the target switcher.
        Assert.Equal("Kanzel", mischer.Quellen.First(q => q.Nummer == quelle.Nummer).NameImMischer);
    }

    [AvaloniaFact]
    public void GewaehlteSpracheKommtBeimNaechstenStartWieder()
    {
        var ordner = Fensterprobe.NeuerOrdner();
        var modell = Fensterprobe.Modell(ordner);
        try
        {
            // The language is changed through the model, then the global setting is forced back to
            // German, so the assertion can only pass if the new model restores French from the
            // folder.
            modell.Sprache = modell.Sprachen.Single(s => s.Wert == AppLanguage.Fr);
            Localization.Shared.Language = AppLanguage.De;

            Fensterprobe.Modell(ordner);

            Assert.Equal(AppLanguage.Fr, Localization.Shared.Language);
        }
        finally
        {
            // Localization.Shared is shared by the whole process, so German is restored for the
            // other tests even on failure.
            Localization.Shared.Language = AppLanguage.De;
        }
    }
}
