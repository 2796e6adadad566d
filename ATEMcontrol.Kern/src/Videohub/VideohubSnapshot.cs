/*
 * Holds the device state as an immutable record and folds parsed blocks into it. Applying
 * dispatches each block by its header to VideohubStateBuilder and returns a new snapshot, leaving
 * the current one unchanged.
 */
namespace ATEMcontrol.Kern.Videohub;

/// <summary>Der aus dem Preamble-Dump zusammengesetzte Ur-Snapshot.</summary>
public sealed record VideohubSnapshot
{
    public VideohubSnapshot()
    {
        // Starts with empty collections so the merge methods never receive null.
        InputLabels = Array.Empty<VideohubPortLabel>();
        OutputLabels = Array.Empty<VideohubPortLabel>();
        Routes = Array.Empty<VideohubRoute>();
        Locks = new Dictionary<int, VideohubLockState>();
    }

    public VideohubDevice? Device { get; init; }

    public IReadOnlyList<VideohubPortLabel> InputLabels { get; init; }

    public IReadOnlyList<VideohubPortLabel> OutputLabels { get; init; }

    public IReadOnlyList<VideohubRoute> Routes { get; init; }

    public IReadOnlyDictionary<int, VideohubLockState> Locks { get; init; }

    /// <summary>Wendet Dump-/Update-Blöcke an und liefert einen neuen Snapshot.</summary>
    public VideohubSnapshot Applying(IEnumerable<VideohubBlock> blocks)
    {
        // Each block replaces its part through a `with` copy, so later blocks override earlier
        // ones per index. Headers that are not listed are ignored, and a device block that cannot
        // be parsed keeps the previous device.
        VideohubSnapshot next = this;
        // Locks are merged into a private copy and assigned once at the end, so this snapshot's
        // dictionary is never mutated.
        Dictionary<int, VideohubLockState> locks = new(Locks);
        foreach(VideohubBlock block in blocks)
        {
            switch(block.Header)
            {
                case "VIDEOHUB DEVICE":
                    if(VideohubStateBuilder.Device(block) is { } dev)
                    {
                        next = next with { Device = dev };
                    }

                    break;
                case "INPUT LABELS":
                    next = next with { InputLabels = VideohubStateBuilder.MergingLabels(next.InputLabels, block) };
                    break;
                case "OUTPUT LABELS":
                    next = next with { OutputLabels = VideohubStateBuilder.MergingLabels(next.OutputLabels, block) };
                    break;
                case "VIDEO OUTPUT ROUTING":
                    next = next with { Routes = VideohubStateBuilder.MergingRoutes(next.Routes, block) };
                    break;
                case "VIDEO OUTPUT LOCKS":
                    VideohubStateBuilder.MergingLocks(locks, block);
                    break;
            }
        }

        return next with { Locks = locks };
    }
}
