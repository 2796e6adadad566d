using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ATEMcontrol.Kern.Sprache;

namespace ATEMcontrol.Kern.Einstellungen;

/// <summary>Der Merkzettel: die gemerkten Einstellungen – Sprache, alle Geräte in eigenen Listen
/// je Gattung (ATEMs, Videohubs, SmartControls, HyperDecks) und der Schreibtisch.
///
/// Alte Merkzettel, bevor mehrere Geräte je Art möglich waren: noch eine Adresse je Feld statt
/// der Liste; beim Lesen wird aus ihnen die erste Listenstelle.</summary>
public sealed record Merkzettel
{
    /// <summary>Vorgaben, wenn eine Liste leer ist: die Standardadressen von ATEM, Videohub
    /// und Panel.</summary>
    private const string VorgabeAtem = "192.168.0.240";
    private const string VorgabeVideohub = "192.168.0.73";
    private const string VorgabePanel = "192.168.0.12";
    [JsonPropertyName("sprache")]
    public AppLanguage Sprache { get; init; }

    [JsonPropertyName("atems")]
    public IReadOnlyList<GeraetEintrag> Atems { get; init; } = [];

    [JsonPropertyName("videohubs")]
    public IReadOnlyList<GeraetEintrag> Videohubs { get; init; } = [];

    [JsonPropertyName("smartControls")]
    public IReadOnlyList<GeraetEintrag> SmartControls { get; init; } = [];

    [JsonPropertyName("hyperDecks")]
    public IReadOnlyList<HyperDeckEintrag> HyperDecks { get; init; } = [];

    [JsonPropertyName("schreibtisch")]
    public SchreibtischEinstellungen Schreibtisch { get; init; } = new();

    // Alte Schlüssel (Einzelwert je Gattung): nur zum Lesen – OhneAltschluessel
    // macht daraus beim Lesen die erste Listenstelle.
    [JsonPropertyName("atem")]
    public string? AltAtemAdresse { internal get; init; }

    [JsonPropertyName("videohub")]
    public string? AltVideohubAdresse { internal get; init; }

    [JsonPropertyName("smartControl")]
    public string? AltPanelAdresse { internal get; init; }

    // Bequemlichkeitswert für Starter, Einrichtung und die Tests: die erste Adresse der Liste –
    // fehlt sie, eine Vorgabe, denn „keine Adresse" gibt es nicht mehr.
    [JsonIgnore]
    public string AtemAdresse
    {
        // Reading never returns an empty address: an empty list yields the default.
        get => Atems.Count > 0 ? Atems[0].Adresse : VorgabeAtem;
        init => Atems = ErsteAdresseSetzen(Atems, value);
    }
    [JsonIgnore]
    public string VideohubAdresse
    {
        get => Videohubs.Count > 0 ? Videohubs[0].Adresse : VorgabeVideohub;
        init => Videohubs = ErsteAdresseSetzen(Videohubs, value);
    }
    [JsonIgnore]
    public string PanelAdresse
    {
        get => SmartControls.Count > 0 ? SmartControls[0].Adresse : VorgabePanel;
        init => SmartControls = ErsteAdresseSetzen(SmartControls, value);
    }

    private static IReadOnlyList<GeraetEintrag> ErsteAdresseSetzen(IReadOnlyList<GeraetEintrag>
        liste, string adresse)
    {
        // On an empty list a new entry is created with a fresh random Kennung.
        if (liste.Count == 0) return [new GeraetEintrag { Adresse = adresse }];
        var neu = liste.ToList();
        // Only the address of the first entry changes; its name, model and Kennung stay.
        neu[0] = neu[0] with { Adresse = adresse };
        return neu;
    }

    /// <summary>Einmalaustausch: alte Einzelwerte zu Listen (die alten Adressen bekommen stabile
    /// abgeleitete Kennungen), leere Alt-Werte bleiben unbeachtet.</summary>
    internal Merkzettel OhneAltschluessel()
    {
        // Old single values are used only when the new list is empty; once a list was saved, a
        // leftover old key is ignored.
        var atems = Atems.Count == 0 ? Aus("atem", AltAtemAdresse) : Atems;
        var videohubs = Videohubs.Count == 0 ? Aus("videohub", AltVideohubAdresse) : Videohubs;
        var smartControls = SmartControls.Count == 0 ? Aus("smartControl", AltPanelAdresse) : SmartControls;
        return this with
        {
            Atems = atems,
            Videohubs = videohubs,
            SmartControls = smartControls,
            AltAtemAdresse = null,
            AltVideohubAdresse = null,
            AltPanelAdresse = null,
            Schreibtisch = Schreibtisch is null ? new SchreibtischEinstellungen() : Schreibtisch.Bereinigt(),
        };
    }
    private static IReadOnlyList<GeraetEintrag> Aus(string art, string? adresse) =>
        string.IsNullOrWhiteSpace(adresse)
            ? []
            : [new GeraetEintrag { Kennung = Abgeleitet(art + "|" + adresse), Adresse = adresse }];
    /// <summary>Stabile Kennung für den Simulator einer Gattung.</summary>
    internal static Guid SimulatorKennung(string art) => Abgeleitet(art + "#simulator");

    /// <summary>Stabile Kennung aus einem Schlüssel.</summary>
    private static Guid Abgeleitet(string schluessel)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(schluessel));
        // The first 16 bytes of the SHA-256 digest become the Guid, so the same key always yields
        // the same Kennung across runs and machines; converting the same old file twice gives
        // identical entries.
        return new Guid(bytes.AsSpan(0, 16));
    }

    /// <summary>
    /// Compares list contents element by element, since the record's generated equality would
    /// compare the list references; the old address fields are left out, so a converted and an
    /// unconverted note with the same lists are equal.
    /// </summary>
    public bool Equals(Merkzettel? andere) =>
        andere is not null
        && Sprache == andere.Sprache
        && Atems.SequenceEqual(andere.Atems)
        && Videohubs.SequenceEqual(andere.Videohubs)
        && SmartControls.SequenceEqual(andere.SmartControls)
        && HyperDecks.SequenceEqual(andere.HyperDecks)
        && Schreibtisch.Equals(andere.Schreibtisch);

    /// <summary>
    /// Hashes only the list counts, not contents, which stays consistent with Equals: equal lists
    /// always have equal counts.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Sprache, Atems.Count, Videohubs.Count, SmartControls.Count, HyperDecks.Count, Schreibtisch);
}

/// <summary>Ein gemerktes Gerät einer Gattung im Merkzettel: Adresse, Name, Simulatormodell und
/// <see cref="Kennung"/>.</summary>
public sealed record GeraetEintrag
{
    [JsonPropertyName("adresse")]
    public string Adresse { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";
    /// <summary>Das Modell des Simulators; leer bei einem echten Gerät.</summary>
    [JsonPropertyName("simModell")]
    public string SimModell { get; init; } = "";

    [JsonPropertyName("kennung")]
    public Guid Kennung { get; init; } = Guid.NewGuid();
    /// <summary>Ein Eintrag mit Simulatormodell ist ein Simulator.</summary>
    [JsonIgnore]
    public bool IstSimulator => SimModell.Length > 0;
}
/// <summary>Ein gemerkter HyperDeck: Adresse, Name, Kürzel, Simulatormodell und Kennung.</summary>
public sealed record HyperDeckEintrag
{
    [JsonPropertyName("adresse")]
    public string Adresse { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("kuerzel")]
    public string Kuerzel { get; init; } = "";
    /// <summary>Das Modell des Simulators; leer bei einem echten Gerät.</summary>
    [JsonPropertyName("simModell")]
    public string SimModell { get; init; } = "";

    [JsonPropertyName("kennung")]
    public Guid Kennung { get; init; } = Guid.NewGuid();
    /// <summary>Ein Eintrag mit Simulatormodell ist ein Simulator.</summary>
    [JsonIgnore]
    public bool IstSimulator => SimModell.Length > 0;
}
/// <summary>Ein Eintrag der Verkabelungsliste: Ausgang und Ziel.</summary>
public sealed record VerkabelungsEintrag
{
    [JsonPropertyName("ausgang")]
    public int Ausgang { get; init; }

    [JsonPropertyName("ziel")]
    public string Ziel { get; init; } = "";
}

/// <summary>Liest und schreibt den Merkzettel als JSON; jeder Fehler beim Lesen ergibt einen
/// leeren Merkzettel.</summary>
public sealed class Einstellungsspeicher
{
    public string Pfad { get; }

    public Einstellungsspeicher(string? pfad = null) => Pfad = pfad ?? StandardPfad();

    /// <summary>ATEMcontrol/einstellungen.json unter ApplicationData, sonst unter ~/.config.</summary>
    public static string StandardPfad()
    {
        var basis = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // ApplicationData can be empty on some platforms; then ~/.config is used instead.
        if (string.IsNullOrEmpty(basis))
            basis = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        return Path.Combine(basis, "ATEMcontrol", "einstellungen.json");
    }

    public Merkzettel Lies()
    {
        try
        {
            if (!File.Exists(Pfad)) return new Merkzettel();
            // Deserialize returns null for the JSON literal null; that case, a missing file and
            // any read or parse error all give a default note.
            var m = JsonSerializer.Deserialize<Merkzettel>(File.ReadAllText(Pfad), Format);
            var gemerkt = m ?? new Merkzettel();
            return gemerkt.OhneAltschluessel();
        }
        catch (Exception)
        {
            return new Merkzettel();
        }
    }
    public void Schreib(Merkzettel merkzettel)
    {
        try
        {
            var verzeichnis = Path.GetDirectoryName(Pfad);
            if (!string.IsNullOrEmpty(verzeichnis)) Directory.CreateDirectory(verzeichnis);
            // Writing to a side file and then moving it over the target means a crash mid-write
            // leaves the previous file intact rather than a truncated one.
            var neu = Pfad + ".neu";
            File.WriteAllText(neu, JsonSerializer.Serialize(merkzettel, Format));
            File.Move(neu, Pfad, overwrite: true);
        }
        catch (Exception)
        {
            // Nicht angekommen: beim nächsten Programmstart ist alles wie vorher.
        }
    }

    private static readonly JsonSerializerOptions Format = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
