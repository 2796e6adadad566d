using System.Text.Json;
using System.Text.Json.Serialization;

namespace ATEMcontrol.Kern.SuperSource;

/// <summary>
/// Ein Stapel von SuperSource-Vorlagen, wie er aus der Katalogdatei gelesen wird.
/// </summary>
public sealed record PresetPack
{
    /// <summary>Kennung des Stapels.</summary>
    [JsonPropertyName("id")] public string Id { get; init; } = "";

    /// <summary>"static" oder "animated".</summary>
    [JsonPropertyName("kind")] public string Kind { get; init; } = "";

    /// <summary>Überschrift über dem Stapel.</summary>
    [JsonPropertyName("title")] public string Title { get; init; } = "";

    /// <summary>Die Kapitel, in der Folge die die Datei vorgibt.</summary>
    [JsonPropertyName("chapters")] public IReadOnlyList<PresetChapter> Chapters { get; init; } =
        Array.Empty<PresetChapter>();

    /// <summary>Ob es ein animierter Stapel ist.</summary>
    public bool IsAnimated => Kind == "animated";

    /// <summary>Wie viele Vorlagen darin liegen, über alle Kapitel hinweg.</summary>
    public int PresetCount => Chapters.Sum(k => k.Presets.Count);
}

/// <summary>
/// Die gelesene Fassung des Vorlagen-Katalogs: welche Stapel es gibt, in welcher Folge.
/// </summary>
public sealed record PresetCatalog
{
    /// <summary>Fassung des Formats.</summary>
    [JsonPropertyName("version")] public int Version { get; init; }

    /// <summary>Die Stapel, in der Folge der Datei.</summary>
    [JsonPropertyName("packs")] public IReadOnlyList<PresetPack> Packs { get; init; } =
        Array.Empty<PresetPack>();

    /// <summary>Der erste nicht animierte Stapel.</summary>
    public PresetPack? StaticPack =>
        Packs.FirstOrDefault(p => !p.IsAnimated);

    /// <summary>Der erste animierte Stapel.</summary>
    public PresetPack? AnimatedPack =>
        Packs.FirstOrDefault(p => p.IsAnimated);

    /// <summary>Der leere Katalog.</summary>
    public static PresetCatalog Empty { get; } = new();
}
