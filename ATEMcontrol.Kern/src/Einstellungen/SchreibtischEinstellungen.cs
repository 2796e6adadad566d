using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ATEMcontrol.Kern.Einstellungen;

/// <summary>
/// Einstellungen des optionalen Schreibpults: Schalter, Lage, Skalierung,
/// Deckkraft und Verkabelung der Taster.
/// </summary>
public sealed record SchreibtischEinstellungen
{
    /// <summary>Kleinste mögliche Skalierung in Prozent.</summary>
    public const int KleinsteSkalierung = 50;

    /// <summary>Größte mögliche Skalierung in Prozent.</summary>
    public const int GroessteSkalierung = 300;

    /// <summary>Kleinste Deckkraft des Pults.</summary>
    public const double KleinsteDeckkraft = 0.2;

    /// <summary>Größte Deckkraft des Pults – voll undurchsichtig.</summary>
    public const double GroessteDeckkraft = 1.0;

    /// <summary>Größte erlaubte Ausgangsnummer.</summary>
    public const int HoechsteAusgangsnummer = 288;

    /// <summary>Voreinstellung der Verkabelung: die 15 Eingänge, ein freier Platz, danach die Rackfelder 1 bis 4.</summary>
    public static IReadOnlyList<VerkabelungsEintrag> Vorgabe { get; } = BaueVorgabe();

    /// <summary>
    /// Ob der Text einen freien Platz bezeichnet (<c>frei</c> oder <c>free</c>,
    /// ohne Rücksicht auf Groß- und Kleinschreibung).
    /// </summary>
    public static bool IstFrei(string? text) =>
        text is not null && (text.Trim().Equals("frei", StringComparison.OrdinalIgnoreCase) || text.Trim().Equals("free", StringComparison.OrdinalIgnoreCase));

    [JsonPropertyName("eingeschaltet")]
    public bool Eingeschaltet { get; init; }

    [JsonPropertyName("x")]
    public int X { get; init; } = 40;

    [JsonPropertyName("y")]
    public int Y { get; init; } = 40;

    [JsonPropertyName("skalierung")]
    public int Skalierung { get; init; } = 100;

    [JsonPropertyName("deckkraft")]
    public double Deckkraft { get; init; } = 0.8;

    /// <summary>Verkabelung; vorbesetzt mit <see cref="Vorgabe"/>.</summary>
    [JsonPropertyName("verkabelung")]
    public IReadOnlyList<VerkabelungsEintrag> Verkabelung { get; init; } = Vorgabe;

    /// <summary>Stutzt die Lage- und Durchsichtigkeitswerte auf ihre erlaubten Grenzen und sortiert die Verkabelung.</summary>
    public SchreibtischEinstellungen Bereinigt()
    {
        var bereinigt = new List<VerkabelungsEintrag>();
        var schon = new HashSet<int>();
        // A null Verkabelung, as a deserialized JSON null can produce, falls back to the factory
        // mapping instead of an empty list.
        foreach (var eintrag in Verkabelung ?? Vorgabe)
        {
            // Entries outside 1 to HoechsteAusgangsnummer are dropped, and for a duplicate Ausgang
            // only the first occurrence survives, so later duplicates never overwrite earlier
            // ones.
            if (eintrag is null || eintrag.Ausgang is < 1 or > HoechsteAusgangsnummer || !schon.Add(eintrag.Ausgang))
                continue;
            // A null Ziel becomes an empty string and surrounding blanks are removed, so a later
            // IstFrei check or comparison sees trimmed text.
            bereinigt.Add(eintrag with { Ziel = (eintrag.Ziel ?? "").Trim() });
        }
        // Sorting happens after duplicate removal, so the kept entry for an Ausgang is the first
        // in input order, not the first after sorting.
        bereinigt.Sort((a, b) => a.Ausgang.CompareTo(b.Ausgang));
        // NaN would pass through Math.Clamp unchanged, so it is replaced by the default 0.8 first;
        // infinities are clamped to 0.2 or 1.0.
        return this with
        {
            X = Math.Clamp(X, -32000, 32000),
            Y = Math.Clamp(Y, -32000, 32000),
            Skalierung = Math.Clamp(Skalierung, KleinsteSkalierung, GroessteSkalierung),
            Deckkraft = double.IsNaN(Deckkraft) ? 0.8 : Math.Clamp(Deckkraft, KleinsteDeckkraft, GroessteDeckkraft),
            Verkabelung = bereinigt.AsReadOnly()
        };
    }

    /// <summary>
    /// Ob zwei Einrichtungen in allen Werten und in jeder Verkabelungszeile übereinstimmen.
    /// </summary>
    public bool Equals(SchreibtischEinstellungen? andere) =>
        andere is not null
        && Eingeschaltet == andere.Eingeschaltet && X == andere.X && Y == andere.Y && Skalierung == andere.Skalierung
        && Deckkraft.Equals(andere.Deckkraft)
        && Verkabelung.SequenceEqual(andere.Verkabelung);

    /// <summary>
    /// Only the entry count of Verkabelung enters the hash, which stays consistent with Equals
    /// because equal sequences always have equal lengths.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Eingeschaltet, X, Y, Skalierung, Deckkraft, Verkabelung.Count);

    /// <summary>Der 16. Eingang ist von Haus aus frei; danach stehen die Rackfeldnummern 1 bis 4.</summary>
    private static IReadOnlyList<VerkabelungsEintrag> BaueVorgabe()
    {
        var eintraege = new List<VerkabelungsEintrag>();
        for (var eingang = 1; eingang <= 15; eingang++)
            eintraege.Add(new VerkabelungsEintrag { Ausgang = eingang, Ziel = $"ATEM IN {eingang}" });
        // Ausgang 16 carries the free marker that IstFrei recognises, so the default mapping
        // leaves that slot unassigned.
        eintraege.Add(new VerkabelungsEintrag { Ausgang = 16, Ziel = "frei" });
        for (var feld = 17; feld <= 20; feld++)
            eintraege.Add(new VerkabelungsEintrag { Ausgang = feld, Ziel = $"Rackfeld {feld - 16}" });
        return eintraege.AsReadOnly();
    }
}
