namespace ATEMcontrol.Kern.HyperDeck;

/// <summary>
///     Standard-TCP-Port der HyperDeck-Ethernet-Fernsteuerung.
///     Wie die übrigen Geräte-Ports ist er ANBIETER-Standard, nicht auffindbar.
/// </summary>
public static class HyperDeckPorts
{
    /// <summary>
    /// Used when the user gives no port; changing it breaks default connections.
    /// </summary>
    public const int Default = 9993;
}
