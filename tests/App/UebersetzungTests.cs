/*
 * Collects every German sentence the program hands to translation and checks each one against the
 * English and French tables. The sentences come from four places: a regex scan of the C# sources
 * in Kern and App, {Satz …} markup in the .axaml views, the expression-bodied strings in
 * SwitcherConnectionState.cs, and the chapter titles in presets.json. All of them go into one set.
 * The test then requires more than 300 distinct sentences, an entry in both languages for each,
 * and the same placeholders in each translation.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ATEMcontrol.Kern.Sprache;

namespace ATEMcontrol.Tests.App;

/// <summary>Jeder deutsche Text, den das Programm übersetzen lässt, steht auf Englisch und Französisch da.</summary>
public class UebersetzungTests
{
    /// <summary>
    /// Matches one regular C# string literal: a quote, then any run of non-quote, non-backslash,
    /// non-newline characters or backslash escape pairs, then a closing quote; escapes stay raw
    /// here and are resolved in Wert.
    /// </summary>
    private const string Zeichenkette = @"""(?:[^""\\\n]|\\.)*""";
    /// <summary>
    /// Also accepts literals joined by +, such as "Teil " + "zwei", so a sentence split across
    /// lines is collected as one; Wert joins the pieces.
    /// </summary>
    private const string Zeichenketten = Zeichenkette + @"(?:\s*\+\s*" + Zeichenkette + ")*";

    // L("…"), L(x ? "…" : "…"), "…".L(), Shared.Text, SatzExtension und die Helfer der Ansichten.
    private static readonly string[] QuelltextMuster =
    [
        @"(?:Localization\s*\.\s*L|Shared\s*\.\s*Text|new\s+SatzExtension|(?<![\w.])(?:L|Satz|Nachstellknopf))\(\s*(?:[\w.!]+\s*\?\s*(" + Zeichenketten + @")\s*:\s*)?(" + Zeichenketten + ")",
        @"(?<![\w.])(?:SetzeSatz|FuegeSchnittZeileHinzu)\([^,()]+,[^,()]+,\s*(" + Zeichenketten + ")",
        @"(?<![\w.])Angabe\([^,()]+,\s*(" + Zeichenketten + ")",
        "(" + Zeichenkette + @")\s*\.\s*L\(",
    ];

    /// <summary>
    /// There is no translation coverage without a solution root, sources and resources on disk, so
    /// this runs against the checked-out tree rather than the built assemblies.
    /// </summary>
    [Fact]
    public void JederSatzHatEnglischUndFranzoesisch()
    {
        // Climbs from the test output folder until a folder holds ATEMcontrol.sln; if none exists
        // up to the root, Parent becomes null and the test ends with an exception.
        var wurzel = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(wurzel.FullName, "ATEMcontrol.sln"))) wurzel = wurzel.Parent!;
        string Lies(string pfad) => File.ReadAllText(Path.Combine(wurzel.FullName, pfad));
        // Strips the quotes of each literal with [1..^1], unescapes it and concatenates the
        // results, so "a\n" + "b" yields a, a newline, then b, as the program sees it at runtime.
        static string Wert(string zeichenketten) =>
            string.Concat(Regex.Matches(zeichenketten, Zeichenkette).Select(m => Regex.Unescape(m.Value[1..^1])));

        // A set, so a sentence used in many places counts once toward the 300.
        var saetze = new HashSet<string>();
        foreach (var datei in new[] { "ATEMcontrol.Kern/src", "ATEMcontrol.App/src" }
                     .SelectMany(d => Directory.EnumerateFiles(Path.Combine(wurzel.FullName, d), "*.cs", SearchOption.AllDirectories)))
        {
            // Blanks out lines that are only // comments so examples in comments are not
            // collected; (?m) makes ^ and $ work per line, and comments after code on the same
            // line stay.
            var text = Regex.Replace(File.ReadAllText(datei), @"(?m)^\s*//.*$", "");
            // Every capture group that took part is one sentence; in the first pattern group 1 is
            // the true branch of a ?: and group 2 the false branch or the sole argument, and
            // g.Success drops group 1 when there is no ternary.
            foreach (var muster in QuelltextMuster)
                saetze.UnionWith(Regex.Matches(text, muster).SelectMany(m => m.Groups.Values.Skip(1))
                    .Where(g => g.Success).Select(g => Wert(g.Value)));
        }
        // Quoted form {Satz 'text'} or unquoted {Satz text}, with an optional xmlns prefix;
        // HtmlDecode turns XML entities such as &amp; back into the characters the view shows.
        foreach (var datei in Directory.EnumerateFiles(Path.Combine(wurzel.FullName, "ATEMcontrol.App/src"), "*.axaml", SearchOption.AllDirectories))
            saetze.UnionWith(Regex.Matches(File.ReadAllText(datei), @"\{(?:\w+:)?Satz\s+(?:'([^']*)'|([^'{}]+?))\s*\}")
                .Select(m => System.Net.WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)));
        // Zur Laufzeit durch L: die Zustände der Verbindung und die Kapitel der SuperSource-Vorlagen.
        saetze.UnionWith(Regex.Matches(Lies("ATEMcontrol.Kern/src/Modelle/SwitcherConnectionState.cs"), @"=>\s*(" + Zeichenkette + ")")
            .Select(m => Wert(m.Groups[1].Value)));
        // Walks packs, then chapters; chapters without a title yield null and are removed by
        // OfType<string>.
        saetze.UnionWith(JsonDocument.Parse(Lies("ATEMcontrol.Kern/src/SuperSource/presets.json")).RootElement
            .GetProperty("packs").EnumerateArray().SelectMany(p => p.GetProperty("chapters").EnumerateArray())
            .Select(k => k.TryGetProperty("title", out var t) ? t.GetString() : null).OfType<string>());

        // If the patterns stopped matching, the set would shrink and the checks below would pass
        // on almost nothing; this floor makes that case fail.
        Assert.True(saetze.Count > 300, $"nur {saetze.Count} Sätze gefunden");
        // Missing means absent from either table; sorting keeps the failure message in a fixed
        // order.
        var fehlt = saetze.Where(s => !Translations.English.ContainsKey(s) || !Translations.French.ContainsKey(s)).Order().ToList();
        Assert.True(fehlt.Count == 0, "Ohne Übersetzung: " + string.Join(" | ", fehlt));
        // Die Platzhalter müssen bleiben, sonst wirft string.Format oder zeigt das Falsche.
        static string Platzhalter(string s) => string.Join(",", Regex.Matches(s, @"%(?:\d+\$)?@|%%").Select(m => m.Value).Order());
        // Compares the sorted lists of %@, %n$@ and %% tokens, so the order may change but tokens
        // may not be lost or renumbered: "%1$@ von %2$@" against "%2$@ of %1$@" passes. The
        // indexers cannot throw here because the previous assertion already passed.
        var verschoben = saetze.Where(s => Platzhalter(s) != Platzhalter(Translations.English[s]) || Platzhalter(s) != Platzhalter(Translations.French[s])).ToList();
        Assert.True(verschoben.Count == 0, "Platzhalter geändert: " + string.Join(" | ", verschoben));
    }
}
