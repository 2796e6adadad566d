/*
 * Runs the save page end to end on a headless window model: a switcher simulator is created and
 * connected, its state is saved through an in-memory dialog, one input label is edited in the
 * saved text, and the file is then loaded and replayed. The report must then name the new label,
 * so the edit has to travel through saving, loading and replaying.
 */
using ATEMcontrol.App.ViewModels;
using Avalonia.Headless.XUnit;

namespace ATEMcontrol.Tests.App;

/// <summary>Die Sichern-Seite mit einem Switcher-Simulator und einem Dateidialog, der die Datei im Speicher hält.</summary>
public class SichernSeiteTests
{
    private sealed class Probedialog : IProjektDateidialog
    {
        public string Text = "";

        public Task<string?> SpeichernUnterAsync(string titel, string vorschlag, string text)
        {
            Text = text;
            return Task.FromResult<string?>(vorschlag);
        }

        /// <summary>
        /// Opening returns whatever Text last holds, the saved text or the test's edit of it, under
        /// a fixed file name.
        /// </summary>
        public Task<GeoeffneteProjektdatei?> OeffnenAsync(string titel) =>
            Task.FromResult<GeoeffneteProjektdatei?>(new("probe.json", Text));
    }

    [AvaloniaFact]
    public async Task Switcherprojekt_sichern_laden_und_zurueckspielen()
    {
        var modell = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        var dialog = new Probedialog();
        modell.Sichern.Dateidialog = dialog;
        await Fensterprobe.AngelegtUndVerbunden(modell.Atems.SimulatorAnlegenCommand, modell.Atems.Geraete, a => a.VerbindenCommand);
        var tafel = modell.Sichern.Atem;

        await tafel.SichernCommand.ExecuteAsync(null);
        // Die Datei wird anders, als das Gerät steht: ein Eingang heißt in ihr anders.
        dialog.Text = dialog.Text.Replace("\"Camera 1\"", "\"Buehne\"");
        await tafel.LadenCommand.ExecuteAsync(null);
        Assert.True(tafel.ZeigtGeladen);
        await tafel.ZurueckspielenCommand.ExecuteAsync(null);

        Assert.Contains("Buehne", tafel.Bericht!.GeaendertText);
    }
}
