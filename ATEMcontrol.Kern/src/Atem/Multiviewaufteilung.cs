using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Die Aufteilung der Multiview: je Eckviertel ein Bit, das angibt, ob das
/// Viertel in vier kleine Fenster geteilt ist.
/// </summary>
public readonly record struct Multiviewaufteilung
{
    /// Die vier Viertel-Bits (nur die unteren vier Bits zählen).
    public uint Wert { get; }

    /// <summary>
    /// Masking to the low four bits makes deserialized and computed values fit the quarter bits,
    /// e.g. 0x1F becomes 0xF.
    /// </summary>
    [JsonConstructor]
    public Multiviewaufteilung(uint wert) => Wert = wert & 0xF;

    /// <summary>Die oberen Viertel groß, die unteren geteilt.</summary>
    public static Multiviewaufteilung GrossOben => new(0b1100);

    /// <summary>Die unteren Viertel groß, die oberen geteilt.</summary>
    public static Multiviewaufteilung GrossUnten => new(0b0011);

    /// <summary>Die linken Viertel groß.</summary>
    public static Multiviewaufteilung GrossLinks => new(0b1010);

    /// <summary>Die rechten Viertel groß.</summary>
    public static Multiviewaufteilung GrossRechts => new(0b0101);

    /// <summary>Alle vier Viertel geteilt.</summary>
    public static Multiviewaufteilung AlleGleich => new(0b1111);

    /// <summary>Anzeigename der Aufteilung.</summary>
    public string Name => Wert switch
    {
        0b1100 => "Groß oben",
        0b0011 => "Groß unten",
        0b1010 => "Groß links",
        0b0101 => "Groß rechts",
        0b1111 => "Alle gleich groß",
        _ => "Eigene Aufteilung",
    };

    /// <summary>
    /// Bit order: top-left 1, top-right 2, bottom-left 4, bottom-right 8.
    /// </summary>
    private static uint Bit(bool obenZeile, bool linkeSpalte) =>
        (obenZeile, linkeSpalte) switch
        {
            (true, true) => 0b0001,
            (true, false) => 0b0010,
            (false, true) => 0b0100,
            _ => 0b1000,
        };

    /// <summary>Das Viertel an dieser Stelle ist in vier kleine Fenster geteilt.</summary>
    public bool IstKlein(bool obenZeile, bool linkeSpalte) =>
        (Wert & Bit(obenZeile, linkeSpalte)) != 0;

    /// Schaltet das Bit des Viertels an dieser Stelle um.
    public Multiviewaufteilung Umgeschaltet(bool obenZeile, bool linkeSpalte) =>
        new(Wert ^ Bit(obenZeile, linkeSpalte));

    /// <summary>
    /// Wie viele Fenster sichtbar sind: ein großes Viertel zählt eins,
    /// ein geteiltes vier.
    /// </summary>
    public int SichtbareFenster
    {
        get
        {
            // Example: GrossOben (0b1100) splits both bottom quarters, so 4 + 3 + 3 = 10 windows;
            // AlleGleich gives 16.
            var zahl = 4; // eins je Eckstelle
            foreach (var obenZeile in new[] { true, false })
            foreach (var linkeSpalte in new[] { true, false })
            {
                if (IstKlein(obenZeile, linkeSpalte)) zahl += 3; // 4 statt 1
            }

            return zahl;
        }
    }

    /// <summary>
    /// Die Fensternummern eines Eckviertels in einem 4×4-Raster.
    /// </summary>
    public static IReadOnlyList<int> Fensternummern(bool obenZeile, bool linkeSpalte)
    {
        // Each quarter covers a 2×2 block of the 4×4 grid; bottom right gives 10, 11, 14, 15.
        var zeile = obenZeile ? 0 : 2;
        var spalte = linkeSpalte ? 0 : 2;
        return
        [
            zeile * 4 + spalte,
            zeile * 4 + spalte + 1,
            (zeile + 1) * 4 + spalte,
            (zeile + 1) * 4 + spalte + 1,
        ];
    }

    /// <summary>
    /// Die fünf benannten Aufteilungen.
    /// </summary>
    public static IReadOnlyList<Multiviewaufteilung> Benannte { get; } =
    [
        GrossOben, GrossUnten, GrossLinks, GrossRechts, AlleGleich,
    ];
}
