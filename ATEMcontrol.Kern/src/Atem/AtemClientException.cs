using System.Runtime.InteropServices;

using ATEMcontrol.Kern.Modelle;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Ein Fehler des Mischer-Zugriffs. Drauf baut die Oberfläche auf, ohne die Fehlerwelt des SDK
/// zu kennen – darum auch die <see cref="Von(System.Exception, bool)"/>-Fabrik, die fremde
/// Fehler (SDK, Netz, Abbruch) auf eine Art umschreibt, die ein Mensch versteht.
/// </summary>
public sealed class AtemClientException : Exception
{
    /// <summary>HRESULT, wenn die COM-Klasse des SDK nicht eingetragen ist.</summary>
    private const int KlasseNichtEingetragen = unchecked((int)0x80040154);

    /// <summary>Die Art des Fehlers.</summary>
    public AtemClientErrorKind Kind { get; }

    /// <summary>Der HRESULT des SDK, falls der Fehler von dort kam.</summary>
    public int? SdkHResult { get; }

    /// <summary>
    /// SdkHResult stays null for every failure that did not come from a COM call.
    /// </summary>
    public AtemClientException(AtemClientErrorKind kind, string nachricht, int? hresult = null, Exception? innen = null)
        : base(nachricht, innen)
    {
        Kind = kind;
        SdkHResult = hresult;
    }

    // Die festen Grundfälle. So bleibt die Wortwahl an einer Stelle, und der Anwendungsfall ist
    // an jedem Aufruf auf einen Blick zu erkennen.

    public static AtemClientException SdkUnavailable() => new(
        AtemClientErrorKind.SdkUnavailable,
        "Die ATEM-Software ist auf diesem Rechner nicht installiert. Ohne sie gibt es keine Verbindung zum Mischer.");

    public static AtemClientException NotConnected() => new(
        AtemClientErrorKind.NotConnected, "Nicht mit dem Mischer verbunden.");

    /// <summary>
    /// Ein Verbindungsversuch ist nicht gelungen. <paramref name="grund"/> wird unverändert
    /// hinter „Verbindung fehlgeschlagen: “ gesetzt.
    /// </summary>
    public static AtemClientException ConnectionFailed(string grund) => new(
        AtemClientErrorKind.ConnectionFailed, "Verbindung fehlgeschlagen: " + grund);

    /// <summary>
    /// was is inserted mid-sentence, so it must be a German noun phrase fitting "Dieser Mischer
    /// bietet … nicht."
    /// </summary>
    public static AtemClientException FeatureUnavailable(string was) => new(
        AtemClientErrorKind.FeatureUnavailable, "Dieser Mischer bietet " + was + " nicht.");

    public static AtemClientException UnknownInput(long inputId) => new(
        AtemClientErrorKind.UnknownInput, $"Unbekannter Eingang ({inputId}).");

    /// <summary>Ein Vorgang ist gescheitert; die Nachricht wird unverändert übernommen.</summary>
    public static AtemClientException OperationFailed(string nachricht) => new(
        AtemClientErrorKind.OperationFailed, nachricht);

    /// <summary>
    /// Ein Eingangsname ist ungültig. Der Text kommt unverändert aus
    /// <see cref="SwitcherLabelValidationError.Beschreibung"/>.
    /// </summary>
    public static AtemClientException InvalidLabel(SwitcherLabelValidationError fehler) => new(
        AtemClientErrorKind.InvalidLabel, fehler.Beschreibung);

    /// <summary>
    /// Ein Vorgang ist beim SDK gescheitert. Die Meldung nennt die Stelle und den HRESULT.
    /// </summary>
    public static AtemClientException OperationFailed(string was, int hresult) => new(
        AtemClientErrorKind.OperationFailed,
        $"{was} fehlgeschlagen (HRESULT 0x{hresult:X8}).", hresult);

    /// <summary>
    /// Wandelt einen Fehler, der vom SDK, vom Netz oder aus einem Abbruch kommt,
    /// in einen <see cref="AtemClientException"/>.
    ///
    /// HRESULT 0x80040154 (Klasse nicht eingetragen) gilt als SdkUnavailable; jeder andere
    /// COM-Fehler ist beim Verbinden ConnectionFailed, sonst OperationFailed. Fehlende oder
    /// unpassende Assemblies und Schnittstellen gelten ebenfalls als SdkUnavailable. Unbekannte
    /// Fehler sind beim Verbinden ConnectionFailed, sonst OperationFailed.
    /// </summary>
    /// <param name="fehler">Der aufgetretene Fehler.</param>
    /// <param name="beimVerbinden">
    /// Der Fehler trat bei einem Verbindungsversuch auf.
    /// </param>
    /// <returns>Der Fehler in der passenden Fassung.</returns>
    public static AtemClientException Von(Exception fehler, bool beimVerbinden = false)
    {
        // A null argument is a programming error, not a switcher fault, so it is thrown directly
        // instead of being converted.
        ArgumentNullException.ThrowIfNull(fehler);

        // Schon eingeordnet – unverändert weiterreichen (die Grundfälle bleiben so, wie sie sind).
        if (fehler is AtemClientException eigener)
        {
            // Returned as is, even when beimVerbinden is set: an already classified NotConnected
            // stays NotConnected instead of turning into ConnectionFailed.
            return eigener;
        }

        // Bündel: mit genau einem Fehler drin ist der das eigentliche Ergebnis; sonst greift der
        // allgemeine Fall.
        if (fehler is AggregateException { InnerExceptions.Count: 1 } bündel)
        {
            // Unwraps exactly one level and recurses, so a single wrapped COMException or
            // cancellation still gets its specific message; a bundle of two or more falls through
            // to the generic case and shows "AggregateException" as its type.
            return Von(bündel.InnerExceptions[0], beimVerbinden);
        }

        // COM-Fehler: nicht eingetragene Klasse heißt fehlendes SDK; sonst ConnectionFailed beim
        // Verbinden, andernfalls OperationFailed. Der HRESULT steht im Fehlertext.
        if (fehler is COMException com)
        {
            // Only the exact HRESULT of an unregistered class counts as a missing SDK; every other
            // COM code is kept as a connection or operation failure, so the user is not told to
            // reinstall when the switcher is only unreachable.
            var hresult = com.HResult;
            if (hresult == KlasseNichtEingetragen)
            {
                return SdkFehltOderPasstNicht(fehler, hresult);
            }

            var text = Kurz(com.Message);
            // The trailing space is added only when there is text, so an empty COM message yields
            // "(HRESULT 0x80004005)" rather than "( HRESULT …)".
            var quelle = text.Length > 0 ? text + " " : "";

            return beimVerbinden
                ? new AtemClientException(AtemClientErrorKind.ConnectionFailed,
                    $"Verbindung fehlgeschlagen: Die ATEM-Software meldet einen Fehler " +
                    $"({quelle}HRESULT 0x{hresult:X8}). Prüfe Adresse und Netzwerk.",
                    hresult, fehler)
                : new AtemClientException(AtemClientErrorKind.OperationFailed,
                    $"Die ATEM-Software meldet einen Fehler: {quelle}(HRESULT 0x{hresult:X8}). " +
                    "Verbinde neu, wenn es wieder auftritt.",
                    hresult, fehler);
        }

        // Fehlende oder unpassende SDK-Assemblies bzw. Schnittstellen.
        if (fehler is TypeLoadException or FileNotFoundException or FileLoadException
            or BadImageFormatException or InvalidCastException)
        {
            // InvalidCastException is counted here because a failed cast to an SDK interface means
            // the installed SDK does not match; a cast failing elsewhere in the access layer would
            // be reported the same way.
            return SdkFehltOderPasstNicht(fehler, null);
        }

        // Abbruch oder Zeitüberschreitung.
        if (fehler is OperationCanceledException)
        {
            // A cancellation during connect is worded as a timeout, since there it means the
            // switcher did not answer in time; no HRESULT is stored.
            return beimVerbinden
                ? new(AtemClientErrorKind.ConnectionFailed,
                    "Verbindung fehlgeschlagen: Der Mischer hat nicht rechtzeitig geantwortet. Prüfe Adresse und Netzwerk.",
                    innen: fehler)
                : new(AtemClientErrorKind.OperationFailed,
                    "Der Vorgang wurde abgebrochen oder hat die Frist überschritten.",
                    innen: fehler);
        }

        // Any other exception keeps its type name in the text, so the user can quote it even
        // though the kind is only ConnectionFailed or OperationFailed.
        var meldung = Kurz(fehler.Message);
        var typ = fehler.GetType().Name;

        return beimVerbinden
            ? new AtemClientException(AtemClientErrorKind.ConnectionFailed,
                $"Verbindung fehlgeschlagen: Unerwarteter Fehler ({typ}: {meldung}). " +
                "Prüfe Adresse und Netzwerk.",
                innen: fehler)
            : new AtemClientException(AtemClientErrorKind.OperationFailed,
                $"Unerwarteter Fehler ({typ}: {meldung}).",
                innen: fehler);
    }

    /// <summary>
    /// Das SDK fehlt oder passt nicht zur Anwendung. Nennt den HRESULT oder, ohne ihn, Typ und
    /// Text des Fehlers.
    /// </summary>
    private static AtemClientException SdkFehltOderPasstNicht(Exception fehler, int? hresult)
    {
        // With a code the message names only the HRESULT, e.g. "HRESULT 0x80040154"; without one
        // it falls back to type and message, e.g. "FileNotFoundException: Could not load file".
        var angabe = hresult is { } code
            ? $"HRESULT 0x{code:X8}"
            : $"{fehler.GetType().Name}: {Kurz(fehler.Message)}";

        return new AtemClientException(
            AtemClientErrorKind.SdkUnavailable,
            "Die ATEM-Software fehlt oder passt nicht zu ATEMcontrol (" + angabe + "). " +
            "Installiere ATEM Software Control in einer aktuellen Fassung und starte ATEMcontrol neu.",
            hresult, fehler);
    }

    // Fehlertext kürzen: Leerraum und Punkte am Ende entfernen, damit der umgebende Satz die
    // Zeichensetzung bestimmt.
    private static string Kurz(string? text) => (text ?? "").Trim().TrimEnd('.');
}
