using System.Collections.Generic;
using System.Linq;

namespace ATEMcontrol.Kern.SuperSource;

/// <summary>
/// Erzeugt den Text eines Makros, das die Fenster des Super-Source am Tisch einstellt.
/// </summary>
public static class SuperSourceMacroXml
{
    /// <summary>Den Text der Datei des Makros für die gegebenen Fenster der Super-Source-Ebene.</summary>
    public static string Text(System.Collections.Generic.IEnumerable<SuperSourceBox> fenster, string name)
    {
        // Index 0 is always written; the switcher presumably places the macro when it is imported.
        var zeilen = new List<string>
        {
            $"<Macro index=\"0\" name=\"{Schuetze(name)}\" description=\"Erstellt mit ATEMcontrol\">",
        };
        // Boxes are written in index order whatever order they arrive in; duplicate indices
        // produce duplicate ops.
        foreach (var f in fenster.OrderBy(f => f.Index))
        {
            var nr = f.Index;
            if (!f.IsEnabled)
            {
                // Ein abgeschaltetes Fenster braucht nur den Schaltbefehl.
                zeilen.Add(Op("SuperSourceV2BoxEnable", nr, "enable=\"False\""));
                // Position, size and crop are left untouched on the switcher for disabled boxes.
                continue;
            }
            zeilen.Add(Op("SuperSourceV2BoxEnable", nr, "enable=\"True\""));
            var quelle = f.SourceName;
            // Ohne Quelle wird kein Eingang gesetzt.
            if (quelle is { Length: > 0 })
            {
                zeilen.Add(Op("SuperSourceV2BoxInput", nr, $"input=\"{Schuetze(quelle)}\""));
            }
            zeilen.Add(Op("SuperSourceV2BoxSize", nr, $"size=\"{Zahl(f.Size)}\""));
            zeilen.Add(Op("SuperSourceV2BoxXPosition", nr, $"xPosition=\"{Zahl(f.X)}\""));
            zeilen.Add(Op("SuperSourceV2BoxYPosition", nr, $"yPosition=\"{Zahl(f.Y)}\""));
            // The crop edges are written even when cropping is off, so the stored values survive a
            // later enable.
            zeilen.Add(Op("SuperSourceV2BoxMaskEnable", nr, $"enable=\"{(f.IsCropped ? "True" : "False")}\""));
            zeilen.Add(Op("SuperSourceV2BoxMaskLeft", nr, $"left=\"{Zahl(f.CropLeft)}\""));
            zeilen.Add(Op("SuperSourceV2BoxMaskTop", nr, $"top=\"{Zahl(f.CropTop)}\""));
            zeilen.Add(Op("SuperSourceV2BoxMaskRight", nr, $"right=\"{Zahl(f.CropRight)}\""));
            zeilen.Add(Op("SuperSourceV2BoxMaskBottom", nr, $"bottom=\"{Zahl(f.CropBottom)}\""));
        }
        zeilen.Add("</Macro>");
        // Lines are joined with "\n" and end in one trailing newline, independent of the
        // platform's line ending.
        return string.Join("\n", zeilen) + "\n";
    }

    /// <summary>
    /// Always targets Super Source 0; a second Super Source would need another value here.
    /// </summary>
    private static string Op(string id, int fensterNummer, string rest)
        => $"<Op id=\"{id}\" superSource=\"0\" boxIndex=\"{fensterNummer}\" {rest}/>";

    // Im englischen Zahlenformat, sonst entstünden je nach Kultur Kommas.
    private static string Zahl(double wert) => wert.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);

    // Name und Quelle werden als XML-Attributwerte geschützt.
    private static string Schuetze(string text) => text
        .Replace("&", "&amp;")
        .Replace("<", "&lt;")
        .Replace(">", "&gt;")
        .Replace("\"", "&quot;");
}
