/*
 * Starts the ATEMcontrol.App executable found next to the test assembly as a child process with
 * command-line switches, the way a person would. Each test then checks the exit code and the file
 * that run leaves on disk.
 */
using System.Diagnostics;

namespace ATEMcontrol.Tests.App;

/// <summary>Die Befehlszeilen-Arten, so gestartet wie ein Mensch das Programm startet.</summary>
public class BefehlszeileTests
{
    private static readonly string Programm = Path.Combine(AppContext.BaseDirectory, "ATEMcontrol.App");

    private static int Starte(params string[] argumente)
    {
        var start = new ProcessStartInfo(Programm) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in argumente) start.ArgumentList.Add(a);
        using var prozess = Process.Start(start)!;
        Assert.True(prozess.WaitForExit(60_000));
        return prozess.ExitCode;
    }

    [Fact]
    public void AtemDiagnoseSchreibtDenBerichtNebenDasProgramm()
    {
        var bericht = Path.Combine(AppContext.BaseDirectory, "atem-diagnose.txt");
        // Deleting the report first means the read below sees a file written by this run, not one
        // left from an earlier run.
        File.Delete(bericht);

        Assert.Equal(0, Starte("--atem-diagnose"));
        Assert.Contains("Kein Windows", File.ReadAllText(bericht));
    }

    [Fact]
    public void SelbstEinsetzenKopiertDasProgrammUeberDasZiel()
    {
        var ziel = Path.Combine(Directory.CreateTempSubdirectory("atemcontrol-einsetzen").FullName, "ziel");
        // The target starts with different content, so equal bytes afterwards show the program
        // really wrote over it.
        File.WriteAllText(ziel, "alt");

        Assert.Equal(0, Starte("--selbst-einsetzen", ziel));
        Assert.Equal(File.ReadAllBytes(Programm), File.ReadAllBytes(ziel));
    }
}
