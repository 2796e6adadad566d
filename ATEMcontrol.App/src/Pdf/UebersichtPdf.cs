/*
 * Turns a platform-neutral overview sheet into an A4 landscape PDF and lets the user save it
 * through the window's file picker. Zeichne first makes sure a font resolver with a usable
 * TrueType file is registered. Baue then builds a MigraDoc document with a header, a footer and
 * one titled block per table, and PdfSharpCore renders it into a byte array. The dialog class
 * writes those bytes to the chosen location and returns null when there is no storage provider or
 * no target. Font lookup state is static and shared by all calls: the system search runs at most
 * once under a lock, and font bytes are cached per file path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ATEMcontrol.App.ViewModels;
using ATEMcontrol.Kern.Sprache;
using ATEMcontrol.Kern.Geraeteuebersicht;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;

namespace ATEMcontrol.App.Pdf
{
    /// <summary>Sucht einen Ort fürs PDF und schreibt es dorthin.</summary>
    internal sealed class FensterUebersichtDialog : IUebersichtDateidialog
    {
        public FensterUebersichtDialog(Control anker) => _anker = anker;

        private Control _anker;
        /// <summary>
        /// Resolved again on every access, so it yields null while the anchor control is not
        /// attached to a top-level window.
        /// </summary>
        private IStorageProvider Anbieter => TopLevel.GetTopLevel(_anker)?.StorageProvider;

        /// <summary>
        /// Returns null both when no storage provider is available and when the picker is
        /// cancelled, so callers cannot tell the two cases apart.
        /// </summary>
        public async Task<GesicherteUebersicht?> SpeichernUnterAsync(string titel, string vorschlag, byte[] inhalt)
        {
            var anbieter = Anbieter;
            if (anbieter is null) return null;
            var ziel = await anbieter.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = titel,
                SuggestedFileName = vorschlag,
                DefaultExtension = "pdf",
                ShowOverwritePrompt = true,
                FileTypeChoices = new[] { FilePickerFileTypes.Pdf },
            });
            if (ziel is null) return null;

            await using var strom = await ziel.OpenWriteAsync();
            // Truncates an existing file before writing, so that a shorter PDF written over a
            // longer file leaves no old trailing bytes behind.
            if (strom.CanSeek) strom.SetLength(0);
            await strom.WriteAsync(inhalt);
            await strom.FlushAsync();
            // Nicht jeder Speicherort hat einen örtlichen Pfad; dann bleibt nur der Name.
            return new GesicherteUebersicht(ziel.Name, ziel.TryGetLocalPath());
        }

        /// <summary>
        /// Only Windows offers showing the file in its folder; ZeigeImOrdner repeats the check, so
        /// calling it elsewhere does nothing.
        /// </summary>
        public bool KannImOrdnerZeigen => OperatingSystem.IsWindows();

        public void ZeigeImOrdner(string pfad)
        {
            if (OperatingSystem.IsWindows()) ExplorerStarter.Zeige(pfad);
        }
    }

    /// <summary>Erzeugt das PDF aus einem plattformneutralen Blatt.</summary>
    /// <remarks><para>MigraDoc baut das Dokument, PDFsharp schreibt die Datei.</para></remarks>
    public sealed partial class UebersichtPdfZeichner : IUebersichtZeichner
    {
        /// <summary>
        /// Widths are computed from this constant, not read from the page setup, so it must stay in
        /// step with PageFormat.A4 and Landscape in Baue.
        /// </summary>
        private const double SeitenBreite = 841.89;   // DIN-A4 quer
        private const double Rand          = 40;

        /// <exception cref="InvalidOperationException">Es wurde keine brauchbare Schrift gefunden.</exception>
        public byte[] Zeichne(UebersichtBlatt blatt)
        {
            // The font check comes before any document is built, because rendering without a
            // registered resolver would have no font data to embed.
            if (!UebersichtSchriften.StelleSicher())
                throw new InvalidOperationException("Es wurde keine Schrift gefunden, mit der sich das PDF zeichnen ließe.");

            var dokument = Baue(blatt);
            // The true argument requests Unicode text encoding, so umlauts and dashes in the
            // localized strings render correctly.
            var renderer = new PdfDocumentRenderer(true) { Document = dokument };
            renderer.RenderDocument();
            using var strom = new MemoryStream();
            // Passing false keeps the MemoryStream open, so ToArray can still read it afterwards.
            renderer.PdfDocument.Save(strom, false);
            return strom.ToArray();
        }

        private static Document Baue(UebersichtBlatt blatt)
        {
            var dok = new Document();
            dok.Info.Title  = Localization.L("ATEMcontrol — Geräteübersicht");
            dok.Info.Author = "ATEMcontrol";

            // Every paragraph inherits from Normal; the name Arial is only a request, and
            // UebersichtSchriften maps any family to the Arial, Liberation or DejaVu file it
            // found.
            var normal = dok.Styles["Normal"];
            normal.Font.Name = "Arial";
            normal.Font.Size = 9;
            normal.Font.Color = new Color(0x1A, 0x1A, 0x1A);

            var abschnitt = dok.AddSection();
            var seite = abschnitt.PageSetup;
            seite.PageFormat = PageFormat.A4;
            seite.Orientation = Orientation.Landscape;
            seite.LeftMargin = Unit.FromPoint(Rand);
            seite.RightMargin = Unit.FromPoint(Rand);
            // The top and bottom margins are larger than the header and footer distances, so the
            // header line at 30 pt sits clear of a body that starts at 64 pt.
            seite.TopMargin = Unit.FromPoint(64);
            seite.BottomMargin = Unit.FromPoint(56);
            seite.HeaderDistance = Unit.FromPoint(30);
            seite.FooterDistance = Unit.FromPoint(26);

            // Usable width between the margins: 841.89 − 2 × 40 = 761.89 pt. Header tab and column
            // widths rely on this matching the page setup below.
            var breite = SeitenBreite - 2 * Rand;
            Kopf(abschnitt, blatt, breite);
            Fuss(abschnitt, breite);

            // Only the first table title gets zero space before it, so the page does not open with
            // a gap.
            var erste = true;
            foreach (var tabelle in blatt.Tabellen)
            {
                Tabelle(abschnitt, tabelle, breite, erste);
                erste = false;
            }
            return dok;
        }

        private static readonly Color Schwarz = new Color(0x00, 0x00, 0x00);
        private static readonly Color Grau = new Color(0x59, 0x59, 0x59);
        private static readonly Color Hellgrau = new Color(0xE6, 0xE6, 0xE6);
        private static readonly Color Streifen = new Color(0xF6, 0xF6, 0xF6);
        private static readonly Color Linie = new Color(0xE0, 0xE0, 0xE0);

        /// <summary>Titel links, Ausgabezeit rechts auf einer feinen Trennlinie.</summary>
        private static void Kopf(Section abschnitt, UebersichtBlatt blatt, double breite)
        {
            var absatz = abschnitt.Headers.Primary.AddParagraph();
            // A right-aligned tab stop at the full usable width pushes the text after AddTab, the
            // timestamp, flush against the right margin.
            absatz.Format.TabStops.AddTabStop(Unit.FromPoint(breite), TabAlignment.Right);
            absatz.Format.Borders.Bottom.Width = Unit.FromPoint(0.7);
            absatz.Format.Borders.Bottom.Color = new Color(0xB3, 0xB3, 0xB3);
            absatz.Format.Borders.DistanceFromBottom = Unit.FromPoint(4);

            var titel = absatz.AddFormattedText(Localization.L("ATEMcontrol — Geräteübersicht"));
            titel.Bold = true;
            titel.Size = 11;
            absatz.AddTab();
            absatz.AddFormattedText(Localization.L("Stand: %@", UebersichtBauer.StandText(blatt.Erstellt))).Color = Grau;
        }

        /// <summary>
        /// Matches the positional placeholders %1$@ and %2$@ and captures the digit, which Fuss
        /// uses to choose the field type.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("%([12])\\$@")]
        private static partial System.Text.RegularExpressions.Regex SeitenPlatzhalter();

        /// <summary>Seitenzahl rechtsbündig in grau.</summary>
        private static void Fuss(Section abschnitt, double breite)
        {
            var absatz = abschnitt.Footers.Primary.AddParagraph();
            absatz.Format.Alignment = ParagraphAlignment.Right;
            absatz.Format.Font.Size = 9;
            absatz.Format.Font.Color = new Color(0x73, 0x73, 0x73);

            // Die Seitenfelder sind keine losen Werte im Satz, sondern wandern an die Stelle ihrer Platzhalter.
            var satz = Localization.Shared.Text("Seite %1$@ von %2$@");
            // schritt marks the end of the last consumed placeholder. For Seite %1$@ von %2$@, the
            // first match is at index 6, so Seite is added, then the page field, and schritt
            // becomes 10. The next match is at 15, so von is added, then the page count field, and
            // schritt becomes 19, the full length.
            var schritt = 0;
            foreach (System.Text.RegularExpressions.Match treffer in SeitenPlatzhalter().Matches(satz))
            {
                if (treffer.Index > schritt) absatz.AddText(satz.Substring(schritt, treffer.Index - schritt));
                // Digit 1 becomes the current page number; any other captured digit, which can
                // only be 2, becomes the total page count.
                if (treffer.Groups[1].Value == "1") absatz.AddPageField(); else absatz.AddNumPagesField();
                schritt = treffer.Index + treffer.Length;
            }
            if (schritt < satz.Length) absatz.AddText(satz.Substring(schritt));
        }

        private static void Tabelle(Section abschnitt, UebersichtTabelle tabelle, double breite, bool erste)
        {
            var titel = abschnitt.AddParagraph(tabelle.Titel);
            titel.Format.Font.Size = 12;
            titel.Format.Font.Bold = true;
            titel.Format.Font.Color = Schwarz;
            titel.Format.SpaceBefore = Unit.FromPoint(erste ? 0 : 16);
            titel.Format.SpaceAfter = Unit.FromPoint(2);
            // KeepWithNext holds the title together with its subtitle or table, so a heading is
            // never stranded at the bottom of a page.
            titel.Format.KeepWithNext = true;

            if (!string.IsNullOrEmpty(tabelle.Untertitel))
            {
                var unter = abschnitt.AddParagraph(tabelle.Untertitel);
                unter.Format.Font.Color = Grau;
                unter.Format.SpaceAfter = Unit.FromPoint(4);
                unter.Format.KeepWithNext = true;
            }

            // A table with no rows gets no grid at all; its note then follows the title directly,
            // with no extra spacing.
            if (tabelle.Zeilen.Count > 0)
            {
                Raster(abschnitt, tabelle, breite);
                if (!string.IsNullOrEmpty(tabelle.Hinweis)) Hinweis(abschnitt, tabelle.Hinweis, 4);
                return;
            }
            if (!string.IsNullOrEmpty(tabelle.Hinweis)) Hinweis(abschnitt, tabelle.Hinweis, 0);
        }

        private static void Hinweis(Section abschnitt, string text, double vorneAbstand)
        {
            var absatz = abschnitt.AddParagraph(text);
            absatz.Format.Font.Color = Grau;
            absatz.Format.SpaceBefore = Unit.FromPoint(vorneAbstand);
        }

        /// <summary>Rastertabelle; der Kopf hellgrau, die Zeilen gestreift mit dünner Linie darunter.</summary>
        private static void Raster(Section abschnitt, UebersichtTabelle tabelle, double breite)
        {
            var t = abschnitt.AddTable();
            // Cell borders are turned off; the only visible lines are the thin bottom borders that
            // Raster sets on each data row.
            t.Borders.Width = Unit.FromPoint(0);
            t.LeftPadding = t.RightPadding = Unit.FromPoint(6);
            t.TopPadding = t.BottomPadding = Unit.FromPoint(3);

            // Column widths are proportional to Gewicht. For example, weights 1, 2, 1 over 761.89
            // pt give about 190.47, 380.95 and 190.47 pt.
            var gewicht = 0.0;
            foreach (var spalte in tabelle.Spalten) gewicht += spalte.Gewicht;
            foreach (var spalte in tabelle.Spalten) t.AddColumn(Unit.FromPoint(breite * spalte.Gewicht / gewicht));

            var kopf = t.AddRow();
            // HeadingFormat makes MigraDoc repeat this row at the top of each page when the table
            // breaks across pages.
            kopf.HeadingFormat = true;
            kopf.Shading.Color = Hellgrau;
            kopf.Format.Font.Bold = true;
            Fuelle(kopf, tabelle.Spalten, tabelle.Spalten.Select(s => s.Titel).ToList());

            for (var i = 0; i < tabelle.Zeilen.Count; i++)
            {
                var zeile = t.AddRow();
                // Rows with even indices (the first, third and so on) are shaded, which produces
                // the stripes.
                if (i % 2 == 0) zeile.Shading.Color = Streifen;
                zeile.Borders.Bottom.Width = Unit.FromPoint(0.4);
                zeile.Borders.Bottom.Color = Linie;
                Fuelle(zeile, tabelle.Spalten, tabelle.Zeilen[i]);
            }
        }

        /// <summary>
        /// Each row has one cell per column because every column is added before any row. Missing
        /// values fill cells with empty text, and values beyond the column count are ignored.
        /// </summary>
        private static void Fuelle(Row zeile, IReadOnlyList<UebersichtSpalte> spalten, IReadOnlyList<string> werte)
        {
            for (var i = 0; i < spalten.Count; i++)
            {
                var zelle = zeile.Cells[i];
                zelle.VerticalAlignment = VerticalAlignment.Center;
                zelle.AddParagraph(i < werte.Count ? werte[i] : "").Format.Alignment =
                    spalten[i].Ausrichtung == UebersichtAusrichtung.Rechts ? ParagraphAlignment.Right : ParagraphAlignment.Left;
            }
        }
    }

    /// <summary>Liefert PDFsharp/MigraDoc die Schriftdateien: Arial oder eine ähnliche TrueType-Schrift aus dem System.</summary>
    internal sealed class UebersichtSchriften : IFontResolver
    {
        /// <summary>
        /// These are internal face keys passed from ResolveTypeface to GetFont, not real font
        /// family names.
        /// </summary>
        private const string Normal = "Uebersicht-Normal";
        private const string Fett = "Uebersicht-Fett";
        /// <summary>
        /// Records that the search has been attempted, not that it succeeded, so after a failed
        /// search later calls return false without searching again.
        /// </summary>
        private static bool _eingetragen;
        private static readonly object Sperre = new();

        /// <summary>Trägt den Auflöser einmal ein. Findet sich keine Schrift, bleibt er aus und das Blatt lässt sich
        /// nicht zeichnen.</summary>
        public static bool StelleSicher()
        {
            lock (Sperre)
            {
                // Also returns false if other code has since replaced the global resolver with a
                // different type.
                if (_eingetragen) return GlobalFontSettings.FontResolver is UebersichtSchriften s && s.Gefunden;
                var schriften = new UebersichtSchriften(Suchordner());
                if (schriften.Gefunden) GlobalFontSettings.FontResolver = schriften;
                _eingetragen = true;
                return schriften.Gefunden;
            }
        }

        /// <summary>Die Ordner, in denen nach Schriftdateien gesucht wird.</summary>
        internal static IEnumerable<string> Suchordner()
        {
            // Where this special folder does not exist, the path fails the Directory.Exists filter
            // in the constructor and is dropped.
            yield return Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            yield return "/System/Library/Fonts/Supplemental";
            yield return "/Library/Fonts";
            yield return "/usr/share/fonts/truetype/liberation";
            yield return "/usr/share/fonts/truetype/liberation2";
            yield return "/usr/share/fonts/truetype/dejavu";
            yield return "/usr/share/fonts/liberation";
            yield return "/usr/share/fonts/dejavu";
        }

        private readonly string? _normal;
        private readonly string? _fett;

        private UebersichtSchriften(IEnumerable<string> ordner)
        {
            // The existing folders are materialized once, so each Suche call reuses the same
            // checked list.
            var treffer = ordner.Where(Directory.Exists).ToList();
            _normal = Suche(treffer, "arial.ttf", "Arial.ttf", "LiberationSans-Regular.ttf", "DejaVuSans.ttf");
            // If no bold file exists, the regular file is used instead, so bold text still
            // renders, only without a true bold face.
            _fett = Suche(treffer, "arialbd.ttf", "Arial Bold.ttf", "LiberationSans-Bold.ttf",
                          "DejaVuSans-Bold.ttf") ?? _normal;
        }

        public bool Gefunden => _normal is not null;

        /// <summary>
        /// File names form the outer loop, so preference goes by name before folder. For example,
        /// arial.ttf in a later folder wins over LiberationSans-Regular.ttf in an earlier one.
        /// </summary>
        private static string? Suche(IReadOnlyList<string> ordner, params string[] namen)
        {
            foreach (var name in namen)
                foreach (var o in ordner)
                {
                    var voll = Path.Combine(o, name);
                    if (File.Exists(voll)) return voll;
                }
            return null;
        }

        public string DefaultFontName => Normal;

        /// <summary>Jedes Kriterium landet auf einer der beiden Schriften; wo MigraDoc die Fettschrift verlangt,
        /// kommt sie von <see cref="_fett"/>.</summary>
        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
            => Gefunden ? new FontResolverInfo(isBold ? Fett : Normal) : null;

        /// <summary>
        /// The cache is keyed by file path, so when the bold face falls back to the regular file,
        /// both faces share one entry.
        /// </summary>
        private readonly Dictionary<string, byte[]> _bytes = new();

        public byte[]? GetFont(string faceName)
        {
            var datei = faceName == Fett ? _fett : _normal;
            if (datei is null) return null;

            // The lock guards the dictionary, because this resolver instance is global and shared
            // by every rendering.
            lock (_bytes)
            {
                if (!_bytes.TryGetValue(datei, out var bytes)) _bytes[datei] = bytes = File.ReadAllBytes(datei);
                return bytes;
            }
        }
    }
}
