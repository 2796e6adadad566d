namespace ATEMcontrol.Kern.Panel;

/// <summary>
///     Standard-TCP-Port der Panel-Fernsteuerung (Anbieter-Standard, nicht auffindbar).
/// </summary>
public static class PanelPorts
{
    /// <summary>
    /// Used when the user gives no port, as with the other device ports.
    /// </summary>
    public const int Default = 9991;
}
