namespace ATEMcontrol.Kern.Videohub;

/// <summary>Prüft einen neuen Namen, bevor er an den Videohub geht.</summary>
public abstract record VideohubLabelValidationError
{
    /// <summary>Eine Formulierung, die sich unverändert in einer Fehlermeldung verwenden lässt.</summary>
    public string Beschreibung => this switch
    {
        Empty => "Der Name darf nicht leer sein.",
        TooLong(var Max, var Ist) => $"Der Name ist zu lang ({Ist} von maximal {Max} Zeichen).",
        _ => "Der Name ist nicht gültig.",
    };

    public sealed record Empty : VideohubLabelValidationError;
    public sealed record TooLong(int MaxLength, int ActualLength) : VideohubLabelValidationError;
}

/// <summary>Die Namen, die der Videohub annimmt.</summary>
public static class VideohubLabelValidator
{
    /// <summary>Was die Geräte höchstens annehmen.</summary>
    public const int MaxLength = 32;

    /// <summary>
    /// Prüft einen Namen und gibt ihn bereinigt zurück.
    ///
    /// Die Länge ist 32 in *Zeichen*, nicht in Bytes oder sichtbaren Glyphen.
    /// </summary>
    public static (string? AlsBereinigt, VideohubLabelValidationError? Fehler) Validate(string name)
    {
        // Zeilenumbrüche und andere Steuerzeichen gliedern das Protokoll; im Namen werden sie zu Leerzeichen.
        var zeichen = name.ToCharArray();
        for (var i = 0; i < zeichen.Length; i++)
        {
            // Covers CR, LF and tab as well as other control characters, any of which would break
            // the line structure of a command.
            if (char.IsControl(zeichen[i]))
            {
                zeichen[i] = ' ';
            }
        }
        // Trimming happens after replacement, so a name consisting only of line breaks becomes
        // empty and is rejected.
        var bereinigt = new string(zeichen).Trim();
        // Counts UTF-16 code units: a character outside the BMP counts as two, and a combined
        // glyph counts once per code unit.
        var laenge = bereinigt.Length;
        return laenge switch
        {
            0 => (null, new VideohubLabelValidationError.Empty()),
            > MaxLength => (null, new VideohubLabelValidationError.TooLong(MaxLength, laenge)),
            _ => (bereinigt, null),
        };
    }
}
