namespace ATEMcontrol.Kern.SuperSource;

/// <summary>
/// Ein Still, den ein Medienspeicher des Tisches halten soll.
/// </summary>
public sealed record StillBild
{
    /// <summary>Die Breite in Bildpunkten.</summary>
    public int Breite { get; init; }

    /// <summary>Die Höhe in Bildpunkten.</summary>
    public int Hoehe { get; init; }

    /// <summary>
    /// Die Pixel, je Bildpunkt vier Bytes Alpha, Rot, Grün und Blau.
    /// </summary>
    public byte[] Argb { get; init; } = System.Array.Empty<byte>();

    /// <summary>Wie viele Bytes für ein heiles Bild erwartet werden.</summary>
    public int ErwarteteBytes => Breite * Hoehe * 4;

    /// <summary>Ob die Pixelmenge zu den eingegebenen Maßen passt.</summary>
    public bool IstHeil => Argb.Length == ErwarteteBytes && Breite > 0 && Hoehe > 0;
}
