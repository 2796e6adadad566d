/*
 * Tests the device overview export as a PDF. MitHubAsync builds a main-window model in a fresh
 * folder with a Videohub simulator named in Cyrillic and Greek, and waits until its outputs are
 * known. One test runs the save command through Merkdialog, which keeps the bytes, then checks
 * that the file parses, has several pages and contains the name. The other test renders directly
 * and measures where the header ends from word boxes. Both tests read text back with the pdftotext
 * program, which must be on the PATH.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using ATEMcontrol.App.Pdf;
using ATEMcontrol.App.ViewModels;
using ATEMcontrol.Kern.Geraeteuebersicht;
using ATEMcontrol.Tests.Netz;
using Avalonia.Headless.XUnit;
using PdfSharpCore.Pdf.IO;

namespace ATEMcontrol.Tests.App;

public class UebersichtTests
{
    /// <summary>Behält, was gesichert werden soll, statt einen Ort zu erfragen.</summary>
    private sealed class Merkdialog : IUebersichtDateidialog
    {
        /// <summary>
        /// Bytes of the last SpeichernUnterAsync call; null until the save command has run.
        /// </summary>
        public byte[]? Inhalt;

        public Task<GesicherteUebersicht?> SpeichernUnterAsync(string titel, string vorschlag, byte[] inhalt)
        {
            Inhalt = inhalt;
            // Passes the suggested name for both constructor arguments and writes nothing to disk,
            // so saving reports success without a real file dialog.
            return Task.FromResult<GesicherteUebersicht?>(new GesicherteUebersicht(vorschlag, vorschlag));
        }

        public bool KannImOrdnerZeigen => false;

        public void ZeigeImOrdner(string pfad) { }
    }

    /// <summary>Der Text des PDFs über pdftotext (poppler).</summary>
    private static string Text(byte[] pdf, string schalter = "")
    {
        // pdftotext reads from a file, so the bytes go into a fresh folder first; "-" as the
        // output sends the text to standard output.
        var datei = Path.Combine(Fensterprobe.NeuerOrdner(), "uebersicht.pdf");
        File.WriteAllBytes(datei, pdf);
        // schalter goes in front of the file name unchanged: empty gives plain text, "-bbox -f 1
        // -l 1" gives markup with a box per word of page 1.
        using var lauf = Process.Start(new ProcessStartInfo("pdftotext", $"{schalter} \"{datei}\" -")
            { RedirectStandardOutput = true })!;
        // Output is read to the end before waiting so a full pipe cannot stall the process; the
        // wait is capped at 10 s.
        var text = lauf.StandardOutput.ReadToEnd();
        Assert.True(lauf.WaitForExit(10_000));
        return text;
    }

    /// <summary>Der Ordner mit einem verbundenen Videohub-Simulator mit kyrillisch-griechischem Namen.</summary>
    private static async Task<HauptFensterModell> MitHubAsync()
    {
        var modell = Fensterprobe.Modell(Fensterprobe.NeuerOrdner());
        modell.Videohubs.SimulatorAnlegenCommand.Execute(null);
        modell.Videohub!.EigenerName = "Студия Ωμέγα";
        await modell.Videohub.VerbindenCommand.ExecuteAsync(null);
        // Outputs are filled only once the simulator's state has arrived after connecting.
        await Warten.BisAsync(() => modell.Videohub.Ausgaenge.Count > 0);
        return modell;
    }

    [AvaloniaFact]
    public async Task Sichern_liefert_ein_lesbares_PDF_mit_dem_Geraetenamen()
    {
        var modell = await MitHubAsync();
        var dialog = new Merkdialog();
        modell.Uebersicht.Zeichner = new UebersichtPdfZeichner();
        modell.Uebersicht.Dateidialog = dialog;

        await modell.Uebersicht.SichernCommand.ExecuteAsync(null);

        Assert.False(modell.Uebersicht.HatFehler, modell.Uebersicht.Fehler);
        Assert.True(modell.Uebersicht.HatMeldung);
        // Import mode parses the whole document, so a malformed PDF fails here.
        using var dokument = PdfReader.Open(new MemoryStream(dialog.Inhalt!), PdfDocumentOpenMode.Import);
        // Beschriftung und Routing von 40 Ein- und Ausgängen: mehr als eine Seite.
        Assert.True(dokument.PageCount > 1);
        // The extracted text must contain the Cyrillic and Greek name as written, not only its
        // glyphs.
        Assert.Contains("Студия Ωμέγα", Text(dialog.Inhalt!));
    }

    [AvaloniaFact]
    public async Task Datum_im_Kopf_schliesst_am_rechten_Rand()
    {
        var modell = await MitHubAsync();
        // Builds the overview from the model's input and renders it without the save command or
        // dialog.
        var pdf = new UebersichtPdfZeichner().Zeichne(UebersichtBauer.Bauen(modell.UebersichtEingabeBauen()));

        // Words with yMin below 64 pt count as the header; the largest xMax among them must lie
        // within 1 pt inside the 40 pt margin on a landscape A4 page, and may not cross it by more
        // than 0.01 pt.
        var lagen = Text(pdf, "-bbox -f 1 -l 1");
        // Das letzte Wort der Kopfzeile ist die Uhrzeit hinter „Stand:“.
        var kopf = Regex.Matches(lagen, "<word xMin=\"[^\"]+\" yMin=\"([^\"]+)\" xMax=\"([^\"]+)\"")
            .Where(w => double.Parse(w.Groups[1].Value, CultureInfo.InvariantCulture) < 64)
            .Select(w => double.Parse(w.Groups[2].Value, CultureInfo.InvariantCulture))
            .Max();
        // A4 quer ist 841,89 pt breit, der Rand 40 pt.
        Assert.InRange(kopf, 841.89 - 40 - 1, 841.89 - 40 + 0.01);
    }
}
