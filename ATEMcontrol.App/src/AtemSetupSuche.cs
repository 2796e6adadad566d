using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ATEMcontrol.App;

/// <summary>
/// Wo auf dem Rechner das Umschaltprogramm des Mischers liegt.
///
/// <para>
/// Geprüft wird erst der Registrierungseintrag, den das Umschaltprogramm beim
/// Installieren schreibt, und nur wenn der fehlt, ein Gang über die
/// Programmordner.
/// </para>
/// </summary>
public static class AtemSetupSuche
{
    /// <summary>Wie das Umschaltprogramm heisst.</summary>
    public const string Dateiname = "ATEM Setup.exe";

    /// <summary>
    /// Der Ordner des Herstellers unter den Programmordnern; darunter wird bis zur
    /// Tiefe <see cref="Tiefe"/> gesucht.
    /// </summary>
    public const string Herstellerordner = "Blackmagic Design";

    /// <summary>
    /// Search depth below the vendor folder, passed on as the maximum recursion depth of the file
    /// enumeration.
    /// </summary>
    public const int Tiefe = 3;

    public static SetupFund Finde(ISetupSicht sicht)
    {
        var gesucht = new List<string>();

        foreach (var schluessel in Registrierungsschluessel)
        {
            gesucht.Add("HKLM\\" + schluessel);
            // App Paths stores the default value possibly padded or quoted; both are stripped so
            // the file check sees a bare path.
            var wert = sicht.Registrierungswert(schluessel)?.Trim().Trim('"');
            // A registry entry pointing to a file that no longer exists is skipped, and the search
            // moves on.
            if (!string.IsNullOrEmpty(wert) && sicht.DateiVorhanden(wert))
                return new SetupFund(wert, gesucht);
        }

        // On 32-bit systems both program folder entries can be the same path or empty; duplicates
        // and blanks are dropped so no folder is searched twice.
        foreach (var programme in sicht.Programmordner.Where(o => !string.IsNullOrWhiteSpace(o)).Distinct(
                     StringComparer.OrdinalIgnoreCase))
        {
            var ordner = Path.Combine(programme, Herstellerordner);
            gesucht.Add(ordner);
            // Sorting makes the choice repeatable when several copies are found, whatever order
            // the file system returns.
            var fund = sicht.DateienSuchen(ordner, Dateiname, Tiefe)
                .Order(StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            if (fund is not null)
                return new SetupFund(fund, gesucht);
        }

        // Nothing found still returns every place searched, for the message to the user.
        return new SetupFund(null, gesucht);
    }

    /// <summary>Von der Registrierung gelesen, auf 32- und 64-Bit-Rechnern.</summary>
    public static readonly string[] Registrierungsschluessel =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + Dateiname,
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\" + Dateiname,
    ];
}
