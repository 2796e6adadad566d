namespace ATEMcontrol.Kern.Panel;

/// <summary>Ebene einer Panel-Taste.</summary>
public enum PanelLevel
{
    /// <summary>
    /// The order of levels A to D follows the order of the panel levels.
    /// </summary>
    A,
    B,
    C,
    D,
}
