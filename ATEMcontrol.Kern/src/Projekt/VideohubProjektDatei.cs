using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using ATEMcontrol.Kern.Videohub;

namespace ATEMcontrol.Kern.Projekt;

/// <summary>
/// Ein gesicherter Stand eines Videohubs: Beschriftungen, Routen und Sperren.
/// </summary>
public sealed record VideohubProjekt
{
    /// <summary>Die Formatversion, die diese Version schreibt.</summary>
    public const int AktuelleFormatversion = 1;

    /// <summary>Die Formatversion der Datei.</summary>
    [JsonPropertyName("formatVersion")]
    public int Formatversion { get; init; } = AktuelleFormatversion;

    /// <summary>Wann der Stand gesichert wurde, in UTC.</summary>
    [JsonPropertyName("savedAt")]
    public DateTime GesichertAm { get; init; } = DateTime.UtcNow;

    /// <summary>Der Name des Geräts beim Sichern.</summary>
    [JsonPropertyName("deviceName")]
    public string GeraetName { get; init; } = "";

    /// <summary>Die Adresse des Geräts beim Sichern.</summary>
    [JsonPropertyName("deviceHost")]
    public string GeraetAdresse { get; init; } = "";

    /// <summary>Die Beschriftungen der Eingänge, falls gesichert.</summary>
    [JsonPropertyName("inputLabels")]
    public IReadOnlyList<ProjektPortLabel>? Eingangsbeschriftungen { get; init; }

    /// <summary>Die Beschriftungen der Ausgänge, falls gesichert.</summary>
    [JsonPropertyName("outputLabels")]
    public IReadOnlyList<ProjektPortLabel>? Ausgangsbeschriftungen { get; init; }

    /// <summary>Die Routen, falls gesichert.</summary>
    [JsonPropertyName("routes")]
    public IReadOnlyList<ProjektRoute>? Routen { get; init; }

    /// <summary>Die Sperren nach Ausgang als Text, falls gesichert.</summary>
    [JsonPropertyName("locks")]
    public IReadOnlyDictionary<string, VideohubLockState>? Sperren { get; init; }

    /// <summary>Felder, die diese Version nicht kennt.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? WeitereFelder { get; set; }

    /// <summary>Die Bereiche, die in der Datei stehen.</summary>
    [JsonIgnore]
    public IReadOnlyList<VideohubProjektBereich> VerfuegbareBereiche
    {
        // A section counts as present when its field is not null, even if it is empty. Labels
        // count as present if either the input or the output list exists.
        get
        {
            var bereiche = new List<VideohubProjektBereich>();
            if (Eingangsbeschriftungen != null || Ausgangsbeschriftungen != null)
            {
                bereiche.Add(VideohubProjektBereich.Beschriftungen);
            }

            // An empty route list still adds Routing, so applying it can affect the device even
            // though it holds no routes.
            if (Routen != null)
            {
                bereiche.Add(VideohubProjektBereich.Routing);
            }

            if (Sperren != null)
            {
                bereiche.Add(VideohubProjektBereich.Sperren);
            }

            return bereiche;
        }
    }

    /// <summary>Stammt die Datei aus einer neueren Version?</summary>
    [JsonIgnore]
    public bool IstNeuerAlsBekannt => Formatversion > AktuelleFormatversion;

    /// <summary>Der Schlüssel, unter dem die Sperre eines Ausgangs steht.</summary>
    public static string SperrSchluessel(int ausgang) => ausgang.ToString(CultureInfo.InvariantCulture);

    /// <summary>Die Sperren nach Ausgangsnummer; Schlüssel, die keine Zahl sind, fallen weg.</summary>
    public IReadOnlyDictionary<int, VideohubLockState> SperrenNachAusgang()
    {
        var ergebnis = new Dictionary<int, VideohubLockState>();
        if (Sperren == null)
        {
            return ergebnis;
        }

        foreach (var paar in Sperren)
        {
            // Keys that are not numbers are skipped. If two keys parse to the same number, such as
            // "1" and "01", the later one in the enumeration wins.
            if (int.TryParse(paar.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ausgang))
            {
                ergebnis[ausgang] = paar.Value;
            }
        }

        return ergebnis;
    }

    /// <summary>Legt die Sperren nach Ausgangsnummer als Projektfeld an.</summary>
    public static IReadOnlyDictionary<string, VideohubLockState> AusSperrenNachAusgang(
        IReadOnlyDictionary<int, VideohubLockState> sperren)
        => sperren.ToDictionary(p => SperrSchluessel(p.Key), p => p.Value);

    /// <summary>Vergleicht alle Felder, Listen und Wörterbücher nach Inhalt.</summary>
    public bool Equals(VideohubProjekt? andere)
        => andere is not null
           && Formatversion == andere.Formatversion
           && GesichertAm == andere.GesichertAm
           && GeraetName == andere.GeraetName
           && GeraetAdresse == andere.GeraetAdresse
           && ProjektVergleich.Folge(Eingangsbeschriftungen, andere.Eingangsbeschriftungen)
           && ProjektVergleich.Folge(Ausgangsbeschriftungen, andere.Ausgangsbeschriftungen)
           && ProjektVergleich.Folge(Routen, andere.Routen)
           && ProjektVergleich.Woerterbuch(Sperren, andere.Sperren)
           && ProjektVergleich.Weitere(WeitereFelder, andere.WeitereFelder);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Formatversion, GesichertAm, GeraetName, GeraetAdresse);
}
