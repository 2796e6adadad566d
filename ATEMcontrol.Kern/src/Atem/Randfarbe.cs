using System.Text.Json.Serialization;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Eine Randfarbe aus Rot-, Grün-, Blau- und Alphaanteil
/// </summary>
public readonly record struct Randfarbe {
    /// <summary>
    /// Erstellt eine Randfarbe
    /// </summary>
    /// <param name="rot">Rotanteil</param>
    /// <param name="gruen">Grünanteil</param>
    /// <param name="blau">Blauanteil</param>
    /// <param name="alpha">Alpha, Deckkraft</param>
    [JsonConstructor]
    public Randfarbe(
        double rot,
        double gruen,
        double blau,
        double alpha
    ) {
        // Values are stored as given, with no clamping to 0..1 and no check, so a deserialized
        // colour can carry any double, including NaN or negatives.
        Rot = rot;
        Gruen = gruen;
        Blau = blau;
        Alpha = alpha;
    }

    /// <summary>
    /// Holt den Rotanteil
    /// </summary>
    public double Rot { get; }

    /// <summary>
    /// Holt den Grünanteil
    /// </summary>
    public double Gruen { get; }

    /// <summary>
    /// Holt den Blauanteil
    /// </summary>
    public double Blau { get; }

    /// <summary>
    /// Holt Alpha, die Deckkraft
    /// </summary>
    public double Alpha { get; }

    /// <summary>
    /// Holt den Vorgabewert Randfarbe Weiss, 1, 1, 1, 1
    /// </summary>
    public static Randfarbe Weiss {
        // A new value on each read; as a readonly record struct it compares equal to any other
        // colour of 1, 1, 1, 1.
        get => new(1.0, 1.0, 1.0, 1.0);
    }
}
