/*
 * Compares a source device's size with a target's, producing a localized numbers line plus a match
 * flag, which Urteil turns into a localized verdict.
 */
using ATEMcontrol.Kern.Sprache;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
///     Der Satz, der zeigt, ob zwei Geräte zusammenpassen, bevor man etwas überträgt.
/// </summary>
public sealed record Groessenhinweis(string Zahlen, bool Passt)
{
    /// <summary>
    /// Matches only if both counts agree, e.g. 12, 12 against 12, 8 gives Passt false.
    /// </summary>
    public static Groessenhinweis FuerRouter(int eingaenge, int ausgaenge,
        int zielEingaenge, int zielAusgaenge) =>
        new(Localization.L("%1$@×%2$@ → %3$@×%4$@",
                new object[] { $"{eingaenge}", $"{ausgaenge}", $"{zielEingaenge}", $"{zielAusgaenge}" }),
            eingaenge == zielEingaenge && ausgaenge == zielAusgaenge);

    /// <summary>
    /// Only input counts are compared.
    /// </summary>
    public static Groessenhinweis FuerMischer(int eingaenge, int zielEingaenge) =>
        new(Localization.L("%1$@ → %2$@ Eingänge", new object[] { $"{eingaenge}", $"{zielEingaenge}" }),
            eingaenge == zielEingaenge);

    /// <summary>
    /// Looked up anew on every read.
    /// </summary>
    public string Urteil => Localization.L(Passt
        ? "Gleiche Größe."
        : "Verschiedene Größen — was am Ziel fehlt, steht hinterher unter „übersprungen“.");
}
