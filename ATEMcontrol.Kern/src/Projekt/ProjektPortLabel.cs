/*
 * Maps one Videohub port label between its JSON project form and VideohubPortLabel. Unknown JSON
 * members are kept in WeitereFelder, which the conversions do not carry.
 */
using System.Text.Json.Serialization;
using ATEMcontrol.Kern.Videohub;

namespace ATEMcontrol.Kern.Projekt;

public sealed record ProjektPortLabel
{
    [JsonPropertyName("index")]
    public int Index { get; init; }

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? WeitereFelder { get; set; }

    public VideohubPortLabel ZuPortLabel() => new(Index, Label);

    public static ProjektPortLabel AusPortLabel(VideohubPortLabel label)
    {
        return new ProjektPortLabel
        {
            Index = label.Index,
            Label = label.Label
        };
    }

    /// <summary>
    /// Compares index, label text and the extra JSON fields, the last through
    /// ProjektVergleich.Weitere; GetHashCode uses only index and label.
    /// </summary>
    public bool Equals(ProjektPortLabel? andere)
    {
        return andere is not null
            && Index == andere.Index
            && Label == andere.Label
            && ProjektVergleich.Weitere(WeitereFelder, andere.WeitereFelder);
    }

    public override int GetHashCode() => HashCode.Combine(Index, Label);
}
