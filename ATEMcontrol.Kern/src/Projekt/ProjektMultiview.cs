/*
 * Holds the multiview layout of a project in a JSON shape and converts it to and from the runtime
 * types MultiviewStand and MultiviewFenster. ZuMultiviewStand maps each stored window through
 * ZuMultiviewFenster, and AusMultiviewStand maps them back through AusMultiviewFenster, copying
 * lists into new collections in both directions. JSON members with no matching property are kept
 * in WeitereFelder, so they survive a load and save. The conversions do not carry them, so a
 * record built from runtime state starts with none. Both records replace the generated equality so
 * that lists are compared by content and the extra fields take part.
 */
using System.Text.Json.Serialization;
using ATEMcontrol.Kern.Atem;

namespace ATEMcontrol.Kern.Projekt;

/// <summary>
/// One multiview window as stored in the project. Properties left out of the JSON keep their
/// initializers, so a missing labelVisible or supports flag reads as true and a missing
/// safeAreaType reads as Auf16zu9.
/// </summary>
public sealed record ProjektMultiviewFenster
{
    [JsonPropertyName("index")]
    public int Index { get; init; }

    [JsonPropertyName("assignedInputId")]
    public long AssignedInputId { get; init; }

    [JsonPropertyName("showsSafeArea")]
    public bool ShowsSafeArea { get; init; }

    [JsonPropertyName("showsAudioMeter")]
    public bool ShowsAudioMeter { get; init; }

    [JsonPropertyName("labelVisible")]
    public bool LabelVisible { get; init; } = true;

    [JsonPropertyName("borderVisible")]
    public bool BorderVisible { get; init; }

    [JsonPropertyName("safeAreaType")]
    public Bildrandmarkierung SafeAreaType { get; init; } = Bildrandmarkierung.Auf16zu9;

    [JsonPropertyName("supportsAudioMeter")]
    public bool SupportsAudioMeter { get; init; } = true;

    [JsonPropertyName("supportsSafeArea")]
    public bool SupportsSafeArea { get; init; } = true;

    [JsonPropertyName("supportsLabel")]
    public bool SupportsLabel { get; init; } = true;

    [JsonPropertyName("isProgramOrPreview")]
    public bool IsProgramOrPreview { get; init; }

    /// <summary>
    /// The serializer fills this with JSON members that match no property, and writes them back out
    /// when the record is saved.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? WeitereFelder { get; set; }

    /// <summary>
    /// Copies each field one to one; WeitereFelder has no counterpart here and is dropped.
    /// </summary>
    public MultiviewFenster ZuMultiviewFenster() => new()
    {
        Nummer = Index,
        QuelleId = AssignedInputId,
        ZeigtBildrandmarkierungen = ShowsSafeArea,
        ZeigtPegel = ShowsAudioMeter,
        ZeigtNamen = LabelVisible,
        ZeigtRand = BorderVisible,
        Markierung = SafeAreaType,
        KannPegel = SupportsAudioMeter,
        KannBildrandmarkierungen = SupportsSafeArea,
        KannNamen = SupportsLabel,
        IstProgrammOderVorschau = IsProgramOrPreview
    };

    /// <summary>
    /// Inverse of ZuMultiviewFenster; the WeitereFelder of the result stays null.
    /// </summary>
    public static ProjektMultiviewFenster AusMultiviewFenster(MultiviewFenster fenster)
    {
        return new ProjektMultiviewFenster
        {
            Index = fenster.Nummer,
            AssignedInputId = fenster.QuelleId,
            ShowsSafeArea = fenster.ZeigtBildrandmarkierungen,
            ShowsAudioMeter = fenster.ZeigtPegel,
            LabelVisible = fenster.ZeigtNamen,
            BorderVisible = fenster.ZeigtRand,
            SafeAreaType = fenster.Markierung,
            SupportsAudioMeter = fenster.KannPegel,
            SupportsSafeArea = fenster.KannBildrandmarkierungen,
            SupportsLabel = fenster.KannNamen,
            IsProgramOrPreview = fenster.IstProgrammOderVorschau
        };
    }

    /// <summary>
    /// Replaces the record's generated equality, which would compare the extra-field dictionaries
    /// by reference, so that ProjektVergleich.Weitere compares their contents.
    /// </summary>
    public bool Equals(ProjektMultiviewFenster? andere)
    {
        return andere is not null
            && Index == andere.Index
            && AssignedInputId == andere.AssignedInputId
            && ShowsSafeArea == andere.ShowsSafeArea
            && ShowsAudioMeter == andere.ShowsAudioMeter
            && LabelVisible == andere.LabelVisible
            && BorderVisible == andere.BorderVisible
            && SafeAreaType == andere.SafeAreaType
            && SupportsAudioMeter == andere.SupportsAudioMeter
            && SupportsSafeArea == andere.SupportsSafeArea
            && SupportsLabel == andere.SupportsLabel
            && IsProgramOrPreview == andere.IsProgramOrPreview
            && ProjektVergleich.Weitere(WeitereFelder, andere.WeitereFelder);
    }

    /// <summary>
    /// Hashes a subset of the fields that Equals checks; records that are equal agree on all of
    /// these, so they still hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Index, AssignedInputId, ShowsSafeArea, ShowsAudioMeter, LabelVisible, BorderVisible, SafeAreaType);
}

public sealed record ProjektMultiview
{
    [JsonPropertyName("multiviewIndex")]
    public int MultiviewIndex { get; init; }

    [JsonPropertyName("windows")]
    public IReadOnlyList<ProjektMultiviewFenster> Windows { get; init; } = [];

    [JsonPropertyName("style")]
    public Multiviewaufteilung Style { get; init; } = Multiviewaufteilung.GrossOben;

    [JsonPropertyName("canChangeStyle")]
    public bool CanChangeStyle { get; init; } = true;

    [JsonPropertyName("supportsQuadrantStyle")]
    public bool SupportsQuadrantStyle { get; init; } = true;

    [JsonPropertyName("supportsAudioMeters")]
    public bool SupportsAudioMeters { get; init; } = true;

    [JsonPropertyName("canToggleSafeArea")]
    public bool CanToggleSafeArea { get; init; } = true;

    [JsonPropertyName("canChangeOverlayProperties")]
    public bool CanChangeOverlayProperties { get; init; } = true;

    [JsonPropertyName("supportsProgramPreviewSwap")]
    public bool SupportsProgramPreviewSwap { get; init; }

    [JsonPropertyName("programPreviewSwapped")]
    public bool ProgramPreviewSwapped { get; init; }

    [JsonPropertyName("canAdjustAudioMeterOpacity")]
    public bool CanAdjustAudioMeterOpacity { get; init; }

    [JsonPropertyName("audioMeterOpacity")]
    public double AudioMeterOpacity { get; init; } = 1.0;

    /// <summary>
    /// When the JSON omits this list, it falls back to the two markers Auf16zu9 and Auf9zu16.
    /// </summary>
    [JsonPropertyName("supportedSafeAreaTypes")]
    public IReadOnlyList<Bildrandmarkierung> SupportedSafeAreaTypes { get; init; } = [Bildrandmarkierung.Auf16zu9, Bildrandmarkierung.Auf9zu16];

    [JsonPropertyName("borderColor")]
    public ProjektRandfarbe BorderColor { get; init; } = new ProjektRandfarbe();

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? WeitereFelder { get; set; }

    /// <summary>
    /// Converts each window and copies the marker list into new collections, so the returned state
    /// shares no list with this record. BorderColor goes through ProjektRandfarbe.ZuRandfarbe.
    /// </summary>
    public MultiviewStand ZuMultiviewStand() => new()
    {
        Nummer = MultiviewIndex,
        Fenster = [.. Windows.Select(f => f.ZuMultiviewFenster())],
        Aufteilung = Style,
        KannAufteilungAendern = CanChangeStyle,
        KannViertelFrei = SupportsQuadrantStyle,
        KannPegel = SupportsAudioMeters,
        KannBildrandmarkierungen = CanToggleSafeArea,
        KannEinblendungenAendern = CanChangeOverlayProperties,
        KannProgrammVorschauTauschen = SupportsProgramPreviewSwap,
        ProgrammVorschauGetauscht = ProgramPreviewSwapped,
        KannPegelDeckkraft = CanAdjustAudioMeterOpacity,
        Pegeldeckkraft = AudioMeterOpacity,
        MoeglicheMarkierungen = [.. SupportedSafeAreaTypes],
        Randfarbe = BorderColor.ZuRandfarbe()
    };

    /// <summary>
    /// Mirror of ZuMultiviewStand; the record again gets its own copies of both lists, and
    /// WeitereFelder stays null.
    /// </summary>
    public static ProjektMultiview AusMultiviewStand(MultiviewStand stand)
    {
        return new ProjektMultiview
        {
            MultiviewIndex = stand.Nummer,
            Windows = [.. stand.Fenster.Select(ProjektMultiviewFenster.AusMultiviewFenster)],
            Style = stand.Aufteilung,
            CanChangeStyle = stand.KannAufteilungAendern,
            SupportsQuadrantStyle = stand.KannViertelFrei,
            SupportsAudioMeters = stand.KannPegel,
            CanToggleSafeArea = stand.KannBildrandmarkierungen,
            CanChangeOverlayProperties = stand.KannEinblendungenAendern,
            SupportsProgramPreviewSwap = stand.KannProgrammVorschauTauschen,
            ProgramPreviewSwapped = stand.ProgrammVorschauGetauscht,
            CanAdjustAudioMeterOpacity = stand.KannPegelDeckkraft,
            AudioMeterOpacity = stand.Pegeldeckkraft,
            SupportedSafeAreaTypes = [.. stand.MoeglicheMarkierungen],
            BorderColor = ProjektRandfarbe.AusRandfarbe(stand.Randfarbe)
        };
    }

    /// <summary>
    /// Both lists are compared element by element through ProjektVergleich.Folge rather than by
    /// reference, as the generated record equality would do. AudioMeterOpacity is compared as an
    /// exact double.
    /// </summary>
    public bool Equals(ProjektMultiview? andere)
    {
        return andere is not null
            && MultiviewIndex == andere.MultiviewIndex
            && ProjektVergleich.Folge(Windows, andere.Windows)
            && Style == andere.Style
            && CanChangeStyle == andere.CanChangeStyle
            && SupportsQuadrantStyle == andere.SupportsQuadrantStyle
            && SupportsAudioMeters == andere.SupportsAudioMeters
            && CanToggleSafeArea == andere.CanToggleSafeArea
            && CanChangeOverlayProperties == andere.CanChangeOverlayProperties
            && SupportsProgramPreviewSwap == andere.SupportsProgramPreviewSwap
            && ProgramPreviewSwapped == andere.ProgramPreviewSwapped
            && CanAdjustAudioMeterOpacity == andere.CanAdjustAudioMeterOpacity
            && AudioMeterOpacity == andere.AudioMeterOpacity
            && ProjektVergleich.Folge(SupportedSafeAreaTypes, andere.SupportedSafeAreaTypes)
            && BorderColor == andere.BorderColor
            && ProjektVergleich.Weitere(WeitereFelder, andere.WeitereFelder);
    }

    /// <summary>
    /// Uses the window count instead of the windows themselves, plus three scalar fields that
    /// Equals also compares.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(MultiviewIndex, Windows.Count, Style, AudioMeterOpacity);
}
