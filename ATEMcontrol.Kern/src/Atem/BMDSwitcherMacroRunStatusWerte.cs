namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Die Zahlen des Ablaufzustandes von BMDSwitcherAPI.h (Quelle:
/// Include/BMDSwitcherAPI.h, BMDSwitcherMacroRunStatus).
/// </summary>
internal static class BMDSwitcherMacroRunStatusWerte
{
    /// <summary>
    /// Only these three run states have constants here; any other value matches none of them.
    /// </summary>
    public const uint Idle = 1768189029u; // 'idle'
    public const uint Running = 1920298606u; // 'runn'
    public const uint WaitingForUser = 2002872692u; // 'wait'
}
