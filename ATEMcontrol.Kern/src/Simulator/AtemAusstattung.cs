using System.Text.Json.Serialization;

using ATEMcontrol.Kern.Atem;

namespace ATEMcontrol.Kern.Simulator;

/// <summary>
/// Die Ausstattung eines ATEM: welche Quellen es gibt, welche Ausgänge, Anzahl Multiview- und Medienplayer sowie die Abmessungen der Bilder.
/// </summary>
public sealed record AtemAusstattung
{
    /// <summary>Anzeigename des Gerätemodells (wird auf der Oberfläche angezeigt).</summary>
    public required string ModellName { get; init; }

    /// <summary>Alle Quellen des Geräts. Jedes <see cref="SwitcherInput"/> ist per <see cref="SwitcherInput.PortType"/> einem Quelltyp zugeordnet.</summary>
    public required IReadOnlyList<SwitcherInput> Inputs { get; init; }

    /// <summary>Alle Aux-Ausgänge des Geräts.</summary>
    public required IReadOnlyList<SwitcherAuxOutput> AuxOutputs { get; init; }

    /// <summary>
    /// Quell-IDs der SuperSource-Leinwände, je Leinwand eine.
    /// Bei Modellen ohne SuperSource (ATEM Mini …) ist die Liste leer.
    /// </summary>
    public required IReadOnlyList<long> SuperSourceInputIds { get; init; }

    /// <summary>Anzahl ATEM-eigener Multiview-Fenster (0 bei ATEM Mini ohne Multiview).</summary>
    public required int MultiviewCount { get; init; }

    /// <summary>Anzahl Medienspieler.</summary>
    public required int MediaPlayerCount { get; init; }

    /// <summary>Gesamtzahl der Medienspeicher-Slots.</summary>
    public int MediaPoolSlotCount { get; init; }

    /// <summary>Breite der internen Bild-Leitungen.</summary>
    public int FrameWidth { get; init; } = 1920;

    /// <summary>Höhe der internen Bild-Leitungen.</summary>
    public int FrameHeight { get; init; } = 1080;

    /// <summary>Ob die Ausstattung vom Gerät gelernt wurde (<c>true</c>) oder aus einer <see cref="AtemModell">Voreinstellung</see> stammt (<c>false</c>).</summary>
    public bool VonGeraetAbgenommen { get; init; }

    // MARK: - Abgeleitet

    /// <summary>Externe Eingänge.</summary>
    [JsonIgnore]
    public IReadOnlyList<SwitcherInput> ExterneEingaenge =>
        [.. Inputs.Where(e => e.PortType is SwitcherPortType.External or SwitcherPortType.ExternalDirect)];

    /// <summary>Struktur des Medienspeichers (Bildgröße + Slots).</summary>
    [JsonIgnore]
    public MediaPoolInfo MediaPoolInfo => new()
    {
        FrameWidth = FrameWidth,
        FrameHeight = FrameHeight,
        Slots = [.. Enumerable.Range(0, MediaPoolSlotCount).Select(i => new MediaPoolSlot { Index = i, IsValid = false, Name = "" })],
    };

    // MARK: - Synthetische Ausstattung

    /// <summary>Baut eine Ausstattung aus den vom Gerät gelernten Daten.</summary>
    public static AtemAusstattung Von(
        string modellName,
        IReadOnlyList<SwitcherInput> inputs,
        IReadOnlyList<SwitcherAuxOutput> auxOutputs,
        IReadOnlyList<long> superSources,
        int multiviewCount,
        MediaPoolInfo? mediaPool) => new()
        {
            ModellName = modellName,
            Inputs = inputs,
            AuxOutputs = auxOutputs,
            SuperSourceInputIds = superSources,
            MultiviewCount = Math.Max(multiviewCount, 0),
            MediaPlayerCount = inputs.Count(e => e.PortType == SwitcherPortType.MediaPlayerFill),
            MediaPoolSlotCount = mediaPool?.Slots.Count ?? 0,
            FrameWidth = mediaPool?.FrameWidth ?? 1920,
            FrameHeight = mediaPool?.FrameHeight ?? 1080,
            VonGeraetAbgenommen = true,
        };

    // MARK: - Gleichheit

    /// <summary>Vergleicht zwei Ausstattungen inhaltlich, die Listen Element für Element.</summary>
    public bool Equals(AtemAusstattung? andere) =>
        andere is not null
        && ModellName == andere.ModellName
        && MultiviewCount == andere.MultiviewCount
        && MediaPlayerCount == andere.MediaPlayerCount
        && MediaPoolSlotCount == andere.MediaPoolSlotCount
        && FrameWidth == andere.FrameWidth
        && FrameHeight == andere.FrameHeight
        && VonGeraetAbgenommen == andere.VonGeraetAbgenommen
        && Inputs.SequenceEqual(andere.Inputs)
        && AuxOutputs.SequenceEqual(andere.AuxOutputs)
        && SuperSourceInputIds.SequenceEqual(andere.SuperSourceInputIds);

    /// <inheritdoc/>
    public override int GetHashCode() =>
        HashCode.Combine(ModellName, Inputs.Count, AuxOutputs.Count, SuperSourceInputIds.Count, MultiviewCount, MediaPoolSlotCount);
}

/// <summary>
/// Vorgegebene ATEM-Modelle und wie ein Simulator daraus seine <see cref="AtemAusstattung">Ausstattung</see> baut.
/// </summary>
public sealed record AtemModell(
    string Name,
    int ExternalInputs,
    int MeCount,
    int AuxCount,
    int SuperSourceCount,
    int MultiviewCount,
    int MediaPlayerCount,
    int MediaPoolSlots,
    int FrameWidth = 1920,
    int FrameHeight = 1080
)
{
    /// <inheritdoc/>
    public override string ToString() => Name;
}

/// <summary>Quellen-IDs nach ATEM-Tabellen.</summary>
public static class AtemQuellennummern
{
    /// <summary>Schwarz.</summary>
    public const long Schwarz = 0;

    /// <summary>Erster externer Eingang (SDI in 1).</summary>
    public const long ErsterEingang = 1;

    /// <summary>Fill-Ausgang des ersten Medienspielers; Medienspieler 2 ist 3020 … und das jeweils zugeordnete Key-Bild ist die ID + 1.</summary>
    public const long ErsterMediaPlayerFill = 3010;

    /// <summary>Erste Farbfläche (Color Generator).</summary>
    public const long ErsteFarbflaeche = 2001;

    /// <summary>Farbbalken (Color Bars).</summary>
    public const long Farbbalken = 1000;

    /// <summary>Erste SuperSource-Leinwand; jede weitere Leinwand ist die fortlaufende ID.</summary>
    public const long ErsterSuperSource = 6000;

    /// <summary>Erste AuxOutput-Quelle; Aux 2 … hat die fortlaufende ID.</summary>
    public const long ErsterAux = 8001;

    /// <summary>Programmausgang des ersten Mix-/Effekt-Blocks; jeder weitere ist um 10 höher.</summary>
    public const long ErsterMeAusgang = 10010;

    /// <summary>ID von Fill und Key des Medienspielers <paramref name="nummer"/> (ab 1). Key ist stets die ID + 1.</summary>
    public static (long Fill, long Key) MediaPlayer(int nummer)
    {
        // Players are spaced ten IDs apart and the key takes the ID just after the fill:
        // player 1 gives 3010/3011, player 2 gives 3020/3021, player 3 gives 3030/3031. The number
        // is not checked, so 0 would yield 3000/3001.
        long erste = ErsterMediaPlayerFill + (nummer - 1) * 10;
        // The key is always the fill ID + 1. Ausstattung relies on this when it adds the key as a
        // separate input.
        return (erste, erste + 1);
    }
}

/// <summary>
/// Vorgegebene ATEM-Modelle und wie ein Simulator daraus seine <see cref="AtemAusstattung">Ausstattung</see> baut.
/// </summary>
public static class AtemModelle
{
    // MARK: - Die Voreinstellung

    /// <summary>Ein ATEM Constellation 8K.</summary>
    public static AtemModell Constellation8K { get; } = new(
        "ATEM Constellation 8K", 40, 4, 24, 2, 4, 4, 64, 3840, 2160);

    /// <summary>Ein ATEM Constellation 8K im 8K-Betrieb.</summary>
    public static AtemModell Constellation8KIm8K { get; } = new(
        "ATEM Constellation 8K (8K-Betrieb)", 10, 4, 6, 2, 1, 1, 24, 7680, 4320);

    /// <summary>
    /// The positional values are, in order: name, external inputs, M/E count, aux outputs,
    /// SuperSource canvases, multiviews, media players, media pool slots, width, height.
    /// </summary>
    public static IReadOnlyList<AtemModell> ConstellationHD { get; } = new[]
    {
        new AtemModell("ATEM 4 M/E Constellation HD", 40, 4, 24, 2, 4, 4, 60, 1920, 1080),
        new AtemModell("ATEM 2 M/E Constellation HD", 20, 2, 12, 1, 2, 2, 40, 1920, 1080),
        new AtemModell("ATEM 1 M/E Constellation HD", 10, 1, 6, 0, 1, 2, 20, 1920, 1080),
    };

    /// <summary>
    /// The values use the same order as the AtemModell constructor. The 4K8 entry gets 3840×2160
    /// frames, and the HD8 entry gets 1920×1080.
    /// </summary>
    public static IReadOnlyList<AtemModell> TelevisionStudio { get; } = new[]
    {
        new AtemModell("ATEM Television Studio 4K8", 8, 1, 10, 1, 1, 2, 20, 3840, 2160),
        new AtemModell("ATEM Television Studio HD8", 8, 1, 2, 1, 1, 2, 20, 1920, 1080),
    };

    // ATEM Mini: 4 bis 8 Eingänge, 1 M/E, höchstens 1 SuperSource, 1…2 Medienspieler.
    public static IReadOnlyList<AtemModell> Mini { get; } = new[]
    {
        new AtemModell("ATEM Mini Extreme ISO (G2)", 8, 1, 4, 1, 1, 2, 20, 1920, 1080),
        new AtemModell("ATEM Mini Extreme ISO", 8, 1, 2, 1, 1, 2, 20, 1920, 1080),
        new AtemModell("ATEM Mini Extreme", 8, 1, 2, 1, 1, 2, 20, 1920, 1080),
        new AtemModell("ATEM Mini Pro ISO", 4, 1, 1, 0, 1, 1, 20, 1920, 1080),
        new AtemModell("ATEM Mini Pro", 4, 1, 1, 0, 1, 1, 20, 1920, 1080),
        new AtemModell("ATEM Mini", 4, 1, 1, 0, 0, 1, 20, 1920, 1080),
    };

    /// <summary>Alle Modelle, die hier hinterlegt sind.</summary>
    public static IReadOnlyList<AtemModell> Alle { get; } =
        [Constellation8K, Constellation8KIm8K, .. ConstellationHD, .. TelevisionStudio, .. Mini];

    /// <summary>Das Modell, das ein Simulator verwendet, sobald noch nichts gewählt wurde (ein ATEM Constellation 8K).</summary>
    public static AtemModell Voreinstellung => Constellation8K;

    /// <summary>Das Modell mit diesem Anzeigenamen, sonst die <see cref="Voreinstellung"/>.</summary>
    public static AtemModell Nach(string name) => Alle.FirstOrDefault(m => m.Name == name) ?? Voreinstellung;

    // MARK: - Ausstattung

    /// <summary>
    /// Ob das Gerät <paramref name="modellName"/> Aufnahme und Streaming kann: es ist ein ATEM Mini oder ATEM SDI in der Pro- oder Extreme-Ausführung.
    /// </summary>
    public static bool KannStreamenUndAufnehmen(string modellName) =>
        (modellName.StartsWith("ATEM Mini", StringComparison.Ordinal) || modellName.StartsWith("ATEM SDI", StringComparison.Ordinal))
        && (modellName.Contains("Pro", StringComparison.Ordinal) || modellName.Contains("Extreme", StringComparison.Ordinal));

    /// <summary>
    /// Die Ausstattung, mit der ein Simulator für dieses Modell startet: Quellen mit den IDs des jeweiligen ATEM.
    /// </summary>
    public static AtemAusstattung Ausstattung(AtemModell modell)
    {
        // Player-Input-IDs sind 3010, 3020, …; der Key-Eingang ist die ID + 1.
        var eingaenge = new List<SwitcherInput>
        {
            new() { Id = AtemQuellennummern.Schwarz, LongName = "Black", ShortName = "BLK", PortType = SwitcherPortType.Black },
        };

        // Math.Max guarantees at least one external input ("Camera 1", ID 1), even when a model
        // states 0 or a negative count. ExterneEingaenge is therefore never empty for a preset.
        for (int nummer = 1; nummer <= Math.Max(modell.ExternalInputs, 1); nummer++)
        {
            // External IDs start at 1 and run on without gaps, so camera n has ID n.
            eingaenge.Add(new SwitcherInput
            {
                Id = AtemQuellennummern.ErsterEingang + (nummer - 1),
                LongName = $"Camera {nummer}",
                ShortName = $"Cam{nummer}",
                PortType = SwitcherPortType.External,
            });
        }

        // Von later recomputes the player count by counting MediaPlayerFill inputs. Adding exactly
        // one fill per player keeps a preset description consistent with one learned from a
        // device. A count of 0 adds no player inputs.
        for (int nummer = 1; nummer <= modell.MediaPlayerCount; nummer++)
        {
            // Fill and key come from the same helper, so their IDs always stay one apart.
            var (fill, key) = AtemQuellennummern.MediaPlayer(nummer);
            // Je Medienspieler kommen Fill und Key getrennt vor — der Key als eigener Eingang.
            eingaenge.Add(new SwitcherInput
            {
                Id = fill,
                LongName = $"Media Player {nummer}",
                ShortName = $"MP{nummer}",
                PortType = SwitcherPortType.MediaPlayerFill,
            });
            // The key is typed MediaPlayerCut, not MediaPlayerFill, so it is not counted as an
            // extra player when the player count is taken from the inputs.
            eingaenge.Add(new SwitcherInput
            {
                Id = key,
                LongName = $"Media Player {nummer} Key",
                ShortName = $"MP{nummer}K",
                PortType = SwitcherPortType.MediaPlayerCut,
            });
        }

        // Zwei Farbflächen: "Color 1" und "Color 2".
        for (int nummer = 1; nummer <= 2; nummer++)
        {
            // Colour generators get IDs 2001 and 2002 and are added for every model, whatever the
            // model values say.
            eingaenge.Add(new SwitcherInput
            {
                Id = AtemQuellennummern.ErsteFarbflaeche + nummer - 1,
                LongName = $"Color {nummer}",
                ShortName = $"Col{nummer}",
                PortType = SwitcherPortType.ColorGenerator,
            });
        }

        // Colour bars are a single fixed source at 1000 and are present in every preset.
        eingaenge.Add(new SwitcherInput
        {
            Id = AtemQuellennummern.Farbbalken,
            LongName = "Color Bars",
            ShortName = "Bars",
            PortType = SwitcherPortType.ColorBars,
        });

        // SuperSource-Quellen haben die IDs 6000, 6001, …
        var superSources = new List<long>();
        // A SuperSourceCount of 0 leaves both the ID list and the inputs without SuperSource
        // entries, which matches the empty list the record expects for models without SuperSource.
        for (int stelle = 0; stelle < modell.SuperSourceCount; stelle++)
        {
            // Canvas IDs run on from 6000: stelle 0 is 6000 and stelle 1 is 6001.
            long id = AtemQuellennummern.ErsterSuperSource + stelle;
            // The same ID goes into SuperSourceInputIds and into the inputs, so each canvas in
            // that list can always be found among the inputs.
            superSources.Add(id);
            // With one canvas the short name is "SSrc". With several it is "SSc1", "SSc2" and so
            // on, so the short names stay distinct.
            eingaenge.Add(new SwitcherInput
            {
                Id = id,
                LongName = $"SuperSource {stelle + 1}",
                ShortName = modell.SuperSourceCount > 1 ? $"SSc{stelle + 1}" : "SSrc",
                PortType = SwitcherPortType.SuperSource,
            });
        }

        // Bei mehr als einem ME ist der Programmausgang jedes ME eine eigene Quelle.
        if (modell.MeCount > 1)
        {
            // Only models with more than one M/E get M/E program sources. A single-M/E model gets
            // none, so it has no IDs from 10010 upward.
            for (int nummer = 1; nummer <= modell.MeCount; nummer++)
            {
                // ME 1 is 10010, ME 2 is 10020 and ME 4 is 10040.
                eingaenge.Add(new SwitcherInput
                {
                    // Die MEs haben die IDs 10010, 10020, …
                    Id = AtemQuellennummern.ErsterMeAusgang + (nummer - 1) * 10,
                    LongName = $"ME {nummer} Program",
                    ShortName = $"ME{nummer}PG",
                    PortType = SwitcherPortType.MeOutput,
                });
            }
        }

        // Bekannte Default-Namen für die Aux-Ausgänge.
        var auxAusgaenge = Enumerable.Range(0, modell.AuxCount).Select(stelle => new SwitcherAuxOutput
        {
            Id = AtemQuellennummern.ErsterAux + stelle,
            LongName = $"Aux {stelle + 1}",
            ShortName = $"Aux{stelle + 1}",
            SourceId = AtemQuellennummern.Schwarz,
        }).ToList();

        // Inputs are sorted by ID, so their order does not depend on the order they were added
        // above. Equals compares the lists with SequenceEqual, so two descriptions with the same
        // inputs in a different order would not be equal. Every aux output starts on Black (ID 0),
        // which the input list always contains.
        return new AtemAusstattung
        {
            ModellName = modell.Name,
            Inputs = [.. eingaenge.OrderBy(e => e.Id)],
            AuxOutputs = auxAusgaenge,
            SuperSourceInputIds = superSources,
            MultiviewCount = modell.MultiviewCount,
            MediaPlayerCount = modell.MediaPlayerCount,
            MediaPoolSlotCount = modell.MediaPoolSlots,
            FrameWidth = modell.FrameWidth,
            FrameHeight = modell.FrameHeight,
            VonGeraetAbgenommen = false,
        };
    }
}
