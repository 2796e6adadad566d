namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Der Grund, aus dem ein Name für das Gerät nicht taugt.
/// </summary>
public abstract record SwitcherLabelValidationError
{
    /// <summary>
    /// The default arm gives a text to any further subclass that has no arm of its own.
    /// </summary>
    public string Beschreibung => this switch
    {
        Empty => "Der Name darf nicht leer sein.",
        TooLong zuLang => $"Der Name ist zu lang ({zuLang.ActualLength} von maximal {zuLang.MaxLength} Zeichen).",
        _ => "Der Name geht nicht.",
    };

    public sealed record Empty : SwitcherLabelValidationError;

    public sealed record TooLong(int MaxLength, int ActualLength) : SwitcherLabelValidationError;
}
