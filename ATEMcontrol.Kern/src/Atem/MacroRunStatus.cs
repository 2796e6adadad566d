using System;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Laufzustand der globalen Macro-Engine.
/// </summary>
public sealed record MacroRunStatus
{
    /// <summary>True, solange irgendein Macro läuft.</summary>
    public bool IsRunning { get; init; }

    /// <summary>True, wenn die Engine auf eine Bestätigung durch den Benutzer wartet.</summary>
    public bool IsWaitingForUser { get; init; }

    /// <summary>True, wenn das laufende Macro im Loop-Modus ist.</summary>
    public bool IsLooping { get; init; }

    /// <summary>Index des aktuell laufenden Macros.</summary>
    public uint RunningIndex { get; init; }
}
