/*
 * Holds the pieces that a saved project file is built from, and the rules for reading and writing
 * that file. Routes keep any JSON fields they do not know, so those fields survive a load and
 * save. The codec writes projects as indented JSON with object keys sorted ordinally, and reads
 * them back using the shared options and converters for dates, lock states and multiview layouts.
 * The comparison helpers compare lists, dictionaries and raw JSON by content. A project's Equals
 * methods use them, so two projects that differ only in unknown fields still count as different. A
 * report collects the lines for changed values, skipped values and problems.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.Videohub;

namespace ATEMcontrol.Kern.Projekt;

/// <summary>Eine Route im Projekt, mit unbekannten Feldern zum Weiterreichen.</summary>
public sealed record ProjektRoute
{
    /// <summary>Der Ausgang, auf dem geschaltet wird.</summary>
    [JsonPropertyName("output")]
    public int Output { get; init; }

    /// <summary>Der Eingang, der geschaltet wird.</summary>
    [JsonPropertyName("input")]
    public int Input { get; init; }

    /// <summary>Felder, die diese Version nicht kennt.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? WeitereFelder { get; set; }

    /// <summary>Macht aus dem Projektfeld die Route im Kern.</summary>
    public VideohubRoute ZuRoute() => new(Output, Input);

    /// <summary>Legt eine Route im Projektfeld an.</summary>
    public static ProjektRoute AusRoute(VideohubRoute route) => new() { Output = route.Output, Input = route.Input };

    /// <summary>Vergleicht Ausgang, Eingang und die unbekannten Felder.</summary>
    public bool Equals(ProjektRoute? andere)
        => andere is not null
           && Output == andere.Output
           && Input == andere.Input
           && ProjektVergleich.Weitere(WeitereFelder, andere.WeitereFelder);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Output, Input);
}

/// <summary>Die Rohwerte der Projektbereiche.</summary>
public static class ProjektBereichErweiterungen
{
    /// <summary>Der Rohwert im Projekt.</summary>
    public static string Rohwert(this AtemProjektBereich bereich) => bereich switch
    {
        AtemProjektBereich.Beschriftungen => "labels",
        AtemProjektBereich.Multiview => "multiview",
        AtemProjektBereich.Streaming => "streaming",
        AtemProjektBereich.Aufnahme => "recording",
        _ => throw new ArgumentOutOfRangeException(nameof(bereich), bereich, null),
    };

    /// <summary>Der Rohwert im Projekt.</summary>
    public static string Rohwert(this VideohubProjektBereich bereich) => bereich switch
    {
        VideohubProjektBereich.Beschriftungen => "labels",
        VideohubProjektBereich.Routing => "routing",
        VideohubProjektBereich.Sperren => "locks",
        _ => throw new ArgumentOutOfRangeException(nameof(bereich), bereich, null),
    };
}

/// <summary>
/// Was beim Anwenden eines Projekts geschehen ist.
/// </summary>
public sealed class ProjektBericht
{
    /// <summary>Steht nichts im Bericht?</summary>
    public bool IstLeer => Geaendert.Count == 0 && Uebersprungen.Count == 0 && Probleme.Count == 0;

    /// <summary>Gibt es etwas, das entgegen der Datei stehen bleibt?</summary>
    public bool HatProbleme => Probleme.Count > 0;

    /// <summary>
    /// Adds a skipped line only once and keeps the first insertion order. The list search is
    /// linear, which is fine for the short lists a report holds.
    /// </summary>
    internal void NenneUebersprungen(string zeile)
    {
        if (!Uebersprungen.Contains(zeile))
        {
            Uebersprungen.Add(zeile);
        }
    }

    /// <summary>Was tatsächlich an das Gerät gegangen ist.</summary>
    public List<string> Geaendert { get; } = new();

    /// <summary>
    /// Was gleich stand oder nicht angewandt wurde.
    /// </summary>
    public List<string> Uebersprungen { get; } = new();

    /// <summary>Was die Hardware nicht angenommen hat.</summary>
    public List<string> Probleme { get; } = new();
}

/// <summary>Kürzt Namen auf eine Höchstlänge.</summary>
internal static class ProjektNamen
{
    /// <summary>
    /// Trims before measuring. For example, "  Kamera 12  " with a limit of 6 becomes "Kamera 12"
    /// (9 characters), is cut to "Kamera" and reports gekuerzt as true.
    /// </summary>
    public static string Gekuerzt(string name, int hoechstens, out bool gekuerzt)
    {
        var getrimmt = name.Trim();
        gekuerzt = getrimmt.Length > hoechstens;
        if (!gekuerzt)
        {
            return getrimmt;
        }

        // If the last kept character is the first half of a surrogate pair, the cut moves back one
        // place. This keeps the pair whole, and the result can then be one character shorter than
        // the limit.
        var stelle = hoechstens;
        if (char.IsHighSurrogate(getrimmt[stelle - 1]))
        {
            stelle--;
        }

        // Trailing spaces are trimmed again because the cut can land just after a space, so
        // "Kamera 12" with a limit of 7 gives "Kamera".
        return getrimmt.Substring(0, stelle).TrimEnd();
    }

    /// <summary>
    /// Builds the note for a shortened name, for example "Eingang 3: Name auf 20 Zeichen gekürzt
    /// („…“)".
    /// </summary>
    public static string Hinweis(string was, string art, int hoechstens, string name)
        => $"{was}: {art} auf {hoechstens} Zeichen gekürzt („{name}“)";
}

/// <summary>
/// Liest und schreibt Projektdateien ohne GUI-Abhängigkeit.
/// </summary>
public static class ProjektCodierer
{
    /// <summary>
    /// These options are shared by encoding and decoding. Null properties are left out when
    /// writing, so a section set to null does not appear in the file at all. The relaxed encoder
    /// writes umlauts and typographic quotes as they are instead of escaping them.
    /// </summary>
    internal static readonly JsonSerializerOptions Optionen = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters =
        {
            new Iso8601Konverter(),
            new SperrzustandKonverter(),
            new AufteilungKonverter(),
        },
    };

    /// <summary>Codiert ein Projekt als JSON-Bytes.</summary>
    public static byte[] Codieren<T>(T projekt)
        where T : class
    {
        // Serialising to a node first lets the tree be re-ordered before writing. A null project
        // gives no node and ends up in the exception.
        var knoten = JsonSerializer.SerializeToNode(projekt, Optionen)
                     ?? throw new JsonException("Das Projekt ergab kein JSON.");
        // The input node is not null at this point, so the sorted copy is not null either.
        var sortierter = Sortiert(knoten)!;
        using var speicher = new MemoryStream();
        // The writer is disposed in its own block so that it flushes into the stream before
        // ToArray reads it. Without that, the bytes could come out empty or cut short. The fixed
        // "\n" line break keeps the output the same on every platform.
        using (var schreiber = new Utf8JsonWriter(
                   speicher,
                   new JsonWriterOptions
                   {
                       Indented = true,
                       Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                       NewLine = "\n",
                   }))
        {
            sortierter.WriteTo(schreiber);
        }

        return speicher.ToArray();
    }

    /// <summary>Codiert ein Projekt als JSON-Text.</summary>
    public static string CodierenAlsText<T>(T projekt)
        where T : class
        => System.Text.Encoding.UTF8.GetString(Codieren(projekt));

    /// <summary>Liest ein Projekt aus JSON-Bytes.</summary>
    public static T Decodieren<T>(ReadOnlySpan<byte> daten)
        where T : class
    {
        // A UTF-8 byte order mark is removed first, so a file saved with the mark reads the same
        // as one without it.
        ReadOnlySpan<byte> byteOrderMarkierung = [0xEF, 0xBB, 0xBF];
        if (daten.StartsWith(byteOrderMarkierung))
        {
            daten = daten[byteOrderMarkierung.Length..];
        }

        // A file that holds only the literal null deserialises to null and is turned into an
        // exception here.
        return JsonSerializer.Deserialize<T>(daten, Optionen)
               ?? throw new JsonException("Die Datei enthält kein Projekt.");
    }

    /// <summary>Liest ein Projekt aus JSON-Text.</summary>
    public static T DecodierenAusText<T>(string text)
        where T : class
        => Decodieren<T>(System.Text.Encoding.UTF8.GetBytes(text));

    // Damit zwei Codierungen desselben Projekts dieselben Bytes ergeben.
    private static JsonNode? Sortiert(JsonNode? knoten)
        => knoten switch
        {
            null => null,
            JsonObject objekt => new JsonObject(objekt
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => new KeyValuePair<string, JsonNode?>(p.Key, Sortiert(p.Value)))),
            JsonArray feld => new JsonArray(feld.Select(Sortiert).ToArray()),
            _ => knoten.DeepClone(),
        };
}

/// <summary>Liest und schreibt Zeiten im ISO-8601-Format mit angehängtem Z.</summary>
internal sealed class Iso8601Konverter : JsonConverter<DateTime>
{
    // Sekundengenau und immer in UTC mit dem Z; das Roundtrip-Format „O“ behielte sonst Nachkommastellen und Offset.
    private const string Form = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    public override DateTime Read(ref Utf8JsonReader leser, Type typ, JsonSerializerOptions optionen)
    {
        // Only JSON strings are accepted, so a date written as a number is rejected.
        if (leser.TokenType != JsonTokenType.String)
        {
            throw new JsonException("Ein Datum muss als Text im ISO-8601-Format stehen.");
        }

        var text = leser.GetString();
        // AssumeUniversal reads a text without an offset as UTC. A text with an offset is
        // converted to UTC, and the result always has the Utc kind.
        if (text is null || !DateTimeOffset.TryParse(
                text,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal
                | System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                out var wert))
        {
            throw new JsonException($"Kein Datum im ISO-8601-Format: „{text}“.");
        }

        return wert.UtcDateTime;
    }

    public override void Write(Utf8JsonWriter schreiber, DateTime wert, JsonSerializerOptions optionen)
    {
        // A value of Unspecified kind is treated as local time by ToUniversalTime.
        var utc = wert.ToUniversalTime();
        // Drops the sub-second ticks, so 12:34:56.789 is written as 12:34:56Z. A written date
        // therefore reads back with no fractional part.
        var sekundengenau = new DateTime(utc.Ticks - (utc.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
        schreiber.WriteStringValue(sekundengenau.ToString(Form, System.Globalization.CultureInfo.InvariantCulture));
    }
}

/// <summary>Liest und schreibt Sperrzustände als den Buchstaben, den VideoHub nennt.</summary>
internal sealed class SperrzustandKonverter : JsonConverter<VideohubLockState>
{
    public override VideohubLockState Read(ref Utf8JsonReader leser, Type typ, JsonSerializerOptions optionen)
    {
        if (leser.TokenType != JsonTokenType.String)
        {
            throw new JsonException("Ein Sperrzustand muss als Buchstabe in Anführungszeichen stehen.");
        }

        // A JSON null string is passed on as an empty text rather than as null.
        return (leser.GetString() ?? "").FromStatusLetter();
    }

    public override void Write(Utf8JsonWriter schreiber, VideohubLockState wert, JsonSerializerOptions optionen)
        => schreiber.WriteStringValue(wert.ToStatusLetter());
}

/// <summary>Liest und schreibt die Multiview-Aufteilung als Zahl.</summary>
internal sealed class AufteilungKonverter : JsonConverter<Multiviewaufteilung>
{
    public override Multiviewaufteilung Read(ref Utf8JsonReader leser, Type typ, JsonSerializerOptions optionen)
    {
        // Negative numbers, fractions and values above the UInt32 range all fail TryGetUInt32. For
        // example, -1 or 2.5 lead to the exception.
        if (leser.TokenType != JsonTokenType.Number || !leser.TryGetUInt32(out var wert))
        {
            throw new JsonException("Eine Multiview-Aufteilung muss eine ganze Zahl sein.");
        }

        return new Multiviewaufteilung(wert);
    }

    public override void Write(Utf8JsonWriter schreiber, Multiviewaufteilung wert, JsonSerializerOptions optionen)
        => schreiber.WriteNumberValue(wert.Wert);
}

/// <summary>Sieht zwei Projekte auf Gleichheit an.</summary>
internal static class ProjektVergleich
{
    /// <summary>
    /// Order matters: [1,2] and [2,1] are not equal. ReferenceEquals covers the case where both are
    /// null. Elements are compared with their default comparer, so ProjektRoute uses its own
    /// Equals, which includes unknown fields.
    /// </summary>
    public static bool Folge<T>(IReadOnlyList<T>? a, IReadOnlyList<T>? b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        if (a is null || b is null)
        {
            return false;
        }

        if (a.Count != b.Count)
        {
            return false;
        }

        var vergleicher = EqualityComparer<T>.Default;
        for (var i = 0; i < a.Count; i++)
        {
            if (!vergleicher.Equals(a[i], b[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Order does not matter here. Matching counts, plus every key of a being found in b with an
    /// equal value, are enough to prove both dictionaries hold the same pairs.
    /// </summary>
    public static bool Woerterbuch<T>(IReadOnlyDictionary<string, T>? a, IReadOnlyDictionary<string, T>? b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        if (a is null || b is null)
        {
            return false;
        }

        if (a.Count != b.Count)
        {
            return false;
        }

        var vergleicher = EqualityComparer<T>.Default;
        foreach (var paar in a)
        {
            if (!b.TryGetValue(paar.Key, out var gegen))
            {
                return false;
            }

            if (!vergleicher.Equals(paar.Value, gegen))
            {
                return false;
            }
        }

        return true;
    }

    // Unbekannte Felder gehören zum Vergleich, sonst sähen Projekte, die sich nur darin unterscheiden, gleich aus.
    public static bool Weitere(Dictionary<string, JsonElement>? a, Dictionary<string, JsonElement>? b)
    {
        // Null and empty are treated alike, so a missing extension dictionary equals an empty one.
        var anzahlA = a?.Count ?? 0;
        var anzahlB = b?.Count ?? 0;
        if (anzahlA != anzahlB)
        {
            return false;
        }

        if (anzahlA == 0)
        {
            return true;
        }

        foreach (var paar in a!)
        {
            if (!b!.TryGetValue(paar.Key, out var gegen))
            {
                return false;
            }

            if (!ElementGleich(paar.Value, gegen))
            {
                return false;
            }
        }

        return true;
    }

    // Wert für Wert und inhalt für inhalt, nicht nach geschriebenem Text – sonst fielen leerzeichen oder eine andere
    // schreibweise in der Datei als Unterschied auf.
    public static bool ElementGleich(JsonElement a, JsonElement b)
    {
        if (a.ValueKind != b.ValueKind)
        {
            return false;
        }

        switch (a.ValueKind)
        {
            case JsonValueKind.Object:
                // Fields of a are counted while they are matched in b. The second pass counts b's
                // fields so that extra fields in b, which the first pass never sees, still make
                // the objects unequal.
                var objektText = 0;
                foreach (var feld in a.EnumerateObject())
                {
                    objektText++;
                    if (!b.TryGetProperty(feld.Name, out var gegen))
                    {
                        return false;
                    }

                    if (!ElementGleich(feld.Value, gegen))
                    {
                        return false;
                    }
                }

                var gegenseite = 0;
                foreach (var feld in b.EnumerateObject())
                {
                    gegenseite++;
                }

                return objektText == gegenseite;

            // Arrays are compared position by position, so the same elements in a different order
            // count as a difference.
            case JsonValueKind.Array:
                var textA = a.EnumerateArray().ToList();
                var textB = b.EnumerateArray().ToList();
                if (textA.Count != textB.Count)
                {
                    return false;
                }

                for (var i = 0; i < textA.Count; i++)
                {
                    if (!ElementGleich(textA[i], textB[i]))
                    {
                        return false;
                    }
                }

                return true;

            case JsonValueKind.String:
                return a.GetString() == b.GetString();

            case JsonValueKind.Number:
                // The decimal comparison makes 1, 1.0 and 1e0 equal. Numbers outside the decimal
                // range fall back to a comparison as double.
                if (a.TryGetDecimal(out var titelB) && b.TryGetDecimal(out var zahlB))
                {
                    return titelB == zahlB;
                }

                return a.GetDouble() == b.GetDouble();

            // For true, false and null, equal kinds already mean equal values.
            default:
                return true;
        }
    }
}
