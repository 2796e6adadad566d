/*
 * Holds the contents of a project file as a record mapped to JSON: device name and host, save
 * time, and optional sections for inputs, multiviews, streaming, recording and macros. Properties
 * bind to camelCase English JSON names, and any unmatched JSON members land in WeitereFelder, so
 * they can be written out again. Equality compares lists and extra fields by content through
 * ProjektVergleich, while the hash uses only the scalar fields.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ATEMcontrol.Kern.Projekt;

/// <summary>
/// Inhalt einer Projektdatei. Unbekannte Felder bleiben in <see cref="WeitereFelder"/>
/// erhalten.
/// </summary>
public sealed record AtemProjekt
{
    /// <summary>
    /// A file with a higher version is not rejected here; IstNeuerAlsBekannt only reports it.
    /// </summary>
    public const int AktuelleFormatversion = 1;

    [JsonPropertyName("formatVersion")]
    public int Formatversion { get; init; } = AktuelleFormatversion;

    [JsonPropertyName("savedAt")]
    public DateTime GesichertAm { get; init; } = DateTime.UtcNow;

    [JsonPropertyName("deviceName")]
    public string GeraetName { get; init; } = "";

    [JsonPropertyName("deviceHost")]
    public string GeraetAdresse { get; init; } = "";

    [JsonPropertyName("inputs")]
    public IReadOnlyList<ProjektEingang>? Eingaenge { get; init; }

    [JsonPropertyName("multiviews")]
    public IReadOnlyList<ProjektMultiview>? Multiviews { get; init; }

    [JsonPropertyName("streaming")]
    public ProjektStreaming? Streaming { get; init; }

    [JsonPropertyName("recording")]
    public ProjektAufnahme? Aufnahme { get; init; }

    [JsonPropertyName("macros")]
    public IReadOnlyList<ProjektMakro>? Makros { get; init; }

    /// <summary>
    /// System.Text.Json fills this with every JSON member that no property maps and writes it back
    /// when serializing.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? WeitereFelder { get; set; }

    /// <summary>
    /// Die im Projekt vorhandenen Abschnitte.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<AtemProjektBereich> VerfuegbareBereiche
    {
        get
        {
            // A null section counts as absent, but an empty list still counts as present; macros
            // are never listed here.
            var b = new List<AtemProjektBereich>();
            if (Eingaenge != null) b.Add(AtemProjektBereich.Beschriftungen);
            if (Multiviews != null) b.Add(AtemProjektBereich.Multiview);
            if (Streaming != null) b.Add(AtemProjektBereich.Streaming);
            if (Aufnahme != null) b.Add(AtemProjektBereich.Aufnahme);
            return b;
        }
    }

    /// <summary>Formatversion oberhalb der aktuell unterstützten Version.</summary>
    [JsonIgnore]
    public bool IstNeuerAlsBekannt => Formatversion > AktuelleFormatversion;

    /// <summary>
    /// Replaces the record's generated equality, which would compare list and dictionary references
    /// instead of their contents.
    /// </summary>
    public bool Equals(AtemProjekt? andere)
    {
        if (andere is null) return false;
        return Formatversion == andere.Formatversion &&
            GesichertAm == andere.GesichertAm &&
            GeraetName == andere.GeraetName &&
            GeraetAdresse == andere.GeraetAdresse &&
            ProjektVergleich.Folge(Eingaenge, andere.Eingaenge) &&
            ProjektVergleich.Folge(Multiviews, andere.Multiviews) &&
            Equals(Streaming, andere.Streaming) &&
            Equals(Aufnahme, andere.Aufnahme) &&
            ProjektVergleich.Folge(Makros, andere.Makros) &&
            ProjektVergleich.Weitere(WeitereFelder, andere.WeitereFelder);
    }

    public override int GetHashCode()
    {
        // Leaves out lists and extra fields, so projects that are equal by content still produce
        // the same hash.
        return HashCode.Combine(Formatversion, GesichertAm, GeraetName, GeraetAdresse);
    }

    public AtemProjekt()
    {
    }
}
