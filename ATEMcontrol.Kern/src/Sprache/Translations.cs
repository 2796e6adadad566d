/*
 * Reads the English and French translation tables from the embedded JSON resource on first access
 * to either property, then reuses them. The JSON's top-level keys "en" and "fr" each map German
 * text to its translation. A missing resource or a null JSON result throws, while a missing
 * language key gives an empty table.
 */
using System.Text.Json;

namespace ATEMcontrol.Kern.Sprache;

/// <summary>
/// Die Übersetzungstabelle, beim ersten Zugriff aus der eingebetteten Ressource
/// uebersetzungen.json gelesen.
/// </summary>
public static class Translations
{
    public static IReadOnlyDictionary<string, string> English => Geladen.Value.En;

    public static IReadOnlyDictionary<string, string> French => Geladen.Value.Fr;

    /// <summary>
    /// With the default thread-safety mode, Lade runs at most once, and an exception it throws is
    /// cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Tabellen> Geladen = new(Lade);

    private static Tabellen Lade()
    {
        using var stream = typeof(Translations).Assembly
            .GetManifestResourceStream("uebersetzungen.json")
            ?? throw new InvalidOperationException(
                "Die Übersetzungstabelle fehlt im Programm. Sie entsteht aus Gemeinsam/uebersetzungen.json beim Übersetzen.");
        var alle = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)
            ?? throw new InvalidOperationException("Die Übersetzungstabelle ist leer.");
        return new Tabellen(
            alle.TryGetValue("en", out var en) ? en : new Dictionary<string, string>(),
            alle.TryGetValue("fr", out var fr) ? fr : new Dictionary<string, string>());
    }

    private sealed record Tabellen(Dictionary<string, string> En, Dictionary<string, string> Fr);
}
