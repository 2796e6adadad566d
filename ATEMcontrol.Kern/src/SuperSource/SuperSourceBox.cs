using System.Text.Json.Serialization;

namespace ATEMcontrol.Kern.SuperSource;

/// <summary>
/// Ein Bildfenster im Entwurf, noch ehe der Tisch es schaltet.
/// </summary>
/// <remarks>
/// Die Maße gelten, anders als bei SuperSourceRect, in der Einheit des Tisches.
/// </remarks>
public sealed record SuperSourceBox
{
    /// <summary>Die Nummer des Fensters.</summary>
    [JsonPropertyName("i")]
    public int Index { get; init; }

    /// <summary>Ob das Fenster eingeschaltet ist.</summary>
    [JsonPropertyName("on")]
    public bool IsEnabled { get; init; }

    /// <summary>Der Name des gewählten Eingangs, leer wenn keiner gewählt ist.</summary>
    [JsonPropertyName("src")]
    public string? SourceName { get; init; }

    /// <summary>Die Größe in der Einheit des Tisches, Vorgabe 0,5.</summary>
    [JsonPropertyName("size")]
    public double Size { get; init; } = 0.5;

    /// <summary>Die Mitte auf der Leinwand, -16 bis 16.</summary>
    [JsonPropertyName("x")]
    public double X { get; init; }

    /// <summary>Die Mitte auf der Leinwand, -9 bis 9.</summary>
    [JsonPropertyName("y")]
    public double Y { get; init; }

    /// <summary>Ob das Fenster beschnitten ist.</summary>
    [JsonPropertyName("crop")]
    public bool IsCropped { get; init; }

    /// <summary>Die beschnittene Kante von links.</summary>
    [JsonPropertyName("cl")]
    public double CropLeft { get; init; }

    /// <summary>Die beschnittene Kante von rechts.</summary>
    [JsonPropertyName("cr")]
    public double CropRight { get; init; }

    /// <summary>Die beschnittene Kante von oben.</summary>
    [JsonPropertyName("ct")]
    public double CropTop { get; init; }

    /// <summary>Die beschnittene Kante von unten.</summary>
    [JsonPropertyName("cb")]
    public double CropBottom { get; init; }

    /// <summary>Die Breite der Leinwand, 32 Schritte, die Einheit, in der Mittelpunkt und Beschnitt arbeiten.</summary>
    public const double FrameWidth = 32;

    /// <summary>Die Höhe der Leinwand, 18 Schritte.</summary>
    public const double FrameHeight = 18;

    /// <summary>
    /// Der von diesem Fenster belegte Teil der Leinwand, bezogen auf deren Breite und Höhe.
    /// </summary>
    public SuperSourceRect UnitRect
    {
        get
        {
            // At Size 1 the box fills the 32 by 18 canvas, so the half extents are 16 and 9 times
            // Size.
            var halbeBreite = 16 * Size;
            var halbeHoehe = 9 * Size;
            // Crop values are in full-box steps and shrink with the box, which is why they are
            // multiplied by Size.
            var links = X - halbeBreite + (IsCropped ? CropLeft * Size : 0);
            var rechts = X + halbeBreite - (IsCropped ? CropRight * Size : 0);
            // Y grows upward on the switcher, so the top edge adds the half height, while the
            // result below measures downward from the top.
            var oben = Y + halbeHoehe - (IsCropped ? CropTop * Size : 0);
            var unten = Y - halbeHoehe + (IsCropped ? CropBottom * Size : 0);
            // The result is in fractions of the canvas, for example Size 0.5 at X 0 and Y 0 gives
            // (0.25, 0.25, 0.5, 0.5).
            return new SuperSourceRect(
                (links + 16) / FrameWidth,
                (9 - oben) / FrameHeight,
                System.Math.Max(rechts - links, 0) / FrameWidth,
                System.Math.Max(oben - unten, 0) / FrameHeight);
        }
    }
}
