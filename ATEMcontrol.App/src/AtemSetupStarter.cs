/*
 * Looks up the mixer's setup program through AtemSetupSuche with the injected ISetupSicht and, if
 * a path turns up, hands it to the injected start action. The result separates three outcomes: not
 * found, started and failed. The Windows factory pairs WindowsSetupSicht with a shell start that
 * runs the program in its own folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using ATEMcontrol.App.ViewModels;

namespace ATEMcontrol.App;

/// <summary>Startet das Umschaltprogramm nur, wenn es auf diesem Rechner da ist.</summary>
public sealed class AtemSetupStarter(ISetupSicht sicht, Action<string> starten) : IAtemSetupStarter
{
    public AtemSetupErgebnis Starte()
    {
        var fund = AtemSetupSuche.Finde(sicht);
        // When nothing is found, the message lists every place that was searched, joined with ";
        // ".
        if (fund.Pfad is not { } pfad)
            return new AtemSetupErgebnis(AtemSetupAusgang.NichtGefunden, string.Join("; ", fund.Gesucht));

        try
        {
            starten(pfad);
            return new AtemSetupErgebnis(AtemSetupAusgang.Gestartet, "");
        }
        catch (Exception e)
        {
            // Any exception from the start action becomes a failed result carrying its message, so
            // it does not escape Starte.
            return new AtemSetupErgebnis(AtemSetupAusgang.Fehlgeschlagen, e.Message);
        }
    }

    /// <summary>Der Start unter Windows: das Programm läuft da, wo es steht.</summary>
    [SupportedOSPlatform("windows")]
    public static AtemSetupStarter FuerWindows() => new(
        new WindowsSetupSicht(),
        pfad =>
        {
            var start = new ProcessStartInfo(pfad) { UseShellExecute = true };
            start.WorkingDirectory = Path.GetDirectoryName(pfad) ?? "";
            Process.Start(start)?.Dispose();
        });
}
