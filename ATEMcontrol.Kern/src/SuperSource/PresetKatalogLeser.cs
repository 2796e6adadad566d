using System.IO;
using System.Text.Json;

namespace ATEMcontrol.Kern.SuperSource;

/// <summary>
/// Liest den Katalog der Vorlagen, die der Dienst mit seinen Ressourcen mitbringt.
/// </summary>
public static class PresetKatalogLeser
{
    /// <summary>Der Name der eingebetteten Ressource samt der Dateiendung.</summary>
    public const string RessourcenName = "presets.json";

    /// <summary>
    /// The catalogue is read once, on first access to Katalog; every later call gets the same
    /// instance, including the empty one after a failure.
    /// </summary>
    private static readonly System.Lazy<PresetCatalog> Geladen = new(Lade);

    /// <summary>Der Katalog, den der Dienst mit seinen Ressourcen mitbringt, leer wenn er nicht eingebettet ist.</summary>
    public static PresetCatalog Katalog => Geladen.Value;

    /// <summary>
    /// Die Begründung, warum der Katalog leer ist, leer wenn er gelesen werden konnte.
    /// </summary>
    public static string? Fehler { get; private set; }

    /// <summary>
    /// Never throws: any failure yields an empty catalogue and sets Fehler, so callers test Fehler
    /// rather than catching.
    /// </summary>
    private static PresetCatalog Lade()
    {
        try
        {
            // The lookup uses the bare name, so the resource must be embedded under exactly
            // "presets.json" with no namespace prefix, or it is reported as missing.
            using var strom = typeof(PresetKatalogLeser).Assembly.GetManifestResourceStream(RessourcenName);
            if (strom is null)
            {
                Fehler = "Die Vorlagen sind in dieser Fassung nicht enthalten.";
                return PresetCatalog.Empty;
            }
            // A JSON literal null also ends in the empty catalogue, through the fallback in Lies,
            // and leaves Fehler unset.
            return Lies(strom);
        }
        catch (System.Exception ausnahme)
        {
            // Fehler is only set when reading happens, so it stays null until Katalog has been
            // read at least once.
            Fehler = "Die Vorlagen ließen sich nicht lesen: " + ausnahme.Message;
            return PresetCatalog.Empty;
        }
    }

    /// <summary>Liest einen Strom als Katalog der Vorlagen.</summary>
    public static PresetCatalog Lies(System.IO.Stream strom) => System.Text.Json.JsonSerializer.Deserialize<PresetCatalog>(strom) ?? PresetCatalog.Empty;
}
