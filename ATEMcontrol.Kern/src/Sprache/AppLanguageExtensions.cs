namespace ATEMcontrol.Kern.Sprache;

/// <summary>Anzeigename und Kultur der Ansichtssprachen.</summary>
public static class AppLanguageExtensions
{
    /// <summary>Bezeichnung im Sprachschalter. Jede Sprache heißt so wie sie selbst heißt.</summary>
    public static string DisplayName(this AppLanguage sprache) => sprache switch
    {
        AppLanguage.De => "Deutsch",
        AppLanguage.En => "English",
        _ => "Français",
    };

    /// <summary>Kulturname der Sprache.</summary>
    public static string CultureName(this AppLanguage sprache) => sprache switch
    {
        AppLanguage.De => "de-DE",
        AppLanguage.En => "en-US",
        _ => "fr-FR",
    };
}
