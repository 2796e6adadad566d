using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ATEMcontrol.Kern.Einstellungen;

namespace ATEMcontrol.Kern.SuperSource;

/// <summary>
/// Zuordnung einer Vorlage: welche Kamera im Hintergrund und in welcher Box liegt.
/// </summary>
public sealed record QuellenBelegung
{
    /// <summary>Die Kamera im Hintergrund. <c>null</c> heißt frei.</summary>
    [JsonPropertyName("bg")] public int? Hintergrund { get; init; }

    /// <summary>Kameranummer je Box-Index.</summary>
    [JsonPropertyName("fenster")]
    public Dictionary<int, int> Fenster { get; init; } = new();

    /// <summary>Ob nichts belegt ist.</summary>
    public bool IstLeer => Hintergrund is null && Fenster.Count == 0;
}

/// <summary>
/// Die Kamerabelegung je Vorlage, als JSON-Datei neben den übrigen Einstellungen gemerkt.
/// </summary>
public sealed class VorlagenQuellenSpeicher
{
    /// <summary>
    /// Indented output keeps the settings file readable when opened by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };

    private readonly Dictionary<string, QuellenBelegung> _tabelle;

    /// <summary>Wo die Datei liegt, neben den übrigen Einstellungen.</summary>
    public string Pfad { get; }

    public VorlagenQuellenSpeicher(string? pfad = null)
    {
        Pfad = pfad ?? StandardPfad();
        // The table is read once here; later changes to the file on disk are not picked up.
        _tabelle = Lies();
    }

    /// <summary>
    /// Die Datei liegt im selben Ordner wie die übrigen Einstellungen.
    /// </summary>
    public static string StandardPfad() => Path.Combine(
        Path.GetDirectoryName(Einstellungsspeicher.StandardPfad()) ?? ".", "vorlagen-quellen.json");

    private Dictionary<string, QuellenBelegung> Lies()
    {
        // A missing, unreadable or malformed file yields an empty table, so the program starts
        // with no remembered assignments instead of failing.
        try
        {
            if (!File.Exists(Pfad))
            {
                return new Dictionary<string, QuellenBelegung>();
            }

            return JsonSerializer.Deserialize<Dictionary<string, QuellenBelegung>>(File.ReadAllText(Pfad), Format)
                ?? new Dictionary<string, QuellenBelegung>();
        }
        catch (Exception)
        {
            return new Dictionary<string, QuellenBelegung>();
        }
    }

    /// <summary>Was zu dieser Vorlage aufgeschrieben ist, oder <c>null</c>.</summary>
    public QuellenBelegung? Fuer(string vorlage) => _tabelle.TryGetValue(vorlage, out var b) ? b : null;

    /// <summary>Ob zu dieser Vorlage schon eine Belegung aufgeschrieben ist.</summary>
    public bool Hat(string vorlage) => _tabelle.ContainsKey(vorlage);

    /// <summary>Schreibt die Belegung auf, nimmt den Eintrag aber wieder heraus wenn <paramref name="belegung"/> leer ist.</summary>
    public void Merke(string vorlage, QuellenBelegung belegung)
    {
        // An empty assignment is never stored; it removes the entry, so the file holds only
        // presets with at least one camera.
        if (belegung.IstLeer) { Vergiss(vorlage); return; }
        _tabelle[vorlage] = belegung;
        Schreib();
    }

    /// <summary>Nimmt die Vorlage heraus.</summary>
    public void Vergiss(string vorlage)
    {
        // Nothing is written when the preset had no entry.
        if (!_tabelle.Remove(vorlage)) return;
        Schreib();
    }

    /// <summary>Belegung aus den Quellen der eingeschalteten Boxen einer Vorlage.</summary>
    public static QuellenBelegung Vorschlag(PresetLayout vorlage)
    {
        var fenster = new Dictionary<int, int>();
        // Disabled boxes get no entry, even when their source names a camera.
        foreach (var b in vorlage.Boxes)
        {
            if (!b.IsEnabled) continue;
            if (NummerAus(b.SourceName) is { } nr) fenster[b.Index] = nr;
        }

        // Boxen ohne Kamera als Quelle bleiben ungesetzt.
        return new QuellenBelegung { Fenster = fenster };
    }

    /// <summary>
    /// Die Nummer aus einem Quellnamen der Form <c>Camera{nr}</c>, sonst <c>null</c>.
    /// </summary>
    public static int? NummerAus(string? quelle)
    {
        // The prefix check ignores case, so "camera3" also gives 3.
        if (quelle is null || !quelle.StartsWith("Camera", StringComparison.OrdinalIgnoreCase)) return null;
        // The rest must be a whole number: "Camera12" gives 12, "Camera" or "CameraA" give null.
        return int.TryParse(quelle["Camera".Length..], out var nr) ? nr : null;
    }

    private void Schreib()
    {
        // Write failures are swallowed; the table in memory stays changed while the file keeps its
        // old content.
        try
        {
            var ordner = Path.GetDirectoryName(Pfad);
            if (!string.IsNullOrEmpty(ordner)) Directory.CreateDirectory(ordner);
            // Writing to a side file first and then replacing keeps the old file whole if writing
            // stops halfway.
            var neu = Pfad + ".neu";
            File.WriteAllText(neu, JsonSerializer.Serialize(_tabelle, Format));
            File.Move(neu, Pfad, true);
        }
        catch (Exception)
        {
        }
    }
}
