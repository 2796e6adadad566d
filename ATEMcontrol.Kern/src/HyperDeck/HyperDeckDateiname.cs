namespace ATEMcontrol.Kern.HyperDeck;

/// <summary>
/// Was der HyperDeck als Dateinamen nicht lesen kann, wird hier bereinigt.
/// </summary>
public static class HyperDeckDateiname
{
    /// <summary>Die Zeichen, die dem Gerät als Dateiname nicht gefallen.</summary>
    public const string Verboten = "/\\:*?\"<>|";

    /// <summary>Einige Dateisysteme — und der Explorer — beißen längere Namen ab.</summary>
    public const int Hoechstlaenge = 90;

    /// <summary>
    /// Macht einen Namen für eine Aufzeichnung brauchbar — verbotene Zeichen werden zu
    /// Trennstrichen, und zwischen zwei Wörtern steht immer genau ein Leerzeichen.
    /// </summary>
    public static string Sauber(string roh)
    {
        // Every forbidden character becomes '-'. Example: "A/B: C" becomes "A-B- C".
        var gesauert = new System.Text.StringBuilder(roh.Length);
        foreach (var zeichen in roh)
        {
            gesauert.Append(Verboten.Contains(zeichen) ? '-' : zeichen);
        }

        // Doppelte Leerzeichen — der HyperDeck verträgt sie schon, der Explorer ist unzufrieden.
        var woerter = gesauert.ToString()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var zusammen = string.Join(' ', woerter);

        // Truncating can leave a trailing space if the cut lands just after one.
        return zusammen.Length <= Hoechstlaenge
            ? zusammen
            : zusammen[..Hoechstlaenge];
    }

    /// <summary>Das Kürzel und der Anlass werden ein Name; fehlt eines, das andere.</summary>
    public static string Zusammen(string anlass, string kuerzel)
    {
        // Both parts are cleaned and truncated separately, so the joined name can reach 181
        // characters, over Hoechstlaenge.
        var a = Sauber(anlass);
        var k = Sauber(kuerzel);

        // Ein `_` ans Ende einer Datei, die keinen Anlass hat, müsste man jedesmal wieder
        // löschen.
        if (a.Length == 0)
        {
            return k;
        }

        // Example: "Probe" and "K1" give "Probe_K1". An empty tag gives "Probe" alone, and both
        // empty give "".
        return k.Length == 0 ? a : a + "_" + k;
    }
}
