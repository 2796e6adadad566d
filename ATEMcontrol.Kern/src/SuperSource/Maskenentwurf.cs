namespace ATEMcontrol.Kern.SuperSource;

/// <summary>
/// Eine Farbe aus den Anteilen Rot, Grün und Blau.
/// </summary>
public readonly record struct Farbe : System.IEquatable<Farbe>
{
    /// <param name="R">Anteil Rot von 0 bis 255.</param>
    /// <param name="G">Anteil Grün von 0 bis 255.</param>
    /// <param name="B">Anteil Blau von 0 bis 255.</param>
    public Farbe(byte R, byte G, byte B)
    {
        // The constructor parameters share the property names, so the "this." qualifier is what
        // makes these lines assign the properties rather than the parameters to themselves.
        this.R = R;
        this.G = G;
        this.B = B;
    }

    /// <summary>Anteil Rot von 0 bis 255.</summary>
    public byte R { get; init; }

    /// <summary>Anteil Grün von 0 bis 255.</summary>
    public byte G { get; init; }

    /// <summary>Anteil Blau von 0 bis 255.</summary>
    public byte B { get; init; }

    /// <summary>Reines Schwarz.</summary>
    public static Farbe Schwarz => new(0, 0, 0);

    /// <summary>Die Farbe als Zeichenkette, etwa <c>#FFCC00</c>.</summary>
    public string AlsHex => $"#{R:X2}{G:X2}{B:X2}";

    /// <summary>Liest <c>#RRGGBB</c>, das <c>#</c> darf fehlen; halb getippter Text gibt null.</summary>
    public static Farbe? Lies(string? text)
    {
        var hex = text?.Trim().TrimStart('#') ?? "";
        return hex.Length == 6 && uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var wert)
            ? new Farbe((byte)(wert >> 16), (byte)(wert >> 8), (byte)wert)
            : null;
    }

    /// <summary>Zerlegt die Farbe in ihre Anteile.</summary>
    public void Deconstruct(out byte R, out byte G, out byte B)
    {
        // The same shadowing applies here: the out parameters take the names R, G and B, so the
        // values must be read through "this.".
        R = this.R;
        G = this.G;
        B = this.B;
    }
}

/// <summary>Die Formmaske eines Fensters: die Stanze des Vordergrunds sowie Fläche und Rahmen.</summary>
public sealed record Maskenentwurf
{
    /// <summary>Der Stil der Stanze.</summary>
    public Maskenform Form { get; init; }

    /// <summary>Die Stanzen- oder Flächenfarbe.</summary>
    public Farbe Flaeche { get; init; } = Farbe.Schwarz;

    /// <summary>Ob die Stanzenkontur mit einem Rahmen versehen wird.</summary>
    public bool MitRahmen { get; init; } = true;

    /// <summary>Die Rahmenfarbe.</summary>
    public Farbe Rahmenfarbe { get; init; } = new(217, 179, 77);

    /// <summary>Wie dick der Rahmen geschrieben wird.</summary>
    public double Rahmenstaerke { get; init; } = 1.2;

    /// <summary>
    /// Wie groß die Füllung in der Stanze erscheint. Vorgabe ist 78.
    /// </summary>
    public double Groesse { get; init; } = 78;
}
