namespace ATEMcontrol.Kern.Sprache;

/// <summary>
///     Anzeige-Sprache der Bedienoberfläche.
/// </summary>
public enum AppLanguage
{
    /// <summary>
    /// Adding a language means providing the interface texts for it too.
    /// </summary>
    De,
    En,
    Fr,
}
