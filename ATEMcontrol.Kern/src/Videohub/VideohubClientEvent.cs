using ATEMcontrol.Kern.Modelle;

namespace ATEMcontrol.Kern.Videohub;

/// <summary>Was die Verbindung der Oberfläche meldet, in der Reihenfolge des Eintreffens.</summary>
public abstract record VideohubClientEvent
{
    /// <summary>
    /// Raised outside the lock, on the reader thread or the caller's thread, so handlers must
    /// marshal to the UI themselves.
    /// </summary>
    public sealed record ConnectionStateChanged(SwitcherConnectionState State) : VideohubClientEvent;
    public sealed record SnapshotChanged(VideohubSnapshot Snapshot) : VideohubClientEvent;
}
