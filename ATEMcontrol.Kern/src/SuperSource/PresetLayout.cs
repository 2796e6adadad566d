using System.Text.Json.Serialization;

namespace ATEMcontrol.Kern.SuperSource;

/// <summary>Rektangel med X/Y/Width/Height.</summary>
public readonly record struct SuperSourceRect(double X, double Y, double Width, double Height);

/// <summary>
/// En gruppe feltforskjeller til <b>én</b> SuperSource-boks. Brukes både som enkelt
/// forhåndsvisning-endring og som <see cref="SuperSourceStep.Changes"/> i en tidslinje-makro —
/// null-felt betyr «ikke rør».
/// </summary>
public sealed record SuperSourceBoxChange
{
    /// <summary>Boks-indeks 0–3, som i ATEM SuperSource-familien.</summary>
    [JsonPropertyName("i")]
    public int Index { get; init; }

    /// <summary>Synlighet (på/av).</summary>
    [JsonPropertyName("on")]
    public bool? IsEnabled { get; init; }

    /// <summary>Skalering (<see cref="SuperSourceBox.MinSize"/>–<see cref="SuperSourceBox.MaxSize"/>).</summary>
    [JsonPropertyName("size")]
    public double? Size { get; init; }

    /// <summary>Plassering X/Y.</summary>
    [JsonPropertyName("x")]
    public double? X { get; init; }

    /// <summary>
    /// Y is merged separately from X, so a change holding only "y" moves the box vertically and
    /// keeps its horizontal position.
    /// </summary>
    [JsonPropertyName("y")]
    public double? Y { get; init; }

    /// <summary>Beskjæring av/på.</summary>
    [JsonPropertyName("crop")]
    public bool? IsCropped { get; init; }

    /// <summary>Beskjæring per kant.</summary>
    [JsonPropertyName("cl")]
    public double? CropLeft { get; init; }

    /// <summary>
    /// Each crop edge is merged on its own in Applied, so a change can move one edge and leave
    /// CropLeft, CropTop and CropBottom untouched.
    /// </summary>
    [JsonPropertyName("cr")]
    public double? CropRight { get; init; }

    /// <summary>
    /// A null CropTop in the JSON, or a missing "ct" key, keeps the box's current top crop.
    /// </summary>
    [JsonPropertyName("ct")]
    public double? CropTop { get; init; }

    /// <summary>
    /// A null CropBottom in the JSON, or a missing "cb" key, keeps the box's current bottom crop.
    /// </summary>
    [JsonPropertyName("cb")]
    public double? CropBottom { get; init; }

    /// <summary>Legger disse endringene oppå en boks og gir den nye boksen som svar.</summary>
    public SuperSourceBox Applied(SuperSourceBox box) => box with
    {
        IsEnabled = IsEnabled ?? box.IsEnabled,
        Size = Size ?? box.Size,
        X = X ?? box.X,
        Y = Y ?? box.Y,
        IsCropped = IsCropped ?? box.IsCropped,
        CropLeft = CropLeft ?? box.CropLeft,
        CropRight = CropRight ?? box.CropRight,
        CropTop = CropTop ?? box.CropTop,
        CropBottom = CropBottom ?? box.CropBottom,
    };
}

/// <summary>
/// Ett steg i en <see cref="SuperSourceMacro"/>: det boks-forskjellene settes til, og hvor lenge
/// (i bilder) tidslinjen holder seg på det før neste steg.
/// </summary>
public sealed record SuperSourceStep
{
    /// <summary>Det som er forskjellig skal settes til i dette steget — null-felt rører ikke eksisterende verdi.</summary>
    [JsonPropertyName("b")]
    public IReadOnlyList<SuperSourceBoxChange> Changes { get; init; } = [];

    /// <summary>Hvor mange bilder tidslinjen bruker på dette steget.</summary>
    [JsonPropertyName("p")]
    public int PauseFrames { get; init; }
}

/// <summary>
/// En preset-ANIMASJON: en <see cref="PresetLayout"/> kan ha flere makroer; per tidslinje-steg
/// sier en makro hva som skal endres og hvor lenge tidslinjen skal bruke på det.
/// </summary>
public sealed record SuperSourceMacro
{
    /// <summary>Visningsnavnet i macro-lista, for eksempel «Flyttvalg venstre-høyre».</summary>
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    /// <summary>
    /// Each step runs for its PauseFrames and then the next starts, so list order is playback
    /// order; two steps of 25 and 50 frames give a TotalFrames of 75.
    /// </summary>
    [JsonPropertyName("s")]
    public IReadOnlyList<SuperSourceStep> Steps { get; init; } = [];

    /// <summary>Sum av <see cref="SuperSourceStep.PauseFrames"/> over tidslinja.</summary>
    public int TotalFrames => Steps.Sum(s => s.PauseFrames);
}

/// <summary>
/// Et SuperSource-preset med boksene i indeks-rekkefølge.
/// Når <see cref="Macros"/> har innhold, er presetet en ANIMASJON (tidslinje i stedet for ett
/// statisk bilde); tom liste/null gir et vanlig, statisk preset.
/// </summary>
public sealed record PresetLayout
{
    /// <summary>Menyvalget i SuperSource-panelet, for eksempel «lowerthird_right».</summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    /// <summary>Boksene i indeks-rekkefølge.</summary>
    [JsonPropertyName("boxes")]
    public IReadOnlyList<SuperSourceBox> Boxes { get; init; } = [];

    /// <summary>Tidslinjer dette presetet kan løpe — null eller tom for et vanlig, statisk preset.</summary>
    [JsonPropertyName("macros")]
    public IReadOnlyList<SuperSourceMacro>? Macros { get; init; }

    /// <summary>True når presetet er en animasjon — minst én makro finnes.</summary>
    public bool IsAnimated => Macros is { Count: > 0 };

    /// <summary>Hvor mange av boksene som er synlige i presetet.</summary>
    public int ActiveBoxCount => Boxes.Count(b => b.IsEnabled);
}

/// <summary>En gruppe preset (for eksempel «Lavere tredjedels i enkel boks»).</summary>
public sealed record PresetChapter
{
    /// <summary>
    /// Id is stored under "id", like PresetLayout.Id, but the two are separate fields on different
    /// records.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    /// <summary>
    /// Title is a plain string that defaults to empty when the JSON has no "title" key.
    /// </summary>
    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    /// <summary>
    /// An absent "presets" key leaves the empty default list, so the chapter holds no presets
    /// rather than null.
    /// </summary>
    [JsonPropertyName("presets")]
    public IReadOnlyList<PresetLayout> Presets { get; init; } = [];
}
