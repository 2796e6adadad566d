using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace ATEMcontrol.App;

/// <summary>Welche Datei geschrieben wird, fragt Avalonia — nicht ob es den Ordner gibt.</summary>
internal static class Dateiauswahl
{
    /// <summary>
    /// Schreibt den Inhalt dort hin, wo Benutzer es erwarten, und sagt den Dateinamen.
    /// Abgebrochen ist <c>null</c>; der Aufrufer formuliert die Meldung selbst.
    /// </summary>
    public static async Task<string?> SichereTextAsync(string titel, string vorschlag, string endung, string inhalt)
    {
        // Without a desktop lifetime or main window there is no dialog owner; this returns null,
        // the same as a cancelled dialog.
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime
            {
                MainWindow: not null,
            } leben)
            return null;

        var anbieter = leben.MainWindow!.StorageProvider;
        var ziel = await anbieter.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = titel,
            SuggestedFileName = vorschlag,
            DefaultExtension = endung,
            ShowOverwritePrompt = true,
            FileTypeChoices =
            [
                new FilePickerFileType(endung.ToUpperInvariant())
                {
                    // The pattern is built from the extension without a dot, so the caller passes
                    // "txt", not ".txt".
                    Patterns = ["*." + endung],
                },
            ],
        });
        // Null means the user cancelled the dialog.
        if (ziel is null)
            return null;

        await using var strom = await ziel.OpenWriteAsync();
        // UTF-8 without a byte order mark.
        await using var schreiber = new StreamWriter(strom, new UTF8Encoding(false));
        await schreiber.WriteAsync(inhalt);
        // Only the file name is returned, not the full path.
        return ziel.Name;
    }
}
