/*
 * Tests the streaming and recording page against a connected ATEM simulator, or in one case
 * against a test-mode device. MitSimulatorAsync connects a simulator in a new folder, sets its
 * model, shows the page and loads it once, so each test starts from read state. The tests cover
 * saving and rereading stream settings, start, duration and stop of streaming, models without an
 * encoder, recording with a trimmed file name, and the error display.
 */
using ATEMcontrol.App.ViewModels;
using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.Simulator;
using ATEMcontrol.Kern.Sprache;
using ATEMcontrol.Tests.Netz;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;

namespace ATEMcontrol.Tests.App;

public class StreamAufnahmeTests
{
    /// <summary>Ein verbundener Simulator des Modells, die Seite Streaming und Aufnahme gelesen.</summary>
    private static async Task<(HauptFensterModell Haupt, AtemSeiteModell Atem)> MitSimulatorAsync(string modell)
    {
        var haupt = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        var atem = await Fensterprobe.AngelegtUndVerbunden(haupt.Atems.SimulatorAnlegenCommand, haupt.Atems.Geraete, a => a.VerbindenCommand);
        // The model is chosen by name after the connection exists. The page is loaded afterwards,
        // so it reads what that model offers.
        atem.SimModell = AtemModelle.Nach(modell);
        haupt.ZeigeCommand.Execute(Seite.StreamingUndAufnahme);
        await haupt.StreamAufnahme.LadeAsync();
        Dispatcher.UIThread.RunJobs();
        return (haupt, atem);
    }

    [AvaloniaFact]
    public async Task StreamEinstellungenWerdenGespeichertUndGelesen()
    {
        var (haupt, atem) = await MitSimulatorAsync("ATEM Mini Pro");
        var stream = haupt.StreamAufnahme.Streaming;
        stream.Dienst = "YouTube";
        stream.Schluessel = "abcd";
        // A non-numeric bitrate shows the input hint and disables saving. "8" is accepted and
        // comes back from the switcher as "8.0".
        stream.VideoHoch = "sechs";
        Assert.True(stream.ZeigtEingabeHinweis);
        Assert.False(stream.SpeichernCommand.CanExecute(null));

        stream.VideoHoch = "8";
        await stream.SpeichernCommand.ExecuteAsync(null);
        // Disconnecting empties the fields, so the values checked later can only come from the
        // switcher after reconnecting and loading.
        await atem.TrennenCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("", stream.Dienst);
        await atem.VerbindenCommand.ExecuteAsync(null);
        await haupt.StreamAufnahme.LadeAsync();

        Assert.Equal(("YouTube", "abcd", "8.0"), (stream.Dienst, stream.Schluessel, stream.VideoHoch));
        Assert.False(stream.HatUngespeichertes);
    }

    [AvaloniaFact]
    public async Task StreamStartetZaehltUndStoppt()
    {
        var (haupt, _) = await MitSimulatorAsync("ATEM Mini Pro");
        var stream = haupt.StreamAufnahme.Streaming;

        await stream.StartenCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        // Starting gives state Active and the lamp on. The page then offers stop instead of start,
        // and the reverse after stopping.
        Assert.Equal((MediaTransportState.Active, Licht.An), (stream.Status.State, stream.Lampe));
        Assert.True(stream.ZeigtStoppen);

        // Der Mischer meldet die Dauer nur auf Nachfrage; die Seite fragt jede Sekunde.
        await Warten.BisAsync(() => stream.Status.DurationSeconds >= 1);
        Assert.StartsWith("00:0", stream.Detail);

        await stream.StoppenCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((Licht.Aus, Localization.L("Inaktiv")), (stream.Lampe, stream.Zustandstext));
        Assert.True(stream.ZeigtStarten);
    }

    [AvaloniaFact]
    public async Task OhneEncoderKeineTafeln()
    {
        // This simulated model has neither streaming nor recording. Both panels therefore report
        // "not available", and the page shows no panels at all.
        var (haupt, _) = await MitSimulatorAsync("ATEM Constellation 8K");
        var seite = haupt.StreamAufnahme;

        Assert.True(seite.Streaming.ZeigtNichtVorhanden);
        Assert.True(seite.Aufnahme.ZeigtNichtVorhanden);
        Assert.True(seite.ZeigtNichtsMoeglich);
        Assert.False(seite.ZeigtTafeln);
    }

    [AvaloniaFact]
    public async Task AufnahmeNimmtDenDateinamenUndLaeuft()
    {
        var (haupt, _) = await MitSimulatorAsync("ATEM Mini Pro");
        var aufnahme = haupt.StreamAufnahme.Aufnahme;
        // The simulated Mini Pro offers a single disk, "Disk 1".
        Assert.Equal(["Disk 1"], aufnahme.Datentraeger.Select(d => d.Name));

        // Surrounding spaces are trimmed when recording starts, and the trimmed name then counts
        // as saved.
        aufnahme.Dateiname = "  Probe ";
        await aufnahme.StartenCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("Probe", false), (aufnahme.Dateiname, aufnahme.HatUngespeichertes));
        Assert.Equal(Licht.An, aufnahme.Lampe);

        await aufnahme.StoppenCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(Licht.Aus, aufnahme.Lampe);
    }

    [AvaloniaFact]
    public async Task SeiteSagtNichtVerbundenUndZeigtFehler()
    {
        var haupt = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        Assert.True(haupt.StreamAufnahme.ZeigtNichtVerbunden);

        // Off Windows a new switcher runs in the program's test mode.
        await Fensterprobe.AngelegtUndVerbunden(haupt.Atems.GeraetAnlegenCommand, haupt.Atems.Geraete, a => a.VerbindenCommand);
        haupt.ZeigeCommand.Execute(Seite.StreamingUndAufnahme);
        await haupt.StreamAufnahme.LadeAsync();
        Assert.False(haupt.StreamAufnahme.ZeigtNichtVerbunden);

        // A stop the switcher refuses: it is idle.
        haupt.StreamAufnahme.Streaming.Status = new StreamingStatus { State = MediaTransportState.Active };
        await haupt.StreamAufnahme.Streaming.StoppenCommand.ExecuteAsync(null);
        Assert.False(string.IsNullOrEmpty(haupt.StreamAufnahme.Fehler));
        haupt.StreamAufnahme.FehlerSchliessenCommand.Execute(null);
        Assert.Null(haupt.StreamAufnahme.Fehler);
    }
}
