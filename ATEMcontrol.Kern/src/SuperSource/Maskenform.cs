/*
 * Mask shapes with explicit values 0 to 5, so numeric mappings stay fixed.
 */
namespace ATEMcontrol.Kern.SuperSource;

/// <summary>
///     Bedienfeld <c>Maskenform</c>.
/// </summary>
public enum Maskenform
{
    Herz = 0,
    Kreis = 1,
    Doppelkreis = 2,
    Sechseck = 3,
    Abgerundet = 4,
    Raute = 5,
}
