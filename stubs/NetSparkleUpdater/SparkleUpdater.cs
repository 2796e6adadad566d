// Stand-in for the NetSparkleUpdater package, written for this project.
using System.Diagnostics;
using System.Xml.Linq;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;

namespace NetSparkleUpdater;

/// <summary>
/// Fetches a signed appcast, offers the newer versions for this operating system,
/// downloads one with its signature checked and starts it.
/// </summary>
public sealed class SparkleUpdater
{
    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
    private static readonly HttpClient Netz = new();

    private readonly string _appcastAdresse;
    private readonly Ed25519Checker _pruefer;

    public SparkleUpdater(string appcastUrl, Ed25519Checker signatureVerifier)
    {
        _appcastAdresse = appcastUrl;
        _pruefer = signatureVerifier;
    }

    /// <summary>
    /// Stored but never read in this stub, so no update window ever appears; the real updater
    /// builds its windows through this factory.
    /// </summary>
    public IUIFactory? UIFactory { get; set; }
    /// <summary>
    /// Never read in this stub, so nothing restarts the program after installing, unlike the real
    /// updater, which relaunches when this is true.
    /// </summary>
    public bool RelaunchAfterUpdate { get; set; }
    public string CustomInstallerArguments { get; set; } = "";
    public ILogger? LogWriter { get; set; }
    public Configuration Configuration { get; } = new();

    public event CloseApplicationAsyncEvent? CloseApplicationAsync;
    public event DownloadEvent? DownloadFinished;
    public event DownloadEvent? DownloadedFileIsCorrupt;
    public event DownloadErrorEvent? DownloadHadError;
    public event ItemDownloadProgressEvent? DownloadMadeProgress;

    /// <summary>
    /// Fetches the appcast and its ".signature" file. A network or HTTP failure is thrown
    /// as HttpRequestException naming the address; an appcast whose signature does not
    /// match is refused with CouldNotDetermine and a line in the log.
    /// </summary>
    public async Task<UpdateInfo> CheckForUpdatesQuietly(bool ignoreSkippedVersions = false)
    {
        // ignoreSkippedVersions is not read here, and this stub's Configuration never skips a
        // version anyway; the real updater leaves out the skipped version unless the argument is
        // true.
        var liste = await Hole(_appcastAdresse);
        var signatur = System.Text.Encoding.UTF8.GetString(await Hole(_appcastAdresse + ".signature"));
        Configuration.LastCheckTime = DateTime.Now;

        var pruefung = _pruefer.VerifySignature(signatur, liste);
        if (pruefung != ValidationResult.Valid)
        {
            LogWriter?.PrintMessage("Signature of the appcast {0} is {1}; the appcast is refused.", _appcastAdresse, pruefung);
            return new UpdateInfo(UpdateStatus.CouldNotDetermine, []);
        }

        using var strom = new MemoryStream(liste);
        var dokument = XDocument.Load(strom);
        var eigene = Fassung(Configuration.InstalledVersion) ?? new Version(0, 0, 0, 0);
        var system = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
        var neuere = new List<(Version Fassung, AppCastItem Eintrag)>();
        foreach (var item in dokument.Descendants("item"))
        {
            var anhang = item.Element("enclosure");
            if (anhang is null)
                continue;
            var eintrag = new AppCastItem
            {
                Version = (string?)anhang.Attribute(Sparkle + "version") ?? (string?)item.Element(Sparkle + "version"),
                DownloadLink = (string?)anhang.Attribute("url"),
                DownloadSignature = (string?)anhang.Attribute(Sparkle + "signature"),
                // An item without sparkle:os counts as a Windows item.
                OperatingSystem = (string?)anhang.Attribute(Sparkle + "os") ?? "windows",
                UpdateSize = long.TryParse((string?)anhang.Attribute("length"), out var laenge) ? laenge : 0
            };
            if (Fassung(eintrag.Version) is { } fassung && fassung > eigene
                && string.Equals(eintrag.OperatingSystem, system, StringComparison.OrdinalIgnoreCase))
                neuere.Add((fassung, eintrag));
        }
        LogWriter?.PrintMessage("Appcast has {0} newer item(s) for {1} than {2}.", neuere.Count, system, eigene);
        return new UpdateInfo(
            neuere.Count > 0 ? UpdateStatus.UpdateAvailable : UpdateStatus.UpdateNotAvailable,
            neuere.OrderByDescending(n => n.Fassung).Select(n => n.Eintrag).ToList());
    }

    /// <summary>
    /// Downloads the item into the temp folder, then raises exactly one of DownloadFinished,
    /// DownloadedFileIsCorrupt (signature does not match) or DownloadHadError.
    /// </summary>
    public async Task InitAndBeginDownload(AppCastItem item)
    {
        string? pfad = null;
        try
        {
            var adresse = new Uri(item.DownloadLink ?? "");
            pfad = Path.Combine(Path.GetTempPath(), Path.GetFileName(adresse.LocalPath));
            using var antwort = await Netz.GetAsync(adresse, HttpCompletionOption.ResponseHeadersRead);
            antwort.EnsureSuccessStatusCode();
            var gesamt = antwort.Content.Headers.ContentLength ?? item.UpdateSize;
            await using var quelle = await antwort.Content.ReadAsStreamAsync();
            await using (var ziel = File.Create(pfad))
            {
                var puffer = new byte[81920];
                long geladen = 0;
                var zuletzt = -1;
                int gelesen;
                while ((gelesen = await quelle.ReadAsync(puffer)) > 0)
                {
                    await ziel.WriteAsync(puffer.AsMemory(0, gelesen));
                    geladen += gelesen;
                    var anteil = gesamt > 0 ? (int)(geladen * 100 / gesamt) : 0;
                    if (anteil != zuletzt)
                    {
                        zuletzt = anteil;
                        DownloadMadeProgress?.Invoke(this, item, new ItemDownloadProgressEventArgs(anteil));
                    }
                }
            }
        }
        catch (Exception fehler)
        {
            LogWriter?.PrintMessage("Download of {0} failed: {1}: {2}", item.DownloadLink ?? "", fehler.GetType().Name, fehler.Message);
            DownloadHadError?.Invoke(item, pfad, fehler);
            return;
        }

        var pruefung = _pruefer.VerifySignature(item.DownloadSignature ?? "", await File.ReadAllBytesAsync(pfad));
        if (pruefung == ValidationResult.Valid)
        {
            DownloadFinished?.Invoke(item, pfad);
            return;
        }
        LogWriter?.PrintMessage("Signature of {0} is {1}; the file is refused.", pfad, pruefung);
        DownloadedFileIsCorrupt?.Invoke(item, pfad);
    }

    /// <summary>Starts the downloaded file with CustomInstallerArguments, then asks the program to close.</summary>
    public async Task InstallUpdate(AppCastItem item, string path)
    {
        // A file from the download carries no execute permission outside Windows.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
        Process.Start(new ProcessStartInfo(path, CustomInstallerArguments) { UseShellExecute = false });
        if (CloseApplicationAsync is { } schliessen)
            await schliessen();
    }

    private static async Task<byte[]> Hole(string adresse)
    {
        using var antwort = await Netz.GetAsync(adresse);
        if (!antwort.IsSuccessStatusCode)
            throw new HttpRequestException($"{adresse}: {(int)antwort.StatusCode} {antwort.StatusCode}", null, antwort.StatusCode);
        return await antwort.Content.ReadAsByteArrayAsync();
    }

    /// <summary>Reads a version with missing parts as 0, so "1.2.3" equals "1.2.3.0".</summary>
    private static Version? Fassung(string? text) =>
        Version.TryParse(text, out var v) ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)) : null;
}
