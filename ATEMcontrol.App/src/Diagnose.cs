/*
 * Builds a plain-text report for the command-line switch. It first records the time, the operating
 * system and the process bitness. On Windows it then adds the registered SDK classes and the route
 * AtemSdkFabrik finds, and, if an address follows the switch, a live connection test against the
 * mixer. Every step appends through one local Zeile delegate into a single StringBuilder, which
 * Schreibe writes to disk at the end of each path. Schreibe returns 0 whenever the report could be
 * written.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;
using ATEMcontrol.Kern.Atem;

namespace ATEMcontrol.App;

/// <summary>
/// Schreibt, was <see cref="AtemSdkFabrik.FindeWeg"/> auf dem Rechner findet, in eine
/// Datei — ohne dass jemand ein Fenster neben dem Progrämmchen offenhalten muss.
///
/// <para>
/// <c>ATEMcontrol.exe --atem-diagnose</c> und fertig. Adresse dabei, wenn der Test
/// gegen einen Mischer soll: <c>ATEMcontrol.exe --atem-diagnose 192.168.0.240</c>.
/// Die Datei liegt neben dem Programm, und wenn sie dort nicht geschrieben werden
/// kann, auf dem Desktop. Die Rückgabe des Prozesses ist 0.
/// </para>
/// </summary>
internal static class Diagnose
{
    public const string Schalter = "--atem-diagnose";

    public static async Task<int> LaufeAsync(string[] args)
    {
        var bericht = new StringBuilder();
        // This local function captures bericht and is handed to the helpers as an Action<string>,
        // so all of them write into the same report.
        void Zeile(string text) => bericht.AppendLine(text);

        Zeile($"ATEMcontrol Diagnose, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        Zeile($"Betriebssystem: {Environment.OSVersion}");
        Zeile($"Prozess: {(Environment.Is64BitProcess ? "64 Bit" : "32 Bit")}");
        Zeile("");

        // The early return keeps the Windows-only SucheDasSdk from running elsewhere; the report
        // still gets written.
        if (!OperatingSystem.IsWindows())
        {
            Zeile("Kein Windows — das ATEM-SDK gibt es nur dort.");
            return Schreibe(bericht);
        }

        SucheDasSdk(Zeile);

        var adresse = args.SkipWhile(a => a != Schalter).Skip(1).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(adresse))
        {
            Zeile("");
            Zeile("Keine Adresse angegeben — es wurde nur nach dem SDK gesucht.");
            Zeile("Mit Mischer:  ATEMcontrol.exe --atem-diagnose 192.168.0.240");
            return Schreibe(bericht);
        }

        await VerbindeUndLies(adresse, Zeile);
        return Schreibe(bericht);
    }

    [SupportedOSPlatform("windows")]
    private static void SucheDasSdk(Action<string> Zeile)
    {
        Zeile("Gebaut gegen ATEM Software Control 9.0.2.");
        Zeile("Alles ab dieser Fassung geht, aelteres nicht.");
        Zeile("");
        Zeile("Klassen des SDK, wie sie auf diesem Rechner eingetragen sind:");
        Zeile("(gelesen aus der Registrierung, InprocServer32)");
        // gefunden counts the candidates with a registered server; neueste keeps the first such
        // name, so the order of AtemSdkFabrik.Kandidaten decides which name the report calls
        // newest.
        var gefunden = 0;
        string neueste = "";
        foreach (var kandidat in AtemSdkFabrik.Kandidaten)
        {
            var (clsid, name) = kandidat;
            var server = AtemSdkFabrik.ServerDatei(clsid);
            // An empty string from ServerDatei means that this class has no registration on the
            // machine.
            if (server.Length == 0)
            {
                Zeile($"  {name,-22} nicht eingetragen");
                continue;
            }
            gefunden++;
            if (neueste.Length == 0) neueste = name;
            var wer = clsid == AtemSdkFabrik.ZielKlasse ? "  <- unser Ziel" : "";
            Zeile($"  {name,-22} {server}{wer}");
        }
        if (gefunden == 0)
            Zeile("  Keine. Die ATEM-Software fehlt auf diesem Rechner.");
        else
        {
            Zeile("");
            Zeile("Neueste eingetragene Klasse: " + neueste + ".");
            Zeile("Daran laesst sich die installierte Fassung ablesen: eine");
            Zeile("Installation traegt ihre eigene Klasse ein und alle aelteren");
            Zeile("dazu, keine neuere.");
        }
        Zeile("");
        Zeile("Gibt die Klasse 9.0.2 unsere Schnittstelle heraus?");
        // FindeWeg returns an empty string when no route gives out the interface; otherwise the
        // text names the route.
        var weg = AtemSdkFabrik.FindeWeg();
        Zeile(weg.Length == 0
            ? "  Nein. Dann ist die installierte ATEM-Software aelter als 9.0.2."
            : "  Ja — ueber " + weg + ".");
        Zeile("");
    }

    private static async Task VerbindeUndLies(string adresse, Action<string> Zeile)
    {
        Zeile($"Verbindungsversuch zu {adresse} …");
        // Because of await using, the connection is disposed even when one of the steps below
        // throws.
        await using var mischer = new AtemComVerbindung();
        try
        {
            var name = await mischer.ConnectAsync(adresse);
            Zeile($"  Gefunden ueber: {mischer.SdkWeg}");
            Zeile($"  Produktname: \"{name}\"");
            Zeile("  ^ steht hier etwas Sinnvolles, stimmt die Reihenfolge der");
            Zeile("    Methoden in der vtable. Steht dort Unsinn oder stuerzt das");
            Zeile("    Programm hier ab, stimmt sie nicht.");
            Zeile("");

            var eingaenge = await mischer.FetchInputsAsync();
            Zeile($"  Eingaenge: {eingaenge.Count}");
            // At most 12 inputs are listed. For example, with 20 inputs, 12 lines are followed by
            // "… und 8 weitere".
            foreach (var e in eingaenge.Take(12))
                Zeile($"    {e.Id,6}  {e.PortType,-16} {e.LongName} / {e.ShortName}");
            if (eingaenge.Count > 12) Zeile($"    … und {eingaenge.Count - 12} weitere");
            Zeile("");

            var makros = await mischer.FetchMacrosAsync();
            Zeile($"  Macros: {makros.Count}");
            foreach (var m in makros.Take(5))
                Zeile($"    {m.Index,3}  \"{m.Name}\"  \"{m.Description}\"");
            Zeile("");

            var ss = await mischer.FetchSuperSourcesAsync();
            Zeile($"  SuperSource: {ss.Count}");
            foreach (var s in ss)
                Zeile($"    {s.Index}: Eingang {s.InputId}, Hintergrund {s.FillInputId}, " +
                      $"{s.Boxes.Count(b => b.Enabled)} von {s.Boxes.Count} Fenstern an");
            Zeile("");

            // The second pass repeats the fetches on the same open connection and prints only the
            // counts.
            Zeile("  Zweiter Durchgang (findet gekappte COM-Huellen):");
            Zeile($"    Eingaenge wieder: {(await mischer.FetchInputsAsync()).Count}");
            Zeile($"    Macros wieder: {(await mischer.FetchMacrosAsync()).Count}");
            Zeile($"    SuperSource wieder: {(await mischer.FetchSuperSourcesAsync()).Count}");
            Zeile($"    Macro-Zustand: laeuft = {(await mischer.FetchMacroRunStatusAsync()).IsRunning}");

            await mischer.DisconnectAsync();
            Zeile("");
            Zeile("Getrennt. Bis hierher hat alles gehalten.");
        }
        catch (AtemClientException e)
        {
            Zeile($"  Fehlgeschlagen ({e.Kind}): {e.Message}");
            if (e.SdkHResult is { } hr) Zeile($"  HRESULT 0x{hr:X8}");
        }
        catch (Exception e)
        {
            Zeile("  Abgebrochen: " + e.GetType().Name + ": " + e.Message);
            Zeile(e.StackTrace ?? "");
        }
    }

    internal static int Schreibe(StringBuilder bericht, string dateiname = "atem-diagnose.txt")
    {
        // The report is written next to the program first. On any failure it goes to the desktop.
        // A failure there is not caught and reaches the caller.
        string ziel = Path.Combine(AppContext.BaseDirectory, dateiname);
        try
        {
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(ziel, bericht.ToString(), new UTF8Encoding(true));
        }
        catch (Exception)
        {
            ziel = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                dateiname);
            File.WriteAllText(ziel, bericht.ToString(), new UTF8Encoding(true));
        }
        return 0;
    }
}
