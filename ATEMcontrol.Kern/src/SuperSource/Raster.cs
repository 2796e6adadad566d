namespace ATEMcontrol.Kern.SuperSource;

/// <summary>
///     Bedienfeld <c>Raster</c> (fein/mittel/grob).
/// </summary>
public enum Raster
{
    /// <summary>
    /// Explicit numbers fix each step's stored value; do not renumber.
    /// </summary>
    Fein = 0,
    Mittel = 1,
    Grob = 2,
}
