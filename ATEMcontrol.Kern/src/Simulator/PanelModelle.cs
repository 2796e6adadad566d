using System.Linq;

namespace ATEMcontrol.Kern.Simulator;

/// Die bekannten Bediengeräte, die Simulator und Einstellung kennen.
/// Der Name einer frei eingegebenen Tastenform fügt Raster und Tastenzahl zusammen.
public static class PanelModelle
{
    /// Die größte Rasterseite, die ein Bediengerät kennt.
    public const int GroesstesRaster = 16;

    /// Die *Smart Control Pro*.
    public static PanelModell SmartControlPro { get; } = new("Videohub Smart Control Pro", 8, 6);

    /// Was man ohne Gerät verwaltet.
    public static PanelModell Voreinstellung => SmartControlPro;

    /// Alle bekannten Modelle.
    public static System.Collections.Generic.IReadOnlyList<PanelModell> Alle { get; } =
        new[] { SmartControlPro };

    /// Eine Rasterform aus zwei Zahlen, geklammert auf das Größte.
    public static PanelModell FreieEingabe(int quer, int hoch)
    {
        // Values below 1 become 1 and values above GroesstesRaster become it, so 0×20 yields an
        // 8-free grid of 1×16.
        var q = System.Math.Min(System.Math.Max(quer, 1), GroesstesRaster);
        var h = System.Math.Min(System.Math.Max(hoch, 1), GroesstesRaster);
        return new PanelModell($"Smart Control {q}×{h}", q, h);
    }

    /// Den Namen zurück in die Form, die er beschreibt; kennt man den Namen
    /// nicht, gilt die Voreinstellung.
    public static PanelModell Nach(string name)
    {
        // A known model name wins over parsing, so "Videohub Smart Control Pro" keeps its own 8×6
        // shape.
        var bekannt = Alle.FirstOrDefault(m => m.Name == name);
        if (bekannt is not null) return bekannt;
        // The grid size is taken from the last space-separated word, e.g. "Smart Control 4×3"
        // gives "4×3".
        var teile = name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (teile.Length > 0)
        {
            // Both the multiplication sign and a plain x are accepted as separator, so "4x3"
            // parses like "4×3".
            var paar = teile[^1].Split('×', 'x');
            if (paar.Length == 2 && int.TryParse(paar[0], out var q) && int.TryParse(paar[1], out var h))
                return FreieEingabe(q, h);
        }
        // Empty names, names without a size and unparsable sizes all fall back to the default
        // model.
        return Voreinstellung;
    }
}
