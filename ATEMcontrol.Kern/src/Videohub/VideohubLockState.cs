namespace ATEMcontrol.Kern.Videohub;

/// <summary>
///     Zustand einer Ausgangssperre. Eine eigene Sperre wird von einer fremden unterschieden.
/// </summary>
public enum VideohubLockState
{
    Unlocked,
    OwnedByUs,
    LockedByOther,
    /// <summary>
    /// Any lock state that fits none of the other three.
    /// </summary>
    Other,
}
