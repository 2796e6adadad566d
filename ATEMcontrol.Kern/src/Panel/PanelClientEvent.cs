using ATEMcontrol.Kern.Modelle;

namespace ATEMcontrol.Kern.Panel;

/// <summary>Was die Verbindung zum Panel der Oberfläche meldet, in der Reihenfolge des Eintreffens.</summary>
public abstract record PanelClientEvent
{
    public sealed record ConnectionStateChanged(SwitcherConnectionState State) : PanelClientEvent;
    public sealed record SnapshotChanged(PanelSnapshot Snapshot) : PanelClientEvent;
}
