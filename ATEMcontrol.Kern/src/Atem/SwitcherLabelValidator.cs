namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Prüft Namen gegen die Längen, die das Gerät für lange und kurze Namen erlaubt.
/// </summary>
public static class SwitcherLabelValidator
{
    /// <summary>Prüft einen langen Namen (höchstens 20 Zeichen).</summary>
    public static (string? kanonisch, SwitcherLabelValidationError? fehler) ValidateLongName(string name) =>
        Validate(name, hoechstens: 20);

    /// <summary>Prüft einen kurzen Namen (höchstens 4 Zeichen).</summary>
    public static (string? kanonisch, SwitcherLabelValidationError? fehler) ValidateShortName(string name) =>
        Validate(name, hoechstens: 4);

    /// <summary>
    /// Prüft einen Namen und gibt die bereinigte Fassung zurück; ein ungültiger Name
    /// führt zu einer Ausnahme.
    /// </summary>
    public static string PruefeFuerGeraet(string name, bool langerName)
    {
        // langerName chooses the limit: 20 characters if true, 4 if false.
        var (kanonisch, fehler) = langerName ? ValidateLongName(name) : ValidateShortName(name);
        if (fehler is not null)
        {
            throw AtemClientException.InvalidLabel(fehler);
        }

        // Validate returns a non-null name whenever the error is null, so the null-forgiving
        // operator holds here.
        return kanonisch!;
    }

    /// <summary>Schlägt aus einem langen Namen einen kurzen vor: höchstens die ersten vier Zeichen.</summary>
    public static string SuggestShortName(string longName)
    {
        // Trimming works as in Validate, so "  Kamera 1" becomes "Kame". Whitespace-only input
        // gives an empty suggestion, which ValidateShortName rejects as Empty.
        var kanonisch = longName.Trim();
        if (kanonisch.Length > 4)
        {
            return kanonisch.Substring(0, 4);
        }

        return kanonisch;
    }

    private static (string? kanonisch, SwitcherLabelValidationError? fehler) Validate(
        string name,
        int hoechstens)
    {
        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // counts as two.
        var kanonisch = name.Trim();
        // Empty is checked first, so a name of only whitespace reports Empty and never TooLong.
        if (kanonisch.Length == 0)
        {
            return (null, new SwitcherLabelValidationError.Empty());
        }

        if (kanonisch.Length > hoechstens)
        {
            // The error holds the limit and the trimmed length, for example TooLong(4, 6) for
            // "Kamera" checked as a short name.
            return (null, new SwitcherLabelValidationError.TooLong(hoechstens, kanonisch.Length));
        }

        return (kanonisch, null);
    }
}
