using ATEMcontrol.Kern.Atem;
using ATEMcontrol.Kern.Sprache;

namespace ATEMcontrol.App.ViewModels;

/// <summary>Ein Speicher-Chip.</summary>
public sealed record DatentraegerChip(string Name);

/// <summary>
/// Darstellungs-Arithmetik fuer die Aufnahme-Tafel — Sekunden zur Anzeige,
/// die Bitrate zwischen Bit und Mbit, dazu der Zustand als Text. Eigene Klasse,
/// damit sie ohne UI getestet werden kann.
/// </summary>
public static class StreamAufnahmeAnzeige
{
    /// <summary>
    /// Eine Laufzeit als <c>mm:ss</c>, ab einer Stunde als <c>h:mm:ss</c>.
    /// Minuten und Sekunden immer zweistellig.
    /// </summary>
    public static string Dauer(int sekunden)
    {
        // Negative inputs clamp to zero and show "00:00"; 3725 seconds gives 1 h, 2 min, 5 s and
        // so "1:02:05".
        int total = Math.Max(0, sekunden);
        int stunden = total / 3600;
        int minuten = (total % 3600) / 60;
        int sek = total % 60;
        return stunden > 0
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{stunden}:{minuten:00}:{sek:00}")
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{minuten:00}:{sek:00}");
    }

    /// <summary>
    /// Eine Bitrate als <c>N.N Mbit/s</c> — der ATEM redet intern in Bit, die
    /// Tafel zeigt Megabit. Mit Punkt, der Dezimaltrenner ist INVARIANT.
    /// </summary>
    public static string Rate(int bitsProSekunde) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bitsProSekunde / 1_000_000.0:0.0} Mbit/s");

    /// <summary>
    /// Nur die Zahl der Bitrate in Megabit, OHNE Einheit — mindestens eine,
    /// hoechstens drei Nachkommastellen.
    /// </summary>
    public static string MbitText(int bitsProSekunde) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bitsProSekunde / 1_000_000.0:0.0##}");

    /// <summary>
    /// Kilobit figure without a unit and with up to three decimals; 1 500 bits gives "1.5".
    /// </summary>
    public static string KbitText(int bitsProSekunde) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bitsProSekunde / 1_000.0:0.###}");

    /// <summary>
    /// Eine frei eingegebene Bitrate zurueck in Bit — das Feld rechnet ueber
    /// <paramref name="faktor"/> (1 000 000 je Megabit, 1 000 je Kilobit).
    /// INVARIANT gelesen (Punkt), <c>false</c> bei Muell, nicht positiv oder
    /// ueber dem Bereich eines <c>int</c>.
    /// </summary>
    public static bool TryLiesRate(string? text, double faktor, out int bitsProSekunde)
    {
        bitsProSekunde = 0;
        // Commas are turned into points so that a German-style "2,5" reads as 2.5 under the
        // invariant culture; a thousands separator is therefore read as a decimal point too.
        string ws = (text ?? "").Trim().Replace(',', '.');
        if (ws.Length == 0) return false;
        // Only AllowDecimalPoint is set, so signs, exponents and surrounding blanks fail the
        // parse; "-3" is rejected here, before the sign check below.
        if (!double.TryParse(ws,
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,
                out double wert))
            return false;
        if (double.IsNaN(wert) || double.IsInfinity(wert) || wert <= 0) return false;
        // Rounding comes before the range check, so 0.0000004 Mbit with factor 1 000 000 gives 0.4
        // bits, rounds to 0 and is refused.
        double bits = Math.Round(wert * faktor);
        // The double is checked against int.MaxValue before the cast; without this, 3000 Mbit (3e9
        // bits) would overflow the int.
        if (bits < 1 || bits > int.MaxValue) return false;
        bitsProSekunde = (int)bits;
        return true;
    }

    /// <summary>
    /// Unknown enum values fall through to "Unbekannt" rather than throwing, so a new state on the
    /// device still shows some text.
    /// </summary>
    public static string Zustand(MediaTransportState zustand) => zustand switch
    {
        MediaTransportState.Idle => Localization.L("Inaktiv"),
        MediaTransportState.Connecting => Localization.L("Startet …"),
        MediaTransportState.Active => Localization.L("Aktiv"),
        MediaTransportState.Stopping => Localization.L("Stoppt …"),
        _ => Localization.L("Unbekannt"),
    };
}

/// <summary>
/// GEMEINSAMER Teil der beiden Transport-Tafeln (Aufnahme und Stream).
/// </summary>
public abstract partial class TransportTafel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private protected readonly Func<ATEMcontrol.Kern.Atem.IAtemClient?> Klient;
    private protected readonly Action<string> MeldeFehler;

    [CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ZeigtFelder))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ZeigtNichtVorhanden))]
    private Faehigkeit _faehig;

    /// <summary>Geraet gewechselt oder getrennt — den Datentraeger-Kram mitnehmen.</summary>
    internal abstract void Zuruecksetzen();

    /// <summary>Beim Verbinden den Zustand holen.</summary>
    internal abstract System.Threading.Tasks.Task LadeAsync(
        ATEMcontrol.Kern.Atem.IAtemClient klient, Func<bool> aktuell);

    /// <summary>Die eingestellten Werte neu lesen.</summary>
    internal abstract System.Threading.Tasks.Task EinstellungenNeuLesenAsync();

    /// <summary>Die Befehle neu bewerten, wenn sich die Faehigkeit aendert.</summary>
    internal abstract void BefehleNeuBewerten();

    private protected TransportTafel(Func<ATEMcontrol.Kern.Atem.IAtemClient?> klient, Action<string> fehler)
    {
        Klient = klient;
        MeldeFehler = fehler;
    }

    /// <summary>Sprache gewechselt — Texte bauen sich zur Laufzeit aus dem Katalog.</summary>
    internal void SpracheHatGewechselt() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// Die zwei Faelle, die besondere statt leerer Felder zeigen.
    /// </summary>
    public bool ZeigtFelder => Faehig == Faehigkeit.Ja;
    /// <summary>
    /// With the third capability value both flags are false, so neither the fields nor the "not
    /// present" text show.
    /// </summary>
    public bool ZeigtNichtVorhanden => Faehig == Faehigkeit.Nein;
    public string NichtVorhandenText =>
        ATEMcontrol.Kern.Sprache.Localization.L("Dieser Mischer bringt das nicht mit.");

    /// <summary>Unterklassen rufen das, wenn ein Lesen scheitert.</summary>
    private protected void LeseFehler(Exception fehler, Func<bool> aktuell)
    {
        // The error is reported only while the caller's load is still current, so a late failure
        // from a device already switched away stays silent.
        if (aktuell()) MeldeFehler(Meldung(fehler));
    }

    private protected bool Verbunden => Klient() != null;

    private protected static string Meldung(Exception fehler) =>
        ATEMcontrol.Kern.Atem.AtemClientException.Von(fehler, false).Message;

    /// <summary>
    /// Generated hook: every change of the capability re-evaluates the commands, so their
    /// CanExecute follows ZeigtFelder.
    /// </summary>
    partial void OnFaehigChanged(Faehigkeit value) => BefehleNeuBewerten();
}
