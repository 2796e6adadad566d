/*
 * The entry point checks command-line flags in a fixed order before starting the Avalonia desktop
 * app. Each diagnostic mode runs its async routine synchronously and exits, and the self-install
 * mode sets the process exit code and exits. FensterDateidialog saves and opens project JSON
 * through the storage provider of the top-level window holding its anchor control.
 */
using Avalonia;

namespace ATEMcontrol.App;

sealed class Program
{
    // Initialization-Code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // The flags are checked in order, so --atem-diagnose wins over the others.
        if (args.Contains("--atem-diagnose"))
        {
            // GetAwaiter().GetResult() blocks Main until the run ends and rethrows its exception
            // directly.
            Diagnose.LaufeAsync(args).GetAwaiter().GetResult();
            return;
        }
        if (args.Contains("--update-diagnose"))
        {
            // Trockenlauf des Aktualisierungsdienstes.
            AktualisierungsDiagnose.LaufeAsync().GetAwaiter().GetResult();
            return;
        }
        // Programmstart nach der Aktualisierung: die neuen Dateien einsetzen.
        int pos = Array.IndexOf(args, "--selbst-einsetzen");
        // The flag needs a following value; if the flag is the last argument, startup falls
        // through to the normal GUI.
        if (pos >= 0 && pos + 1 < args.Length)
        {
            // The return value of SelbstEinsetzen becomes the process exit code.
            Environment.ExitCode = Aktualisierung.SelbstEinsetzen(args[pos + 1]);
            return;
        }

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            // Schrift Inter aus dem Paket „Avalonia.Fonts.Inter“ einbinden.
            .WithInterFont()
            .LogToTrace();
}

/// <summary>Speichern/Öffnen per Avalonia-Speicher-Bereichsauswahl (Windows/Mac/Linux, ohne Dateipfad-Kopplung im ViewModel).</summary>
internal sealed class FensterDateidialog(Avalonia.Controls.Control anker) : ATEMcontrol.App.ViewModels.IProjektDateidialog
{
    private static readonly Avalonia.Platform.Storage.FilePickerFileType Json = new("JSON") { Patterns = new[] { "*.json" } };

    /// <summary>
    /// Resolved on each access; null while the anchor is not attached to a top-level window.
    /// </summary>
    private Avalonia.Platform.Storage.IStorageProvider? Anbieter => Avalonia.Controls.TopLevel.GetTopLevel(anker)?.StorageProvider;

    public async Task<string?> SpeichernUnterAsync(string titel, string vorschlag, string text)
    {
        var anbieter = Anbieter;
        // A missing provider gives null, the same result as a cancelled dialog.
        if (anbieter is null) return null;
        var ziel = await anbieter.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = titel,
            SuggestedFileName = vorschlag,
            DefaultExtension = "json",
            ShowOverwritePrompt = true,
            FileTypeChoices = new[] { Json },
        });
        if (ziel is null) return null;
        await using var strom = await ziel.OpenWriteAsync();
        // Truncates existing content so that shorter text leaves no old bytes at the end;
        // non-seekable streams skip this step.
        if (strom.CanSeek) strom.SetLength(0);
        // The encoding is UTF-8 without a byte order mark.
        await using var schreiber = new StreamWriter(strom, new System.Text.UTF8Encoding(false));
        await schreiber.WriteAsync(text);
        await schreiber.FlushAsync();
        // Only the file name is returned, not a full path.
        return ziel.Name;
    }

    public async Task<ATEMcontrol.App.ViewModels.GeoeffneteProjektdatei?> OeffnenAsync(string titel)
    {
        var anbieter = Anbieter;
        if (anbieter is null) return null;
        var auswahl = await anbieter.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = titel,
            AllowMultiple = false,
            FileTypeFilter = new[] { Json },
        });
        // A cancelled picker returns an empty list.
        if (auswahl.Count == 0) return null;
        var datei = auswahl[0];
        await using var strom = await datei.OpenReadAsync();
        // With BOM detection on, a UTF-8 BOM is stripped, and files with another BOM are decoded
        // in that encoding.
        using var leser = new StreamReader(strom, new System.Text.UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        return new ATEMcontrol.App.ViewModels.GeoeffneteProjektdatei(datei.Name, await leser.ReadToEndAsync());
    }
}
