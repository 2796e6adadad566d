using ATEMcontrol.Kern.Panel;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Eine anlegbare Tastenart mit anzeigbarem Namen — für die Auswahlliste.
/// </summary>
public sealed record TastenartWahl(PanelButtonKind Wert, string Name)
{
    /// <summary>
    /// Lets a selection list that shows items by ToString display the name instead of the record's
    /// default text.
    /// </summary>
    public override string ToString() => Name;
}
