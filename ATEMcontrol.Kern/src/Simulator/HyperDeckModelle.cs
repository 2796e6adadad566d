namespace ATEMcontrol.Kern.Simulator;

// Die HyperDeck-Familie nach den veröffentlichten Gerätedaten: welches
// Modell welche Speicher hat und welche Formate es kann.

/// <summary>Ein HyperDeck-Gerätetyp mit den für den Betrieb wichtigen Daten.</summary>
public sealed record HyperDeckModell(
    string Name,
    int SsdEinschuebe,    // SSD-Schächte
    int SdEinschuebe,     // SD-Kartenschächte
    bool HatUsbC,
    string Maximal)       // nur für die Anzeige
{
    /// <summary>Alle Schächte zusammen, die SSD-Schächte zuerst.</summary>
    public int Einschuebe => SsdEinschuebe + SdEinschuebe;

    /// <summary>Ob dieser Schacht ein SSD-Schacht ist.</summary>
    public bool IstSsd(int einschub) => einschub <= SsdEinschuebe;

    public override string ToString() => Name;
}

/// <summary>Welche HyperDecks der Simulator anbieten kann.</summary>
public static class HyperDeckModelle
{
    // Momentane Geräte zuerst - beim Erzeugen wird das erste angeboten.
    public static IReadOnlyList<HyperDeckModell> Aktuell { get; } = new[]
    {
        new HyperDeckModell("HyperDeck Studio 4K Pro", 2, 2, true, "2160p60"),
        new HyperDeckModell("HyperDeck Studio HD Pro", 2, 2, true, "2160p30 · 1080p60"),
        new HyperDeckModell("HyperDeck Studio HD Plus", 0, 2, true, "2160p30 · 1080p60"),
        new HyperDeckModell("HyperDeck Studio HD Mini", 0, 2, true, "1080p60"),
    };

    /// <summary>
    /// Models that have left the current range still resolve by name, so saved states that use them
    /// keep their model.
    /// </summary>
    public static IReadOnlyList<HyperDeckModell> Aelter { get; } = new[]
    {
        new HyperDeckModell("HyperDeck Studio 12G", 2, 0, false, "2160p60"),
        new HyperDeckModell("HyperDeck Studio Pro", 2, 0, false, "2160p30"),
        new HyperDeckModell("HyperDeck Studio Mini", 0, 2, false, "2160p30"),
        new HyperDeckModell("HyperDeck Studio (2)", 2, 0, false, "1080p60"),
    };

    /// <summary>
    /// The Shuttle's single slot is an SD slot, so IstSsd is false for slot 1.
    /// </summary>
    public static IReadOnlyList<HyperDeckModell> Shuttle { get; } = new[]
    {
        new HyperDeckModell("HyperDeck Shuttle HD", 0, 1, true, "1080p60 · 2K DCI"),
    };

    /// <summary>
    /// Lookup order for Nach: on a duplicate name the current model wins, then the older one, then
    /// the Shuttle.
    /// </summary>
    public static IReadOnlyList<HyperDeckModell> Alle { get; } = Aktuell.Concat(Aelter).Concat(Shuttle).ToArray();

    /// <summary>
    /// Nach falls back to this for any unknown or empty name, so reordering Aktuell changes what
    /// old states load as.
    /// </summary>
    public static HyperDeckModell Voreinstellung => Aktuell[0];

    /// <summary>Das Modell mit diesem Namen - unbekannte Stände nehmen die Voreinstellung.</summary>
    public static HyperDeckModell Nach(string name) => Alle.FirstOrDefault(m => m.Name == name) ?? Voreinstellung;
}
