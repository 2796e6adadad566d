namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Ein Kasten der Mini-Vorschau, <c>Breite</c>/<c>Hoehe</c> in der Leinwand der Kachel.
/// </summary>
public sealed class KachelKasten
{
    public bool An { get; init; }

    public double Links { get; init; }

    public double Oben { get; init; }

    public double Breite { get; init; }

    public double Hoehe { get; init; }

    /// <summary>Die Nummer, die in der Mitte des Kastens steht.</summary>
    public string Nummer { get; init; } = "";

    /// <summary>Schreibt die Nummer — erst ab einem Kasten, den man auch lesen kann.</summary>
    public bool ZeigtNummer => An && Breite > 22 && Hoehe > 16;
}
