/*
 * Holds a panel's state as immutable records and rebuilds it from protocol blocks.
 * PanelSnapshot.Applying walks the blocks in order and hands each one to PanelStateBuilder
 * according to its header. Device, settings and router blocks produce new records, while button
 * blocks change entries of a working copy of the button list in place. Buttons are found or
 * created by index through Slot, so the list can grow out of order and is sorted once at the end.
 * Snapshots compare by value, including the order of their buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

using ATEMcontrol.Kern.Videohub;

namespace ATEMcontrol.Kern.Panel;

/// <summary>
/// Die Einstellungen des Bedienfelds: Tasten-Modus, Hintergrundbeleuchtung,
/// Bedienmodus. Spiegel des Blocks <c>SETTINGS</c>.
/// </summary>
public sealed record PanelSettings
{
    /// <summary>Wie der Tastendruck wirkt.</summary>
    public int TakeMode { get; init; }

    /// <summary>Eigene Hintergrundbeleuchtung der Tasten.</summary>
    public int Backlight { get; init; }

    /// <summary>Hintergrundbeleuchtung der Ziel-Tasten.</summary>
    public int DestinationBacklight { get; init; }

    /// <summary>Der Bedienmodus.</summary>
    public string ControlMode { get; init; } = string.Empty;
}

/// <summary>
/// Die Routing-Anbindung des Panels an den Router. Spiegel des Blocks <c>NETWORK</c>.
/// </summary>
public sealed record PanelRouterLink
{
    /// <summary>Die eingestellte Adresse des Routers.</summary>
    public string Address { get; init; } = string.Empty;

    /// <summary>Der eingestellte Protokoll-Port des Routers.</summary>
    public int Port { get; init; } = 9990;

    /// <summary>Der Status der Anbindung.</summary>
    public string Status { get; init; } = string.Empty;

    /// <summary>Ob die Anbindung steht.</summary>
    [JsonIgnore]
    public bool IsConnected => Status.Equals("connected", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Der vollständige Zustand eines Panels.
/// </summary>
public sealed record PanelSnapshot
{
    /// <summary>Die Merkmale des Geräts.</summary>
    public PanelDevice? Device { get; init; }

    /// <summary>Die Einstellungen.</summary>
    public PanelSettings Settings { get; init; } = new();

    /// <summary>Die Router-Anbindung.</summary>
    public PanelRouterLink Router { get; init; } = new();

    /// <summary>Die Tasten, nach Nummer sortiert.</summary>
    public IReadOnlyList<PanelButton> Buttons { get; init; } = Array.Empty<PanelButton>();

    /// <summary>
    /// Wendet die Blöcke an und liefert den daraus entstehenden Zustand.
    /// </summary>
    public PanelSnapshot Applying(IEnumerable<VideohubBlock> blocks)
    {
        // current is replaced record by record, and this instance is never modified.
        PanelSnapshot current = this;
        // Each button is copied with an empty with-expression because the merge methods set
        // properties on the entries directly; without the copy, applying blocks would also change
        // the buttons of this snapshot.
        List<PanelButton> buttons = Buttons.Select(button => button with { }).ToList();

        // Blocks are applied in order, so a later block with the same header overrides fields
        // written by an earlier one.
        foreach (VideohubBlock block in blocks)
        {
            // Headers not listed here match no case and are ignored.
            switch (block.Header)
            {
                case "SMART DEVICE":
                    // The device record is replaced whole, not merged, so keys missing from this
                    // block become empty or 0.
                    current = current with { Device = PanelStateBuilder.Device(block) };
                    break;
                case "SETTINGS":
                    // Settings and router are merged into the current values, so a block carrying
                    // only some keys leaves the other fields unchanged.
                    current = current with { Settings = PanelStateBuilder.Settings(block, current.Settings) };
                    break;
                case "NETWORK":
                    current = current with { Router = PanelStateBuilder.Router(block, current.Router) };
                    break;
                case "BUTTON KIND":
                    PanelStateBuilder.MergeKinds(buttons, block);
                    break;
                case "BUTTON LABEL":
                    PanelStateBuilder.MergeLabels(buttons, block);
                    break;
                // The four SDI blocks share one merge method and differ only in the level, which
                // picks the port property that gets written.
                case "BUTTON SDI_A":
                    PanelStateBuilder.MergePorts(buttons, block, PanelLevel.A);
                    break;
                case "BUTTON SDI_B":
                    PanelStateBuilder.MergePorts(buttons, block, PanelLevel.B);
                    break;
                case "BUTTON SDI_C":
                    PanelStateBuilder.MergePorts(buttons, block, PanelLevel.C);
                    break;
                case "BUTTON SDI_D":
                    PanelStateBuilder.MergePorts(buttons, block, PanelLevel.D);
                    break;
                case "BUTTON REMOTE":
                    PanelStateBuilder.MergeRemote(buttons, block);
                    break;
            }
        }

        // Slot appends new indexes at the end, so the list is sorted once here after all blocks;
        // existing indexes 0 and 1 plus new lines for 5 and then 3 stand as 0,1,5,3 before this
        // line and 0,1,3,5 after it.
        buttons.Sort((a, b) => a.Index.CompareTo(b.Index));
        return current with { Buttons = buttons };
    }

    /// <inheritdoc />
    public bool Equals(PanelSnapshot? other) =>
        other is not null &&
        Device == other.Device &&
        Settings == other.Settings &&
        Router == other.Router &&
        Buttons.SequenceEqual(other.Buttons);

    /// <inheritdoc />
    public override int GetHashCode() =>
        Buttons.Aggregate(HashCode.Combine(Device, Settings, Router), (h, t) => HashCode.Combine(h, t));
}

/// <summary>
/// Turns protocol blocks into panel records: key-value blocks are first parsed into a dictionary,
/// while indexed button blocks are handled line by line through Slot.
/// </summary>
public static class PanelStateBuilder
{
    /// <summary>Stellt die Felder einer <c>NAME: Wert</c>-Zeilenmenge her.</summary>
    private static Dictionary<string, string> Fields(VideohubBlock block)
    {
        // Keys and values are split at the first ": ", so a value may contain further ": "; for
        // example "Label: A: B" yields key "Label" and value "A: B".
        Dictionary<string, string> felder = new();
        foreach (string zeile in block.Lines)
        {
            int pos = zeile.IndexOf(": ", StringComparison.Ordinal);
            // Lines without the separator are skipped, and a repeated key keeps its last value.
            if (pos >= 0)
            {
                felder[zeile[..pos]] = zeile[(pos + 2)..];
            }
        }

        return felder;
    }

    /// <summary>
    /// A missing key and a value that is not an integer both give 0.
    /// </summary>
    private static int Zahl(Dictionary<string, string> felder, string name) =>
        felder.TryGetValue(name, out string? wert) && int.TryParse(wert, out int zahl) ? zahl : 0;

    /// <summary>
    /// A missing key gives an empty string.
    /// </summary>
    private static string Text(Dictionary<string, string> felder, string name) =>
        felder.TryGetValue(name, out string? wert) ? wert : string.Empty;

    /// <summary>Die Merkmale des Geräts aus dem <c>SMART DEVICE</c>-Block.</summary>
    public static PanelDevice Device(VideohubBlock block)
    {
        Dictionary<string, string> felder = Fields(block);
        // Built fresh from the block, so every absent or non-numeric field becomes empty or 0
        // instead of keeping a previous device value.
        return new PanelDevice
        {
            Model = Text(felder, "Model"),
            Label = Text(felder, "Label"),
            Hostname = Text(felder, "Hostname"),
            UniqueId = Text(felder, "Unique ID"),
            InputCount = Zahl(felder, "Input count"),
            InputsAcross = Zahl(felder, "Inputs across"),
            InputsDown = Zahl(felder, "Inputs down"),
            OutputCount = Zahl(felder, "Output count"),
            OperationMode = Text(felder, "Operation mode"),
        };
    }

    /// <summary>Aktualisiert die Einstellungen aus dem <c>SETTINGS</c>-Block.</summary>
    public static PanelSettings Settings(VideohubBlock block, PanelSettings existing)
    {
        Dictionary<string, string> felder = Fields(block);
        // Starts from the existing settings and replaces only fields present in the block.
        PanelSettings settings = existing;

        // A numeric field whose value does not parse keeps its previous value, unlike Zahl, which
        // would give 0.
        if (felder.TryGetValue("Take mode", out string? takeMode) && int.TryParse(takeMode, out int take))
        {
            settings = settings with { TakeMode = take };
        }
        if (felder.TryGetValue("Backlight", out string? backlight) && int.TryParse(backlight, out int licht))
        {
            settings = settings with { Backlight = licht };
        }
        if (felder.TryGetValue("Destination backlight", out string? ziel) && int.TryParse(ziel, out int zielLicht))
        {
            settings = settings with { DestinationBacklight = zielLicht };
        }
        // Control mode is taken as plain text, so even an empty value overwrites the old one.
        if (felder.TryGetValue("Control mode", out string? modus))
        {
            settings = settings with { ControlMode = modus };
        }

        return settings;
    }

    /// <summary>Aktualisiert die Router-Anbindung aus dem <c>NETWORK</c>-Block.</summary>
    public static PanelRouterLink Router(VideohubBlock block, PanelRouterLink existing)
    {
        Dictionary<string, string> felder = Fields(block);
        // Same merge rule as Settings: present keys overwrite, and an unparsable port keeps the
        // old port, which on a fresh link is 9990.
        PanelRouterLink router = existing;

        if (felder.TryGetValue("Videohub address", out string? adresse))
        {
            router = router with { Address = adresse };
        }
        if (felder.TryGetValue("Videohub port", out string? port) && int.TryParse(port, out int zahl))
        {
            router = router with { Port = zahl };
        }
        if (felder.TryGetValue("Videohub status", out string? status))
        {
            router = router with { Status = status };
        }

        return router;
    }

    private static PanelButton? Slot(List<PanelButton> buttons, int index)
    {
        // Negative indexes get no button, and the callers then drop the line.
        if (index < 0)
        {
            return null;
        }

        // Linear search by index; the first match is returned and changed in place by the caller.
        PanelButton? vorhanden = buttons.FirstOrDefault(t => t.Index == index);
        if (vorhanden is not null)
        {
            return vorhanden;
        }

        // An index seen for the first time creates a button with that index and appends it, which
        // is why Applying sorts afterwards.
        PanelButton neu = new(index);
        buttons.Add(neu);
        return neu;
    }

    /// <summary>Übernimmt den Tastenart-Block.</summary>
    public static void MergeKinds(List<PanelButton> buttons, VideohubBlock block)
    {
        foreach (string zeile in block.Lines)
        {
            (int index, string rest)? paar = VideohubProtokollLeser.SplitIndexedLine(zeile);
            // Lines that SplitIndexedLine cannot split into an index and a rest are skipped.
            if (paar is null)
            {
                continue;
            }

            // Slot may create the button here, so a kind line alone is enough to add a button to
            // the list.
            PanelButton? taste = Slot(buttons, paar.Value.index);
            if (taste is not null)
            {
                taste.Kind = PanelButtonKindExtensions.FromRawLine(paar.Value.rest);
            }
        }
    }

    /// <summary>Übernimmt den Tastenbeschriftungs-Block.</summary>
    public static void MergeLabels(List<PanelButton> buttons, VideohubBlock block)
    {
        foreach (string zeile in block.Lines)
        {
            (int index, string rest)? paar = VideohubProtokollLeser.SplitIndexedLine(zeile);
            if (paar is null)
            {
                continue;
            }

            PanelButton? taste = Slot(buttons, paar.Value.index);
            if (taste is not null)
            {
                // The rest of the line becomes the label exactly as it stands.
                taste.Label = paar.Value.rest;
            }
        }
    }

    /// <summary>Übernimmt einen Ports-Block.</summary>
    public static void MergePorts(List<PanelButton> buttons, VideohubBlock block, PanelLevel level)
    {
        foreach (string zeile in block.Lines)
        {
            (int index, string rest)? paar = VideohubProtokollLeser.SplitIndexedLine(zeile);
            // The port must parse as an integer before Slot is called, so a bad value neither
            // changes a port nor creates a button.
            if (paar is null || !int.TryParse(paar.Value.rest, out int port))
            {
                continue;
            }

            PanelButton? taste = Slot(buttons, paar.Value.index);
            if (taste is null)
            {
                continue;
            }

            switch (level)
            {
                case PanelLevel.A:
                    taste.PortA = port;
                    break;
                case PanelLevel.B:
                    taste.PortB = port;
                    break;
                case PanelLevel.C:
                    taste.PortC = port;
                    break;
                // Any level other than A, B or C writes PortD; Applying passes only levels A to D.
                default:
                    taste.PortD = port;
                    break;
            }
        }
    }

    /// <summary>Übernimmt den Remote-Block.</summary>
    public static void MergeRemote(List<PanelButton> buttons, VideohubBlock block)
    {
        foreach (string zeile in block.Lines)
        {
            (int index, string rest)? paar = VideohubProtokollLeser.SplitIndexedLine(zeile);
            // As with ports, a non-numeric remote value drops the line before any button is
            // created.
            if (paar is null || !int.TryParse(paar.Value.rest, out int remote))
            {
                continue;
            }

            PanelButton? taste = Slot(buttons, paar.Value.index);
            if (taste is not null)
            {
                taste.Remote = remote;
            }
        }
    }
}
