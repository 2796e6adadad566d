/*
 * Splits raw protocol text into blocks separated by a blank line, each a title plus its non-blank
 * lines. ExtractBlocks returns the complete blocks together with the unfinished tail, so the
 * caller can append more text to that tail and call again.
 */
namespace ATEMcontrol.Kern.Videohub;

/// <summary>Ein Block des Protokolltextes: Titelzeile + eingerückte Zeilen.</summary>
public sealed record VideohubBlock(string Header, IReadOnlyList<string> Lines)
{
    /// <summary>
    /// Lines are compared by content, because the generated record equality would compare only the
    /// list references.
    /// </summary>
    public bool Equals(VideohubBlock? other)
    {
        return other is not null && Header == other.Header && Lines.SequenceEqual(other.Lines);
    }

    public override int GetHashCode()
    {
        // Folds the header hash with each line in order, consistent with Equals.
        return Lines.Aggregate(Header.GetHashCode(), static (h, z) => HashCode.Combine(h, z));
    }
}

/// <summary>Zerlegt den Protokolltext in Blöcke, die durch eine Leerzeile getrennt sind.</summary>
public static class VideohubProtokollLeser
{
    public static (List<VideohubBlock> Block, string Puffer) ExtractBlocks(string buffer)
    {
        List<VideohubBlock> block = [];
        string puffer = buffer;
        while(true)
        {
            int end = puffer.IndexOf("\n\n", StringComparison.Ordinal);
            if(end < 0)
            {
                break;
            }

            string text = puffer[..end];
            // Text after the last separator stays in the buffer: "A:\n1 x\n\nB" yields block A and
            // leaves "B".
            puffer = puffer[(end + 2)..];
            if(ParseBlock(text) is { } blk)
            {
                block.Add(blk);
            }
        }

        return (block, puffer);
    }

    internal static VideohubBlock? ParseBlock(string text)
    {
        string[] lines = text.Split('\n');
        if(lines.Length == 0)
        {
            return null;
        }

        string title = lines[0].Trim();
        // Empty pieces, such as the one between two back-to-back separators, are dropped.
        if(title.Length == 0)
        {
            return null;
        }

        if(title.EndsWith(':'))
        {
            title = title[..^1];
        }

        // Only blank lines are removed; the other lines keep their text untrimmed.
        List<string> rest = lines.Skip(1).Where(z => z.Trim().Length > 0).ToList();
        return new VideohubBlock(title, rest);
    }

    /// Eine indizierte Nachricht: '<index> [<wert>]'.
    public static (int Index, string Wert)? SplitIndexedLine(string line)
    {
        // Splits at the first space only, so "3 Cam 1" gives (3, "Cam 1"), "7" gives (7, "") and a
        // non-numeric index gives null.
        int sp = line.IndexOf(' ');
        if(sp < 0)
        {
            return int.TryParse(line, out int nr) ? (nr, string.Empty) : null;
        }

        return int.TryParse(line[..sp], out int idx) ? (idx, line[(sp + 1)..]) : null;
    }
}
