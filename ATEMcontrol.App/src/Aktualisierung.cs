using System.Reflection;
using System.Threading.Tasks;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;

namespace ATEMcontrol.App;

/// <summary>
/// Eine Feststellung der Aktualisierungsprüfung.
/// </summary>
public sealed record Befund(NachsehenErgebnis Ergebnis, AppCastItem? Eintrag = null, string? Grund = null);

/// <summary>
/// Ort und öffentlicher Schlüssel der Aktualisierung.
///
/// Wo der öffentliche Schlüssel noch den Platzhalter trägt, gilt für DIESE
/// Fassung: keine Aktualisierung eingerichtet. NetSparkle verwirft ohne
/// gültige Signatur ohnehin jede Datei.
/// </summary>
public sealed class Aktualisierung
{
    public const string AppcastAdresse = "https://downloads.example/updates/appcast-windows.xml";
    public const string OeffentlicherSchluessel = "YEwwU0WehuRG4FvfRjpX8L9D8YvPlCgjInYfz5u/XFY=";

    private readonly SparkleUpdater? _sparkle;
    private readonly bool _kannBeenden;

    /// <summary>
    /// A key that still starts with "@@" counts as not set up; the constructor then leaves the
    /// updater null and every method takes its "not set up" path.
    /// </summary>
    public static bool Eingerichtet => !OeffentlicherSchluessel.StartsWith("@@", StringComparison.Ordinal);

    public Aktualisierung(ILogger? protokoll = null, Func<Task>? beenden = null)
    {
        if (!Eingerichtet)
            return;

        // Strict mode with the built-in key means neither the appcast nor a download is accepted
        // without a matching Ed25519 signature.
        var pruefer = new Ed25519Checker(SecurityMode.Strict, OeffentlicherSchluessel, "NetSparkle_Ed25519.pub");
        _sparkle = new SparkleUpdater(AppcastAdresse, pruefer)
        {
            UIFactory = null,
            RelaunchAfterUpdate = false,
            CustomInstallerArguments = $"--selbst-einsetzen \"{Environment.ProcessPath}\"",
            LogWriter = protokoll
        };
        // Without a shutdown callback the updater cannot close this program, and
        // HoleUndSetzeEinAsync refuses to start for that reason.
        if (beenden is not null)
        {
            _sparkle.CloseApplicationAsync += () => beenden();
            _kannBeenden = true;
        }
    }

    /// <summary>
    /// Das Gedächtnis von NetSparkle: welche Fassung es zuletzt eingesetzt
    /// hielt, welche Fassung der Benutzer übergehen hieß, wann zuletzt
    /// geprüft wurde. Für die Fehlersuche im Feld.
    /// </summary>
    public string Gemerktes()
    {
        if (_sparkle is null)
            return "Keine Aktualisierung eingerichtet.";
        // This text is for diagnosis only, so a configuration that cannot be read becomes one line
        // instead of an exception.
        try
        {
            var s = _sparkle.Configuration;
            return string.Join(Environment.NewLine,
                $"  Ablage:               {s.GetType().Name}",
                $"  Fassung laut Datei:   {s.AssemblyAccessor.AssemblyVersion}",
                $"  Anwendung:            {s.ApplicationName}",
                $"  Eingesetzte Fassung:  {s.InstalledVersion}",
                $"  Nachsehen erlaubt:    {s.CheckForUpdate}",
                $"  Übergangene Fassung:  {(string.IsNullOrEmpty(s.LastVersionSkipped) ? "keine" : s.LastVersionSkipped)}",
                $"  Zuletzt nachgesehen:  {s.LastCheckTime:yyyy-MM-dd HH:mm:ss}",
                $"  Erster Lauf:          {s.IsFirstRun}",
                $"  Vorige Fassung lief:  {s.PreviousVersionOfSoftwareRan}");
        }
        catch (Exception fehler)
        {
            return $"  Nicht zu lesen: {fehler.GetType().Name}: {fehler.Message}";
        }
    }

    /// <summary>Die im Programm eingetragene Fassung, als drei Stellen.</summary>
    public static string EigeneFassung =>
        Assembly.GetEntryAssembly()?.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "";

    /// <summary>
    /// Fragt die Liste ab. Meldet in jedem Fall EINEN Befund.
    /// Was schiefging, steht im Grund.
    /// </summary>
    public async Task<Befund> SucheAsync()
    {
        if (_sparkle is null)
            return new Befund(NachsehenErgebnis.Unklar, null, "für diese Fassung ist keine Aktualisierung eingerichtet");
        try
        {
            // Any exception is turned into an Unklar finding below, so callers always get exactly
            // one Befund and never an error.
            var ergebnis = await _sparkle.CheckForUpdatesQuietly(false);
            return ergebnis.Status switch
            {
                UpdateStatus.UpdateAvailable =>
                    ergebnis.Updates.Count > 0
                        ? new Befund(NachsehenErgebnis.Neuere, ergebnis.Updates[0])
                        : new Befund(NachsehenErgebnis.Unklar, null,
                            "der Server meldet eine neuere Fassung, nennt aber keine"),
                UpdateStatus.UpdateNotAvailable => new Befund(NachsehenErgebnis.Aktuell),
                UpdateStatus.UserSkipped =>
                    new Befund(NachsehenErgebnis.Uebersprungen, ergebnis.Updates.Count > 0 ? ergebnis.Updates[0] : null),
                _ => new Befund(NachsehenErgebnis.Unklar, null,
                    "die Liste der Fassungen war nicht zu lesen")
            };
        }
        catch (Exception fehler)
        {
            return new Befund(NachsehenErgebnis.Unklar, null, $"{fehler.GetType().Name}: {fehler.Message}");
        }
    }

    /// <summary>
    /// Lädt die genannte Fassung und setzt sie ein. Kommt signiert oder gar
    /// nicht durch. Beginnt das Einsetzen, beendet sich dieses Programm.
    /// </summary>
    public async Task HoleUndSetzeEinAsync(AppCastItem eintrag, Action<int> fortschritt, Action? einsetzenBeginnt = null)
    {
        if (_sparkle is null)
            throw new InvalidOperationException("Für diese Fassung ist keine Aktualisierung eingerichtet.");
        if (!_kannBeenden)
            throw new InvalidOperationException(
                "Diese Aktualisierung wurde ohne Beenden-Weg erzeugt; das Einsetzen würde steckenbleiben.");

        // Exactly one of the three download events finishes the wait; TrySetResult ignores any
        // later event, so a second report cannot throw.
        var fertig = new TaskCompletionSource<string?>();
        DownloadEvent beiFertig = (_, pfad) => fertig.TrySetResult(pfad);
        DownloadEvent beiKaputt = (_, _) => fertig.TrySetResult(null);
        DownloadErrorEvent beiFehler = (_, _, _) => fertig.TrySetResult(null);
        ItemDownloadProgressEvent beiFortschritt = (_, _, e) => fortschritt(e.ProgressPercentage);
        _sparkle.DownloadFinished += beiFertig;
        _sparkle.DownloadedFileIsCorrupt += beiKaputt;
        _sparkle.DownloadHadError += beiFehler;
        _sparkle.DownloadMadeProgress += beiFortschritt;
        try
        {
            await _sparkle.InitAndBeginDownload(eintrag);
            // A path of null means the file was corrupt, the download failed, or its signature did
            // not match.
            var pfad = await fertig.Task;
            if (pfad is null)
                throw new InvalidOperationException("Die geladene Datei ist unbrauchbar oder die Signatur stimmt nicht.");
            // Runs before installing because installing ends this program through the shutdown
            // callback.
            einsetzenBeginnt?.Invoke();
            await _sparkle.InstallUpdate(eintrag, pfad);
        }
        finally
        {
            _sparkle.DownloadFinished -= beiFertig;
            _sparkle.DownloadedFileIsCorrupt -= beiKaputt;
            _sparkle.DownloadHadError -= beiFehler;
            _sparkle.DownloadMadeProgress -= beiFortschritt;
        }
    }

    /// <summary>
    /// Kopiert das laufende Programm an die Stelle von <paramref name="ziel"/>
    /// und startet es dort; versucht es bis zu 60-mal im Abstand einer halben
    /// Sekunde.
    /// </summary>
    public static int SelbstEinsetzen(string ziel)
    {
        var aktuell = Environment.ProcessPath ?? "";
        if (aktuell.Length == 0)
            return 1;
        // The old program may still be running and hold the target file locked, so copying is
        // retried up to 60 times, half a second apart, about 30 seconds in all.
        for (var versuch = 0; versuch < 60; versuch++)
        {
            try
            {
                File.Copy(aktuell, ziel, overwrite: true);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ziel) { UseShellExecute = true });
                return 0;
            }
            catch (Exception) when (versuch < 59)
            {
                Thread.Sleep(500);
            }
        }
        // Not reached while the filter holds, because the last failure is thrown; kept so the
        // method has a return on every path.
        return 1;
    }
}
