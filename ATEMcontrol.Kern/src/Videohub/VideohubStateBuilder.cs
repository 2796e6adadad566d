/*
 * Converts block lines into device info, labels, routes and locks. Labels and routes are merged by
 * index into a fresh list sorted by index. Locks are written into a dictionary supplied by the
 * caller.
 */
namespace ATEMcontrol.Kern.Videohub;

/// <summary>Übersetzt rohe Protokoll-Blöcke in typisierte Zustandswerte.</summary>
public static class VideohubStateBuilder
{
    public static VideohubDevice? Device(VideohubBlock block)
    {
        Dictionary<string, string> cores = new();
        foreach(string z in block.Lines)
        {
            // Splits at the first ": "; if a key is repeated, the last value wins.
            int colon = z.IndexOf(": ", StringComparison.Ordinal);
            if(colon < 0)
            {
                continue;
            }

            cores[z[..colon]] = z[(colon + 2)..];
        }

        // Both port counts must be present and numeric, otherwise there is no device. The model
        // name falls back to "Videohub".
        if(!cores.TryGetValue("Video inputs", out string? inS) || !int.TryParse(inS, out int ins))
        {
            return null;
        }

        if(!cores.TryGetValue("Video outputs", out string? outS) || !int.TryParse(outS, out int outs))
        {
            return null;
        }

        return new VideohubDevice(
            cores.TryGetValue("Model name", out string? model) ? model : "Videohub",
            ins,
            outs,
            cores.TryGetValue("Unique ID", out string? uid) ? uid : null);
    }

    /// <summary>Fügt Dump-/Update-Label-Zeilen an bestehende Etiketten an; Index -> Text.</summary>
    public static IReadOnlyList<VideohubPortLabel> MergingLabels(
        IReadOnlyList<VideohubPortLabel> existing,
        VideohubBlock block)
    {
        // ToDictionary throws if indices are duplicated. The lists built here cannot have
        // duplicates because they come from a dictionary.
        Dictionary<int, string> labels = existing.ToDictionary(z => z.Index, z => z.Label);
        foreach(string z in block.Lines)
        {
            // Lines without a numeric index are skipped; for example, existing (0,A),(2,C) plus "2
            // Cam" and "1 B" gives (0,A),(1,B),(2,Cam).
            if(VideohubProtokollLeser.SplitIndexedLine(z) is var (index, label))
            {
                labels[index] = label;
            }
        }

        return labels.OrderBy(static p => p.Key).Select(static p => new VideohubPortLabel(p.Key, p.Value)).ToList();
    }

    public static IReadOnlyList<VideohubRoute> MergingRoutes(
        IReadOnlyList<VideohubRoute> existing,
        VideohubBlock block)
    {
        Dictionary<int, int> routes = existing.ToDictionary(static r => r.Output, static r => r.Input);
        foreach(string z in block.Lines)
        {
            // The value must also be an integer: "0 5" routes input 5 to output 0, while "0 x" is
            // ignored.
            if(VideohubProtokollLeser.SplitIndexedLine(z) is var (output, value) && int.TryParse(value, out int input))
            {
                routes[output] = input;
            }
        }

        return routes.OrderBy(static p => p.Key).Select(static p => new VideohubRoute(p.Key, p.Value)).ToList();
    }

    public static void MergingLocks(IDictionary<int, VideohubLockState> locks, VideohubBlock block)
    {
        foreach(string z in block.Lines)
        {
            if(VideohubProtokollLeser.SplitIndexedLine(z) is var (output, value))
            {
                // Unknown letters, and an empty value from a bare index, map to Other.
                locks[output] = VideohubLockStateExtensions.FromStatusLetter(value);
            }
        }
    }
}
