namespace ATEMcontrol.Kern.Videohub;

/// <summary>
///     Beschriftungsgrenze für Ein- und Ausgangsnamen: höchstens 32 Zeichen.
/// </summary>
public static class VideohubLabelLimits
{
    /// <summary>
    /// Longer names are refused as InvalidLabel rather than cut short.
    /// </summary>
    public const int LabelMaxLength = 32;
}
