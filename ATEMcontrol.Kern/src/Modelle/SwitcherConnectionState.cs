namespace ATEMcontrol.Kern.Modelle;

/// <summary>
/// Der Verbindungszustand zum Switcher.
/// </summary>
public abstract record SwitcherConnectionState
{
    /// <summary>
    /// Ob die Verbindung steht.
    /// </summary>
    public bool IstVerbunden => this is Connected;

    /// <summary>
    /// Eine kurze Beschreibung für die Anzeige.
    /// </summary>
    public string Beschreibung => this switch
    {
        Disconnected => "Nicht verbunden",
        Connecting => "Verbindet …",
        Connected => "Verbunden",
        Failed f => $"Fehlgeschlagen: {f.Reason}",
        ConnectionLost l => $"Verbindung verloren: {l.Reason}",
        _ => "Unbekannt",
    };

    /// <summary>
    /// Die Verbindung ist getrennt.
    /// </summary>
    public sealed record Disconnected : SwitcherConnectionState;

    /// <summary>
    /// Die Verbindung wird aufgebaut.
    /// </summary>
    public sealed record Connecting : SwitcherConnectionState;

    /// <summary>
    /// Die Verbindung steht.
    /// </summary>
    public sealed record Connected : SwitcherConnectionState;

    /// <summary>
    /// Der Aufbau ist fehlgeschlagen; der Zustand trägt den Grund.
    /// </summary>
    public sealed record Failed(string Reason) : SwitcherConnectionState;

    /// <summary>
    /// Eine bestehende Verbindung ist abgerissen.
    /// </summary>
    public sealed record ConnectionLost(string Reason) : SwitcherConnectionState;
}
