namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Zustand einer SuperSource-Box: an oder aus, Quelle, Lage, Größe und Beschnitt.
/// </summary>
public sealed record SuperSourceBoxState
{
    /// <summary>Box-Index (Box 1 = 0).</summary>
    public int Index { get; init; }

    public bool Enabled { get; init; }

    /// <summary>Interne Input-ID der Quelle.</summary>
    public long InputId { get; init; }

    public double PositionX { get; init; }

    public double PositionY { get; init; }

    public double Size { get; init; }

    public bool Cropped { get; init; }

    public double CropLeft { get; init; }

    public double CropRight { get; init; }

    public double CropTop { get; init; }

    public double CropBottom { get; init; }
}
