namespace ATEMcontrol.Kern.HyperDeck;

/// <summary>
///     Dateisystem für das Formatieren einer Einschublade
///     (<c>format: fileSystem: …</c>).
/// </summary>
public enum HyperDeckFileSystem
{
    /// <summary>
    /// Only these two file systems can be requested when preparing a slot format.
    /// </summary>
    ExFat,
    HfsPlus,
}
