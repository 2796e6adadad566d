/*
 * Runs a self-check of the update path and gathers it into one text report. It first fetches the
 * appcast and its signature directly and verifies them against the configured key, then fetches
 * the same address in several ways, and finally builds an Aktualisierung with a capturing logger
 * and runs its real check. Every step writes through the shared Zeile callback, so lines appear in
 * call order. Errors from fetches, signature checks and the update check are written into the
 * report rather than stopping later steps.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using ATEMcontrol.App.ViewModels;
using NetSparkleUpdater.Downloaders;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;

namespace ATEMcontrol.App;

/// <summary>
/// Die Selbstdiagnose zur Aktualisierung.
/// </summary>
internal static class AktualisierungsDiagnose
{
    public const string Schalter = "--update-diagnose";

    public static async Task<int> LaufeAsync()
    {
        var bericht = new StringBuilder();
        // Local helper passed to every later step. Each call appends exactly one line to bericht.
        void Zeile(string text) => bericht.AppendLine(text);

        Zeile($"ATEMcontrol Aktualisierungs-Prüfung, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        Zeile($"Betriebssystem: {Environment.OSVersion}");
        Zeile($"Programm:       {Environment.ProcessPath}");
        Zeile($"Eigene Fassung: {Aktualisierung.EigeneFassung}");
        Zeile($"Liste:          {Aktualisierung.AppcastAdresse}");
        // The key is printed so the report shows which key the signature check below ran against.
        Zeile($"Schlüssel:      {Aktualisierung.OeffentlicherSchluessel}");
        Zeile("");

        // Without a configured key, Aktualisierung builds no updater, so only the header and this
        // note are written.
        if (!Aktualisierung.Eingerichtet)
        {
            Zeile("Kein öffentlicher Schlüssel eingetragen — diese Fassung holt");
            Zeile("sich grundsätzlich keine Aktualisierungen.");
            return Diagnose.Schreibe(bericht, "update-diagnose.txt");
        }

        Zeile("Eigener Abruf der Liste (ohne NetSparkle):");
        await HoleSelbst(Zeile);

        Zeile("");
        Zeile("Drei Abrufwege im Vergleich:");
        await VergleicheWege(Zeile);

        Zeile("");
        // Mitschrift is handed to the updater as its logger. Its collected lines are printed only
        // after SucheAsync has finished.
        var protokoll = new Mitschrift();
        var aktualisierung = new Aktualisierung(protokoll);
        Zeile("Was sich diese Installation gemerkt hat:");
        // Read before SucheAsync, so the stored values appear as they were before this run's
        // check.
        Zeile(aktualisierung.Gemerktes());

        Zeile("");
        Zeile("Nachsehen …");
        var befund = await aktualisierung.SucheAsync();
        Zeile("");
        Zeile("Mitschrift von NetSparkle:");
        foreach (var zeile in protokoll.Zeilen)
            Zeile("  " + zeile);

        Zeile("");
        Zeile($"Ergebnis: {befund.Ergebnis}");
        // The pattern skips both a null and an empty reason; a result of Aktuell, for example,
        // carries no Grund.
        if (befund.Grund is { Length: > 0 } grund)
            Zeile("Grund:    " + grund);
        if (befund.Eintrag is { } eintrag)
        {
            Zeile($"Eintrag:  Fassung {eintrag.Version}");
            Zeile($"          {eintrag.DownloadLink}");
            Zeile($"          {eintrag.UpdateSize} Bytes, Betriebssystem \"{eintrag.OperatingSystem}\"");
        }
        Zeile("");
        Zeile("In der Seitenleiste stünde: \"" + HauptFensterModell.Meldung(befund) + "\"");
        return Diagnose.Schreibe(bericht, "update-diagnose.txt");
    }

    /// <summary>
    /// Holt Liste und Signatur unmittelbar, ohne NetSparkle: dieselbe Adresse,
    /// derselbe Vergleich gegen denselben eingetragenen Schlüssel. Sagt, welche
    /// der beiden Dateien nicht durchkommt, und prüft die Signatur der Liste,
    /// falls beide durchkommen.
    /// </summary>
    private static async Task HoleSelbst(Action<string> Zeile)
    {
        // The 30-second timeout bounds each of the two requests. A request that hangs ends in an
        // exception, which the catch below reports.
        using var netz = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        byte[]? liste = null;
        string? signatur = null;
        // The signature lives next to the list: appcast-windows.xml becomes
        // appcast-windows.xml.signature.
        foreach (var (name, adresse) in new[]
        {
            ("Liste", Aktualisierung.AppcastAdresse),
            ("Signatur", Aktualisierung.AppcastAdresse + ".signature")
        })
        {
            try
            {
                using var antwort = await netz.GetAsync(adresse);
                var inhalt = await antwort.Content.ReadAsByteArrayAsync();
                // {name,-9} pads the name to nine characters so the status columns line up;
                // "Liste" becomes "Liste" followed by four spaces.
                Zeile($"  {name,-9} {(int)antwort.StatusCode} {antwort.StatusCode}, {inhalt.Length} Bytes");
                // A failed status is reported but its body is not kept, so liste or signatur stays
                // null and verification is skipped.
                if (!antwort.IsSuccessStatusCode)
                    continue;
                if (name == "Liste")
                    liste = inhalt;
                else
                    signatur = Encoding.UTF8.GetString(inhalt).Trim();
            }
            catch (Exception fehler)
            {
                Zeile($"  {name,-9} nicht abrufbar: {fehler.GetType().Name}: {fehler.Message}");
                // Only one level of cause is shown here, whereas Versuche walks the whole chain.
                if (fehler.InnerException is { } ursache)
                    Zeile($"            Ursache: {ursache.GetType().Name}: {ursache.Message}");
            }
        }
        if (liste is null || signatur is null)
        {
            Zeile("  Ohne beide Dateien kann NetSparkle nichts annehmen.");
            return;
        }

        try
        {
            // Built the same way as in the Aktualisierung constructor, with the same mode, key and
            // file name.
            var pruefer = new Ed25519Checker(NetSparkleUpdater.Enums.SecurityMode.Strict,
                Aktualisierung.OeffentlicherSchluessel, "NetSparkle_Ed25519.pub");
            var ergebnis = pruefer.VerifySignature(signatur, liste);
            Zeile($"  Signatur der Liste: {ergebnis}");
        }
        catch (Exception fehler)
        {
            Zeile($"  Signatur der Liste nicht nachzurechnen: {fehler.Message}");
        }

        var text = Encoding.UTF8.GetString(liste);
        // Plain text search rather than XML parsing: it finds the first opening tag and the first
        // closing tag. For "<sparkle:version>1.2.3</sparkle:version>" it prints 1.2.3. If the
        // closing tag comes first, bis > von fails and no version is reported.
        const string Anfang = "<sparkle:version>", Ende = "</sparkle:version>";
        var von = text.IndexOf(Anfang, StringComparison.Ordinal);
        var bis = text.IndexOf(Ende, StringComparison.Ordinal);
        Zeile(von >= 0 && bis > von
            ? "  Fassung in der Liste: " + text[(von + Anfang.Length)..bis]
            : "  In der Liste steht keine Fassung.");
    }

    /// <summary>
    /// Dieselbe Adresse auf drei Wegen, dazu eine Gegenprobe an einer fremden
    /// Adresse.
    /// </summary>
    private static async Task VergleicheWege(Action<string> Zeile)
    {
        const string adresse = Aktualisierung.AppcastAdresse;

        // Each attempt creates its own client, so a failure or stuck connection in one does not
        // affect the others.
        await Versuche(Zeile, "1) HttpClient, GetAsync", async () =>
        {
            using var netz = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var antwort = await netz.GetAsync(adresse);
            return $"{(int)antwort.StatusCode} {antwort.StatusCode}, {(await antwort.Content.ReadAsByteArrayAsync()).Length} Bytes";
        });

        await Versuche(Zeile, "2) HttpClientHandler, GetStreamAsync (wie NetSparkle)", async () =>
        {
            // No timeout is set here, so the HttpClient default applies, unlike the 30 seconds
            // used in attempts 1 and 4.
            var behandler = new HttpClientHandler();
            using var netz = new HttpClient(behandler);
            await using var strom = await netz.GetStreamAsync(adresse);
            using var leser = new StreamReader(strom, Encoding.UTF8);
            var text = await leser.ReadToEndAsync();
            return $"{text.Length} Zeichen";
        });

        await Versuche(Zeile, "3) NetSparkles eigener Abruf", async () =>
        {
            var text = await new WebRequestAppCastDataDownloader().DownloadAndGetAppCastDataAsync(adresse);
            // This downloader returns text instead of throwing on failure, so an empty string is
            // the only sign of an error here.
            return text.Length == 0 ? "leer — fehlgeschlagen (NetSparkle verschweigt den Grund)" : $"{text.Length} Zeichen";
        });

        // A request to an unrelated address separates general network or TLS trouble from trouble
        // with the update server.
        await Versuche(Zeile, "4) Gegenprobe example.com", async () =>
        {
            using var netz = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var antwort = await netz.GetAsync("https://example.com/");
            return $"{(int)antwort.StatusCode} {antwort.StatusCode}";
        });
    }

    /// <summary>
    /// Writes one line per attempt. On failure it adds one line for every exception in the
    /// InnerException chain, from outer to inner.
    /// </summary>
    private static async Task Versuche(Action<string> Zeile, string name, Func<Task<string>> tun)
    {
        try
        {
            Zeile("  " + name + ": " + await tun());
        }
        catch (Exception fehler)
        {
            Zeile("  " + name + ": fehlgeschlagen");
            for (Exception? ebene = fehler; ebene is not null; ebene = ebene.InnerException)
            {
                Zeile($"      {ebene.GetType().FullName}: {ebene.Message}");
                // Extra detail per level: socket error codes, the native Win32 code as eight hex
                // digits (5 prints as 0x00000005), and a marker under authentication errors.
                if (ebene is SocketException sock)
                    Zeile($"        SocketError {sock.SocketErrorCode}, Fehler {sock.ErrorCode}");
                if (ebene is Win32Exception win)
                    Zeile($"        Win32 0x{win.NativeErrorCode:X8}");
                if (ebene is System.Security.Authentication.AuthenticationException)
                    Zeile($"        ^ Der Aufbau der gesicherten Verbindung selbst ist gescheitert.");
            }
        }
    }

    /// <summary>
    /// Collects logger messages in memory, in the order they arrive.
    /// </summary>
    private sealed class Mitschrift : ILogger
    {
        public List<string> Zeilen { get; } = [];

        public void PrintMessage(string message, params object[] arguments)
        {
            try
            {
                // Formats only when arguments are given, so a message containing braces but no
                // arguments is kept literally.
                Zeilen.Add(arguments is { Length: > 0 } ? string.Format(message, arguments) : message);
            }
            catch (FormatException)
            {
                // If the placeholders do not match the arguments, the raw message is kept so the
                // line is not lost.
                Zeilen.Add(message);
            }
        }
    }
}
