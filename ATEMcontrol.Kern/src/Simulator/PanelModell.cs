namespace ATEMcontrol.Kern.Simulator;

/// Ein Studio-Panel mit einer Tasten-Matrix aus Spalten und Zeilen.
public sealed record PanelModell(string Name, int TastenQuer, int TastenHoch)
{
    /// <summary>
    /// Total keys of the matrix, e.g. 8 across and 2 high gives 16.
    /// </summary>
    public int TastenZahl => TastenQuer * TastenHoch;

    public override string ToString() => Name;
}
