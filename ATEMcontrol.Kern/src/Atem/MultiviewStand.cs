using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Stand einer Multiview des Geräts
/// </summary>
public sealed record MultiviewStand {
    /// <summary>
    /// Holt oder setzt die Nummer der Multiview
    /// </summary>
    public int Nummer { get; init; }

    /// <summary>
    /// Liste der <see cref="MultiviewFenster"/>
    /// </summary>
    public IReadOnlyList<MultiviewFenster> Fenster { get; init; } = [];

    /// <summary>
    /// Holt oder setzt die vom Benutzer gewählte Aufteilung
    /// </summary>
    public Multiviewaufteilung Aufteilung { get; init; } =
        Multiviewaufteilung.GrossOben;

    /// <seealso cref="Multiviewaufteilung"/>
    public bool KannAufteilungAendern { get; init; } = true;

    /// <summary>
    /// Holt oder setzt, ob Viertel frei aufgeteilt werden können
    /// </summary>
    public bool KannViertelFrei { get; init; } = true;

    /// <seealso cref="MultiviewFenster.ZeigtPegel"/>
    public bool KannPegel { get; init; } = true;

    /// <seealso cref="MultiviewFenster.ZeigtBildrandmarkierungen"/>
    public bool KannBildrandmarkierungen { get; init; } = true;

    /// <seealso cref="MultiviewFenster.ZeigtNamen"/>
    public bool KannEinblendungenAendern { get; init; } = true;

    /// <summary>
    /// Holt oder setzt, ob Programm und Vorschau getauscht werden können
    /// </summary>
    public bool KannProgrammVorschauTauschen { get; init; } = true;

    /// <summary>
    /// Holt oder setzt, ob Programm und Vorschau getauscht sind
    /// </summary>
    public bool ProgrammVorschauGetauscht { get; init; }

    /// <summary>
    /// Holt oder setzt, ob die Deckkraft der Pegelanzeige geändert werden kann
    /// </summary>
    public bool KannPegelDeckkraft { get; init; } = true;

    /// <summary>
    /// Holt oder setzt die Deckkraft der Pegelanzeige
    /// </summary>
    public double Pegeldeckkraft { get; init; } = 1.0;

    /// <summary>
    /// Holt oder setzt die möglichen Bildrandmarkierungen
    /// </summary>
    public IReadOnlyList<Bildrandmarkierung> MoeglicheMarkierungen { get; init; }
    = [
        Bildrandmarkierung.Aus,
        Bildrandmarkierung.Auf16zu9,
        Bildrandmarkierung.Auf9zu16,
    ];

    /// <summary>
    /// Holt oder setzt die Randfarbe der Fenster, vorgegeben Weiss
    /// </summary>
    /// <seealso cref="Atem.Randfarbe.Weiss"/>
    public Randfarbe Randfarbe { get; init; } = Randfarbe.Weiss;

    /// <summary>
    /// Holt den Anzeigenamen der Multiview
    /// </summary>
    [JsonIgnore]
    public string Name {
        // Nummer is zero-based, the display name one-based: Nummer 0 gives "Multiview 1", Nummer 3
        // gives "Multiview 4". JsonIgnore keeps this derived text out of serialized data, so it
        // never round-trips and always follows Nummer. No range check is made, so Nummer -1 gives
        // "Multiview 0" and int.MaxValue wraps to a negative number in the text. Record equality
        // is unaffected, since this property has no backing field. Other members keep their
        // initializer defaults when absent from JSON, such as Weiss for Randfarbe and the three
        // marker options.
        get => $"Multiview {Nummer + 1}";
    }
}
