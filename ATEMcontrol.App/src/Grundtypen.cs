using System.Diagnostics;
using System.Runtime.Versioning;

namespace ATEMcontrol.App;

/// <summary>Was die Suche nach dem Einrichtungsprogramm vom Rechner sieht.</summary>
public interface ISetupSicht
{
    IReadOnlyList<string> Programmordner { get; }

    string? Registrierungswert(string schluessel);

    bool DateiVorhanden(string pfad);

    IEnumerable<string> DateienSuchen(string ordner, string dateiname, int tiefe);
}

/// <summary>Was das Nachsehen nach einer neueren Fassung ergab.</summary>
public enum NachsehenErgebnis
{
    Unklar,
    Neuere,
    Aktuell,
    Uebersprungen,
}

/// <summary>Zeigt eine Datei markiert im Explorer (nur Windows).</summary>
[SupportedOSPlatform("windows")]
public static class ExplorerStarter
{
    public static void Zeige(string pfad)
        => Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{pfad}\"") { UseShellExecute = true });
}
