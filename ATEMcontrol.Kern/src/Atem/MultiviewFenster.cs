using System.Text.Json.Serialization;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Stand des Multiviewfensters
/// </summary>
public sealed record MultiviewFenster {
    /// <summary>
    /// Holt oder setzt die Nummer des Fensters
    /// </summary>
    public int Nummer { get; init; }

    /// <summary>
    /// Holt oder setzt die Bereichnummer der zu betrachtenden Quelle für dieses
    /// Fenster
    /// </summary>
    public long QuelleId { get; init; }

    /// <summary>
    /// Holt oder setzt die Markierung am Fensterrand der zu betrachtenden
    /// Quelle wird angezeigt, 'falls <c>true</c>
    /// </summary>
    public bool ZeigtBildrandmarkierungen { get; init; } = false;

    /// <summary>
    /// Holt oder setzt die Pegelanzeige wird angezeigt, 'falls <c>true</c>
    /// </summary>
    public bool ZeigtPegel { get; init; } = false;

    /// <summary>
    /// Holt oder setzt die Benennung des Fensters wird angezeigt, 'falls
    /// <c>true</c>
    /// </summary>
    public bool ZeigtNamen { get; init; } = true;

    /// <summary>
    /// Holt oder setzt der Rand des zu betrachtenden Fensters wird angezeigt,
    /// 'falls <c>true</c>
    /// </summary>
    public bool ZeigtRand { get; init; } = false;

    /// <summary>
    /// Holt oder setzt die Markierung dieses Fensters laut
    /// <see cref="MultiviewStand.MoeglicheMarkierungen"/>
    /// </summary>
    public Bildrandmarkierung Markierung { get; init; } =
        Bildrandmarkierung.Auf16zu9;

    /// <seealso cref="ZeigtPegel"/>
    public bool KannPegel { get; init; } = true;

    /// <seealso cref="ZeigtBildrandmarkierungen"/>
    public bool KannBildrandmarkierungen { get; init; } = true;

    /// <seealso cref="ZeigtNamen"/>
    public bool KannNamen { get; init; } = true;

    /// <summary>
    /// Gibt an, ob dieses Fenster Programm oder Vorschau des Geräts anstelle
    /// einer zugewiesenen Quelle zeigt
    /// </summary>
    public bool IstProgrammOderVorschau { get; init; }
}
