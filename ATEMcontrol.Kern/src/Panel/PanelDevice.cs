/*
 * Immutable record of the identity and layout values the panel reports about itself;
 * PanelConnection returns it from ConnectAsync once a snapshot contains one.
 */
namespace ATEMcontrol.Kern.Panel;

/// <summary>Was das Panel von sich meldet. Bestimmt Tastenzahl und Anordnung.</summary>
public sealed record PanelDevice
{
    public string Model { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Hostname { get; init; } = string.Empty;
    public string UniqueId { get; init; } = string.Empty;

    public int InputCount { get; init; }
    public int InputsAcross { get; init; }
    public int InputsDown { get; init; }
    public int OutputCount { get; init; }

    public string OperationMode { get; init; } = string.Empty;
}
