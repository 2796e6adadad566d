/*
 * Holds one editable row of the button mapping for the UI, with a button kind picked from two
 * shared choices, a name, an occupied flag and one port string per level A to D. Changes to the
 * kind and to any port go to callbacks that the owner assigns after construction, and nothing is
 * reported while they are null.
 */
using System.Collections.Generic;
using ATEMcontrol.Kern.Panel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ATEMcontrol.App.ViewModels;

/// <summary>
/// Eine Zeile der Tastenzuordnung: eine Reihenfolgenummer, die Benennung, die
/// Tastenart und die vorgesehenen Anschluesse in jeder Ebene.
/// </summary>
public partial class TasteZeile : ObservableObject
{
    /// <summary>
    /// Shared by every row, and index 0 is Source, which new rows start with.
    /// </summary>
    private static readonly IReadOnlyList<TastenartWahl> Moegliche =
    [
        new TastenartWahl(PanelButtonKind.Source, PanelButtonKind.Source.DisplayName()),
        new TastenartWahl(PanelButtonKind.Destination, PanelButtonKind.Destination.DisplayName()),
    ];

    public TasteZeile(int nummer)
    {
        Nummer = nummer;
        // Setting the field rather than the generated Art property means no change callback runs
        // while the row is built.
        _art = Moegliche[0];
    }

    public int Nummer { get; }
    public IReadOnlyList<TastenartWahl> Arten => Moegliche;
    public static IReadOnlyList<TastenartWahl> AlleArten => Moegliche;

    /// <summary>Wird gemeldet, sobald die Tastenart geaendert wird.</summary>
    public System.Action<TasteZeile>? ArtGeaendert { get; set; }

    /// <summary>Wird gemeldet, sobald ein Anschluss bearbeitet wird.</summary>
    public System.Action<TasteZeile, PanelLevel, string>? AnschlussGeaendert { get; set; }

    /// <summary>Die laufende Nummer, ab eins gezaehlt.</summary>
    public string Anzeige => $"{Nummer + 1}";

    /// <summary>
    /// The generated setters call the matching On…Changed method only when the new value differs
    /// from the old one.
    /// </summary>
    [ObservableProperty]
    private TastenartWahl _art;

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private bool _belegt;

    [ObservableProperty]
    private string _portA = "";

    [ObservableProperty]
    private string _portB = "";

    [ObservableProperty]
    private string _portC = "";

    [ObservableProperty]
    private string _portD = "";

    partial void OnArtChanged(TastenartWahl value) => ArtGeaendert?.Invoke(this);
    /// <summary>
    /// Each port reports its own level, so a PortC edit arrives as (row, PanelLevel.C, new text).
    /// </summary>
    partial void OnPortAChanged(string value) => AnschlussGeaendert?.Invoke(this, PanelLevel.A, value);
    partial void OnPortBChanged(string value) => AnschlussGeaendert?.Invoke(this, PanelLevel.B, value);
    partial void OnPortCChanged(string value) => AnschlussGeaendert?.Invoke(this, PanelLevel.C, value);
    partial void OnPortDChanged(string value) => AnschlussGeaendert?.Invoke(this, PanelLevel.D, value);
}
