using System.Text;

namespace ATEMcontrol.Kern.Sprache;

/// <summary>
/// Übersetzung der Anzeigetexte in andere Sprachen.
///
/// Rechnet auch die Schreibweise der Platzhalter um: die Tabelle schreibt <c>%@</c> und <c>%1$@</c>,
/// .NET versteht <c>{0}</c>, <c>%%</c> wird <c>%</c>.
///
/// Die Tabelle kommt aus <see cref="Translations"/>.
/// </summary>
public sealed class Localization
{
    public static Localization Shared { get; } = new();

    private AppLanguage _sprache;

    public event EventHandler? LanguageChanged;

    public AppLanguage Language
    {
        get => _sprache;
        set
        {
            // The event fires only on a real change, so setting the same language again triggers
            // no redraw.
            if (_sprache == value)
            {
                return;
            }

            _sprache = value;
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Der deutsche Text in der gewählten Sprache.</summary>
    public string Text(string german) => Language switch
    {
        AppLanguage.En => Translations.English.TryGetValue(german, out var en) ? en : german,
        AppLanguage.Fr => Translations.French.TryGetValue(german, out var fr) ? fr : german,
        _ => german,
    };

    // Kurzschreibung für die gemeinsame Instanz.
    public static string L(string german) => Shared.Text(german);

    /// <summary>
    /// Only this overload converts placeholders; the single-argument L returns the table text with
    /// %@ left as is.
    /// </summary>
    public static string L(string german, params object[] arguments)
        => string.Format(NachDotNetFormat(Shared.Text(german)), arguments);

    /// <summary>Wandelt die Platzhalter <c>%@</c> und <c>%1$@</c> in .NETs <c>{0}</c> um.</summary>
    public static string NachDotNetFormat(string vorlage)
    {
        var ergebnis = new StringBuilder(vorlage.Length);
        var naechsterIndex = 0;
        for (var i = 0; i < vorlage.Length; i++)
        {
            var zeichen = vorlage[i];
            // Literal braces are doubled so string.Format does not read them as placeholders:
            // "{a}" becomes "{{a}}".
            if (zeichen is '{' or '}')
            {
                ergebnis.Append(zeichen).Append(zeichen);
                continue;
            }

            if (zeichen != '%')
            {
                ergebnis.Append(zeichen);
                continue;
            }

            if (i + 1 < vorlage.Length && vorlage[i + 1] == '%')
            {
                ergebnis.Append('%');
                i++;
                continue;
            }

            // %1$@ heißt: das wievielte Argument, in .NETs Zählung von Null an.
            var zifferEnde = i + 1;
            while (zifferEnde < vorlage.Length && char.IsAsciiDigit(vorlage[zifferEnde]))
            {
                zifferEnde++;
            }

            // At least one digit followed by "$@" is required; "%2$@" becomes "{1}".
            if (zifferEnde > i + 1
                && zifferEnde + 1 < vorlage.Length && vorlage[zifferEnde] == '$' && vorlage[zifferEnde + 1] == '@')
            {
                // A position of 0 ("%0$@") gives "{-1}", which string.Format rejects.
                ergebnis.Append('{').Append(int.Parse(vorlage[(i + 1)..zifferEnde]) - 1).Append('}');
                i = zifferEnde + 1;
                continue;
            }

            // %@ nimmt das nächste Argument.
            if (i + 1 < vorlage.Length && vorlage[i + 1] == '@')
            {
                // Numbered and unnumbered placeholders count separately: "%@ %1$@ %@" becomes "{0}
                // {0} {1}".
                ergebnis.Append('{').Append(naechsterIndex++).Append('}');
                i++;
                continue;
            }

            // A lone '%' not followed by '%', '@' or digits and '$@' is copied unchanged.
            ergebnis.Append(zeichen);
        }

        return ergebnis.ToString();
    }
}

/// <summary>Kurzschreibung <c>"…".L()</c> für <see cref="Localization.L(string)"/>.</summary>
public static class LocalizationExtensions
{
    public static string L(this string german) => Localization.L(german);

    public static string L(this string german, params object[] arguments) => Localization.L(german, arguments);
}
