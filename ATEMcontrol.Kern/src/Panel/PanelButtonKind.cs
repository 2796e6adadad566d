namespace ATEMcontrol.Kern.Panel;

/// <summary>
///     Art einer Panel-Taste.
/// </summary>
public enum PanelButtonKind
{
    /// <summary>Quelltaste.</summary>
    Source,

    /// <summary>Zieltaste.</summary>
    Destination,

    /// <summary>Alle anderen.</summary>
    Other,
}
