namespace ATEMcontrol.Kern.Videohub;

/// <summary>Das Gerät (VIDEOHUB DEVICE).</summary>
public sealed record VideohubDevice(
    string ModelName,
    int InputCount,
    int OutputCount,
    string? UniqueId = null);

/// <summary>Ein Port mit seiner Beschriftung.</summary>
public sealed record VideohubPortLabel(int Index, string Label);

/// <summary>Eine Verbindung: Ausgang bekommt Eingang (VIDEO OUTPUT ROUTING).</summary>
public sealed record VideohubRoute(int Output, int Input);

/// <summary>Sperrzustände der Ausgänge (VIDEO OUTPUT LOCKS) als Statusbuchstaben.</summary>
public static class VideohubLockStateExtensions
{
    /// <summary>
    /// Maps a status letter to a lock state; any letter other than "U", "O" or "L", including an
    /// empty value, becomes Other rather than failing.
    /// </summary>
    public static VideohubLockState FromStatusLetter(this string letter) => letter switch
    {
        "U" => VideohubLockState.Unlocked,
        "O" => VideohubLockState.OwnedByUs,
        "L" => VideohubLockState.LockedByOther,
        _ => VideohubLockState.Other,
    };

    /// <summary>
    /// Inverse of FromStatusLetter for the three known states; Other maps to "?", so Other does not
    /// survive a round trip through its letter.
    /// </summary>
    public static string ToStatusLetter(this VideohubLockState zustand) => zustand switch
    {
        VideohubLockState.Unlocked => "U",
        VideohubLockState.OwnedByUs => "O",
        VideohubLockState.LockedByOther => "L",
        _ => "?",
    };
}
