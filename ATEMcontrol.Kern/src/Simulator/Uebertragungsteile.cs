namespace ATEMcontrol.Kern.Simulator;

/// <summary>
///     Welche Teile des Umschalters übertragen werden sollen.
///     Als <c>[Flags]</c>-Enum: ein/aus je Bereich — mehrere zugleich möglich.
/// </summary>
[Flags]
public enum Uebertragungsteile
{
    /// <summary>
    /// Values are powers of two, so they combine; a new part needs the next free bit.
    /// </summary>
    Keine = 0,
    Beschriftungen = 1,
    Routing = 2,
    Multiview = 4,
    SuperSource = 8,
    Aux = 16,
}
