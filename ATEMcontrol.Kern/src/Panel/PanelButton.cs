using System.Text.Json.Serialization;

namespace ATEMcontrol.Kern.Panel;

/// <summary>Eine Taste des Panels.</summary>
public sealed record PanelButton
{
    public PanelButton(int index)
    {
        Index = index;
    }

    public int Index { get; init; }

    /// <summary>Was die Taste wählt.</summary>
    public PanelButtonKind Kind { get; set; }

    public string Label { get; set; } = string.Empty;

    /// <summary>Der Bus oder Eingang je Ausgang (Level).</summary>
    public int PortA { get; set; } = -1;
    public int PortB { get; set; } = -1;
    public int PortC { get; set; } = -1;
    public int PortD { get; set; } = -1;

    /// <summary>Der Gerätebus, der mit der Taste gekoppelt ist; negativ, wenn nicht.</summary>
    public int Remote { get; set; } = -1;

    /// <summary>
    /// Any level beyond A to C falls back to PortD.
    /// </summary>
    public int Port(PanelLevel level) => level switch
    {
        PanelLevel.A => PortA,
        PanelLevel.B => PortB,
        PanelLevel.C => PortC,
        _            => PortD,
    };

    /// <summary>Steht die Taste irgendwo an einem Eingang?</summary>
    [JsonIgnore]
    public bool IsAssigned => PortA >= 0 || PortB >= 0 || PortC >= 0 || PortD >= 0;
}
