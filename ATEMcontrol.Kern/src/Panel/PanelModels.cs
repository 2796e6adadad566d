/*
 * Maps PanelButtonKind and PanelLevel to protocol text and display names. FromRawLine and RawValue
 * translate kinds in both directions; any unknown word becomes Other, and Other writes as "?",
 * which PanelConnection refuses to send.
 */
using System.Text.Json.Serialization;

namespace ATEMcontrol.Kern.Panel;

public static class PanelButtonKindExtensions
{
    public static PanelButtonKind FromRawLine(string zeile) => zeile switch
    {
        "Source"      => PanelButtonKind.Source,
        "Destination" => PanelButtonKind.Destination,
        _             => PanelButtonKind.Other,
    };

    public static string RawValue(this PanelButtonKind art) => art switch
    {
        PanelButtonKind.Source      => "Source",
        PanelButtonKind.Destination => "Destination",
        _                           => "?",
    };

    public static string DisplayName(this PanelButtonKind art) => art switch
    {
        PanelButtonKind.Source      => "Quelle",
        PanelButtonKind.Destination => "Ziel",
        _                           => "Unbekannt",
    };
}

public static class PanelLevelExtensions
{
    /// <summary>
    /// Built from the enum name, so PanelLevel.A shows as "SDI A".
    /// </summary>
    public static string DisplayName(this PanelLevel ebene) => $"SDI {ebene}";

    /// <summary>
    /// Likewise built from the enum name: PanelLevel.C gives "BUTTON SDI_C".
    /// </summary>
    public static string BlockName(this PanelLevel ebene) => $"BUTTON SDI_{ebene}";

    /// <summary>
    /// Fixed order A, B, C, D.
    /// </summary>
    public static IReadOnlyList<PanelLevel> AllCases { get; } =
        [PanelLevel.A, PanelLevel.B, PanelLevel.C, PanelLevel.D];
}
