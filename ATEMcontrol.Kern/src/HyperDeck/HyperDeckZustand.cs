/*
 * Folds parsed HyperDeck responses into an immutable snapshot. Applying picks a builder method by
 * response code; that method reads the response's named fields or numbered lines and returns a new
 * value, keeping the previous value wherever a field is absent or cannot be parsed. Each response
 * produces a copy through with, and the batch overload feeds the result of one response into the
 * next, so the order of responses decides the final state. Equality compares lists and disk
 * contents element by element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ATEMcontrol.Kern.HyperDeck;

/// Vollständiger Zustand eines HyperDeck.
public sealed record HyperDeckSnapshot
{
    public HyperDeckDevice? Device { get; init; }
    /// <summary>
    /// Collections start empty rather than null, so lookups such as ActiveSlot and the merge
    /// methods work before any response has arrived.
    /// </summary>
    public IReadOnlyList<HyperDeckSlot> Slots { get; init; } = Array.Empty<HyperDeckSlot>();
    public IReadOnlyList<HyperDeckClip> Clips { get; init; } = Array.Empty<HyperDeckClip>();

    /// Pro Steckplatz die Dateien auf dessen Medium; Schlüssel ist die Steckplatz-Kennung.
    public IReadOnlyDictionary<int, IReadOnlyList<HyperDeckDiskEntry>> DiskContents { get; init; }
        = new Dictionary<int, IReadOnlyList<HyperDeckDiskEntry>>();

    public HyperDeckTransport Transport { get; init; } = new();
    public bool RemoteEnabled { get; init; }

    /// Der Steckplatz, auf dessen Medium gerade aufgezeichnet oder abgespielt wird.
    [JsonIgnore]
    public HyperDeckSlot? ActiveSlot =>
        Transport.SlotId is { } kennung ? Slots.FirstOrDefault(s => s.Id == kennung) : null;

    /// Arbeitet alle Antworten seit der letzten Erfassung ein, in empfangener Folge.
    public HyperDeckSnapshot Applying(IEnumerable<HyperDeckResponse> antworten) =>
        antworten.Aggregate(this, (bisher, antwort) => bisher.Applying(antwort));

    /// <summary>
    /// Replies and the matching asynchronous notifications are treated alike; for example, 208 and
    /// 508 both update Transport. Codes not listed, failures included, return this unchanged.
    /// </summary>
    public HyperDeckSnapshot Applying(HyperDeckResponse antwort) => antwort.Code switch
    {
        204 or 500 => this with { Device = HyperDeckStateBuilder.Device(antwort, Device) },
        202 or 502 => this with { Slots = HyperDeckStateBuilder.MergingSlots(Slots, antwort) },
        208 or 508 => this with { Transport = HyperDeckStateBuilder.Transport(antwort, Transport) },
        210 or 510 => this with { RemoteEnabled = HyperDeckStateBuilder.RemoteEnabled(antwort, RemoteEnabled) },
        205 => this with { Clips = HyperDeckStateBuilder.Clips(antwort) },
        206 => this with { DiskContents = HyperDeckStateBuilder.MergingDisk(DiskContents, antwort) },
        _ => this,
    };

    /// Listen und Medieninhalte werden elementweise verglichen.
    public bool Equals(HyperDeckSnapshot? other) =>
        other is not null
        && Device == other.Device
        && Transport == other.Transport
        && RemoteEnabled == other.RemoteEnabled
        && Slots.SequenceEqual(other.Slots)
        && Clips.SequenceEqual(other.Clips)
        && DiskContents.Count == other.DiskContents.Count
        && DiskContents.All(paar =>
            other.DiskContents.TryGetValue(paar.Key, out var andere) && paar.Value.SequenceEqual(andere));

    /// <summary>
    /// Only collection counts enter the hash. Equal snapshots have equal counts, so this agrees
    /// with Equals, but snapshots that differ only in list contents share a hash.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Device, Transport, RemoteEnabled, Slots.Count, Clips.Count, DiskContents.Count);
}

public static class HyperDeckStateBuilder
{
    /// <summary>
    /// Each helper falls back to the caller's previous value, so a response that omits a field
    /// leaves that part of the state as it was.
    /// </summary>
    private static string Text(
        IReadOnlyDictionary<string, string> f, string name, string bisher) =>
        f.TryGetValue(name, out var wert) ? wert : bisher;

    /// <summary>
    /// A present but non-numeric value also keeps the previous number; for example, "speed: abc"
    /// leaves Speed unchanged.
    /// </summary>
    private static int Zahl(IReadOnlyDictionary<string, string> f, string name, int bisher) =>
        f.TryGetValue(name, out var wert) && int.TryParse(wert, out var zahl) ? zahl : bisher;

    private static long GrosseZahl(
        IReadOnlyDictionary<string, string> f, string name, long bisher) =>
        f.TryGetValue(name, out var wert) && long.TryParse(wert, out var zahl) ? zahl : bisher;

    /// <summary>
    /// Unlike the other helpers, a present field with any value other than "true" (ignoring case)
    /// yields false instead of the previous value.
    /// </summary>
    private static bool JaNein(
        IReadOnlyDictionary<string, string> f, string name, bool bisher) =>
        f.TryGetValue(name, out var wert) ? wert.Equals("true", StringComparison.OrdinalIgnoreCase) : bisher;

    /// <summary>
    /// "none" clears the value to null. "slot id: 2" gives 2, and an unparsable value keeps the
    /// previous one.
    /// </summary>
    private static int? Nummer(
        IReadOnlyDictionary<string, string> f, string name, int? bisher) =>
        !f.TryGetValue(name, out var wert) ? bisher
        : wert.Equals("none", StringComparison.OrdinalIgnoreCase) ? null
        : int.TryParse(wert, out var zahl) ? zahl : bisher;

    /// Antwort 204 auf device info.
    public static HyperDeckDevice Device(HyperDeckResponse antwort, HyperDeckDevice? bisher)
    {
        var f = antwort.Fields;
        // The first device response builds on a default device, and later responses overwrite only
        // the fields they carry.
        var gerät = bisher ?? new HyperDeckDevice();

        return gerät with
        {
            ProtocolVersion = Text(f, "protocol version", gerät.ProtocolVersion),
            Model = Text(f, "model", gerät.Model),
            UniqueId = Text(f, "unique id", gerät.UniqueId),
            SoftwareVersion = Text(f, "software version", gerät.SoftwareVersion),
            Name = Text(f, "name", gerät.Name),
            SlotCount = Zahl(f, "slot count", gerät.SlotCount),
        };
    }

    /// Antwort 202 auf slot info; die genannte Kennung ersetzt ihren bisherigen Eintrag.
    public static IReadOnlyList<HyperDeckSlot> MergingSlots(
        IReadOnlyList<HyperDeckSlot> bisher, HyperDeckResponse antwort)
    {
        var f = antwort.Fields;
        // Without a parsable "slot id" the response cannot be assigned to a slot, so the list is
        // returned unchanged.
        if (!f.TryGetValue("slot id", out var kennung)
            || !int.TryParse(kennung, out var nummer))
        {
            return bisher;
        }

        // An unknown id starts a new slot carrying only that id, so its fields come solely from
        // this response.
        var vorhanden = bisher.FirstOrDefault(s => s.Id == nummer) ?? new HyperDeckSlot { Id = nummer };

        var aktualisiert = vorhanden with
        {
            Status = Text(f, "status", vorhanden.Status),
            VolumeName = Text(f, "volume name", vorhanden.VolumeName),
            DeviceName = Text(f, "device name", vorhanden.DeviceName),
            VideoFormat = Text(f, "video format", vorhanden.VideoFormat),
            RecordingTime = Zahl(f, "recording time", vorhanden.RecordingTime),
            RemainingSize = GrosseZahl(f, "remaining size", vorhanden.RemainingSize),
            TotalSize = GrosseZahl(f, "total size", vorhanden.TotalSize),
            Blocked = JaNein(f, "blocked", vorhanden.Blocked),
        };

        // The old entry is removed, the updated one is appended, and the list is sorted by id,
        // which keeps exactly one entry per id in ascending order; for example, slots 1 and 3 plus
        // an update for 2 give 1, 2, 3.
        return bisher.Where(s => s.Id != nummer).Append(aktualisiert).OrderBy(s => s.Id).ToList();
    }

    /// Antwort 208 auf transport info.
    public static HyperDeckTransport Transport(HyperDeckResponse antwort, HyperDeckTransport bisher)
    {
        var f = antwort.Fields;

        return bisher with
        {
            Status = Text(f, "status", bisher.Status),
            Speed = Zahl(f, "speed", bisher.Speed),
            SlotId = Nummer(f, "slot id", bisher.SlotId),
            ClipId = Nummer(f, "clip id", bisher.ClipId),
            DisplayTimecode = Text(f, "display timecode", bisher.DisplayTimecode),
            Timecode = Text(f, "timecode", bisher.Timecode),
            VideoFormat = Text(f, "video format", bisher.VideoFormat),
            Loop = JaNein(f, "loop", bisher.Loop),
            SingleClip = JaNein(f, "single clip", bisher.SingleClip),
        };
    }

    /// Antwort 210 auf remote.
    public static bool RemoteEnabled(HyperDeckResponse antwort, bool bisher) =>
        JaNein(antwort.Fields, "enabled", bisher);

    /// Ein HyperDeck-Zeitcode im Format 00:00:00:00, mit : oder ; als Teiler.
    internal static bool IstZeitcode(string wort)
    {
        // Both separators are accepted, so "01:00:00;12" splits into four two-digit parts and
        // counts as a timecode.
        var teile = wort.Split(':', ';');
        if (teile.Length != 4)
        {
            return false;
        }

        foreach (var teil in teile)
        {
            if (teil.Length != 2)
            {
                return false;
            }

            foreach (var ziffer in teil)
            {
                if (!char.IsDigit(ziffer))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// Antwort 205; Startzeitcode und Dauer stehen als letzte Wörter hinter dem Namen.
    /// Zeilen ohne beide Zeitcodes werden ganz als Name übernommen.
    public static IReadOnlyList<HyperDeckClip> Clips(HyperDeckResponse antwort)
    {
        // The clip list is rebuilt from this response alone and replaces the previous list; it is
        // not merged.
        var clips = new List<HyperDeckClip>();

        foreach (var (kennung, zeile) in antwort.IndexedLines)
        {
            // Splitting drops empty words, so runs of spaces inside a name become a single space
            // after the join. "1: My Clip 00:00:00:00 00:01:00:00" gives id 1, name "My Clip",
            // start 00:00:00:00 and duration 00:01:00:00.
            var wörter = zeile.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (wörter.Length >= 3
                && IstZeitcode(wörter[^1]) && IstZeitcode(wörter[^2]))
            {
                clips.Add(new HyperDeckClip
                {
                    Id = kennung,
                    Name = string.Join(' ', wörter[..^2]),
                    StartTimecode = wörter[^2],
                    DurationTimecode = wörter[^1],
                });
            }
            else
            {
                // A line without two trailing timecodes keeps its whole text as the name and
                // leaves the timecodes unset.
                clips.Add(new HyperDeckClip { Id = kennung, Name = zeile });
            }
        }

        return clips;
    }

    /// Antwort 206 im Auflistungsbetrieb.
    public static IReadOnlyDictionary<int, IReadOnlyList<HyperDeckDiskEntry>> MergingDisk(
        IReadOnlyDictionary<int, IReadOnlyList<HyperDeckDiskEntry>> bisher, HyperDeckResponse antwort)
    {
        // Disk listings are stored per slot, so a response without a parsable "slot id" changes
        // nothing.
        if (!antwort.Fields.TryGetValue("slot id", out var kennung)
            || !int.TryParse(kennung, out var nummer))
        {
            return bisher;
        }

        var einträge = new List<HyperDeckDiskEntry>();
        foreach (var (index, zeile) in antwort.IndexedLines)
        {
            var wörter = zeile.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // Only the last word is checked as a timecode; the two words before it are taken as
            // file format and video format. "0: take one QuickTimeProRes 1080p30 00:00:10:00"
            // gives name "take one", format "QuickTimeProRes" and video format "1080p30".
            if (wörter.Length >= 4 && IstZeitcode(wörter[^1]))
            {
                einträge.Add(new HyperDeckDiskEntry
                {
                    Index = index,
                    Name = string.Join(' ', wörter[..^3]),
                    FileFormat = wörter[^3],
                    VideoFormat = wörter[^2],
                    DurationTimecode = wörter[^1],
                });
            }
            else
            {
                // Lines that are too short or lack a trailing timecode are kept whole as the name.
                einträge.Add(new HyperDeckDiskEntry { Index = index, Name = zeile });
            }
        }

        // A new dictionary copies the previous one and replaces only this slot's listing. Other
        // slots stay as they were, and the earlier snapshot's dictionary is not modified.
        return new Dictionary<int, IReadOnlyList<HyperDeckDiskEntry>>(bisher) { [nummer] = einträge };
    }
}
