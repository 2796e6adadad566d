using System;
using System.Collections.Generic;
using System.Linq;

namespace ATEMcontrol.Kern.HyperDeck;

/// Eine einzelne Antwort eines HyperDeck.
public sealed record HyperDeckResponse(int Code, string Text, IReadOnlyList<string> Lines)
{
    /// Fehlerantworten haben Codes kleiner 200.
    public bool IsFailure => Code < 200;

    /// Asynchrone Mitteilungen beginnen im 500er-Bereich.
    public bool IsAsynchronous => Code >= 500;

    /// Zeilen der Form „Name: Wert“ als Schlüssel-Werte-Paare; Zeilen mit einer Zahl als Namen zählen
    /// nicht dazu. Bei mehrfach genannten Namen gilt der zuletzt genannte Wert.
    public IReadOnlyDictionary<string, string> Fields
    {
        // This is rebuilt on every access, so callers that read several fields should keep the
        // result.
        get
        {
            var felder = new Dictionary<string, string>();

            foreach (var roh in Lines)
            {
                var teiler = roh.IndexOf(": ", StringComparison.Ordinal);
                if (teiler < 0)
                {
                    continue;
                }

                var name = roh[..teiler].Trim();
                // A numeric name is an indexed line and belongs to IndexedLines. An empty name is
                // dropped.
                if (name.Length == 0 || int.TryParse(name, out _))
                {
                    continue;
                }

                // A later line with the same name overwrites the earlier one.
                felder[name] = roh[(teiler + 2)..].Trim();
            }

            return felder;
        }
    }

    /// Zeilen einer mehrzeiligen Antwort, deren Name eine Zahl ist, als Index und Inhalt.
    public IReadOnlyList<(int index, string inhalt)> IndexedLines
    {
        get
        {
            var geordnet = new List<(int, string)>();

            foreach (var roh in Lines)
            {
                var zeile = roh.Trim();
                var teiler = zeile.IndexOf(": ", StringComparison.Ordinal);
                // A name such as "1" becomes index 1. Indexes keep the reply order and are not
                // sorted or checked for duplicates.
                if (teiler >= 0 && int.TryParse(zeile[..teiler], out var index))
                {
                    geordnet.Add((index, zeile[(teiler + 2)..]));
                }
            }

            return geordnet;
        }
    }

    /// Die Zeilen werden elementweise verglichen.
    public bool Equals(HyperDeckResponse? other) =>
        other is not null
        && Code == other.Code
        && Text == other.Text
        && Lines.SequenceEqual(other.Lines);

    /// <summary>
    /// Line contents are folded into the hash in order, which matches the ordered comparison in
    /// Equals.
    /// </summary>
    public override int GetHashCode() =>
        Lines.Aggregate(HashCode.Combine(Code, Text), (h, z) => HashCode.Combine(h, z));
}

/// Liest Antworten aus einer wachsenden Puffer-Zeichenkette eines HyperDeck.
public static class HyperDeckProtokollLeser
{
    /// Zerlegt den Puffer in vollständige Antworten und gibt den noch unvollständigen Rest zurück.
    /// Eine Kopfzeile ohne „:“ am Ende ist eine einzeilige Antwort; eine Kopfzeile mit „:“ leitet einen
    /// Block ein, der mit einer Leerzeile schließt. Ein abschließendes „\r“ bleibt im Rest, bis klar ist,
    /// ob ein „\n“ folgt.
    public static (List<HyperDeckResponse> responses, string rest) ExtractResponses(string buffer)
    {
        // A lone trailing "\r" may be the first half of "\r\n" split across reads. Normalising it
        // now would produce an extra empty line.
        var hatWagenrücklauf = buffer.EndsWith('\r');
        var heranzuziehen = hatWagenrücklauf ? buffer[..^1] : buffer;
        var normalisiert = heranzuziehen
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');

        var responses = new List<HyperDeckResponse>();
        var rest = normalisiert;

        while (true)
        {
            var zeilenende = rest.IndexOf('\n');
            if (zeilenende < 0)
            {
                break;
            }

            var kopf = rest[..zeilenende];

            // Blank lines between responses are skipped.
            if (kopf.Trim().Length == 0)
            {
                rest = rest[(zeilenende + 1)..];
                continue;
            }

            if (!kopf.TrimEnd().EndsWith(':'))
            {
                // An unparsable header is dropped but still consumed, so one bad line cannot stall
                // the buffer.
                if (LiesKopf(kopf, Array.Empty<string>()) is { } antwort)
                {
                    responses.Add(antwort);
                }

                rest = rest[(zeilenende + 1)..];
                continue;
            }

            // Searching from the header's own newline means a block with no body lines ("208
            // x:\n\n") is still found, because that "\n\n" starts at zeilenende.
            var blockende = rest.IndexOf("\n\n", zeilenende, StringComparison.Ordinal);
            if (blockende < 0)
            {
                // The block is incomplete, so the header stays in the rest and is parsed again
                // when more data arrives.
                break;
            }

            // In an empty block the body start would pass blockende; Min keeps the range valid.
            var zeilenbeginn = Math.Min(zeilenende + 1, blockende);
            var zeilen = rest[zeilenbeginn..blockende]
                .Split('\n')
                .Where(z => z.Trim().Length > 0)
                .ToList();

            if (LiesKopf(kopf, zeilen) is { } blockantwort)
            {
                responses.Add(blockantwort);
            }

            rest = rest[(blockende + 2)..];
        }

        // Returning the held-back "\r" lets the next read join it with its "\n".
        return (responses, rest + (hatWagenrücklauf ? "\r" : ""));
    }

    private static HyperDeckResponse? LiesKopf(string kopf, IReadOnlyList<string> zeilen)
    {
        // TrimEnd removes every trailing colon, so "200 ok::" gives the text "ok".
        var text = kopf.Trim().TrimEnd(':');
        var leerzeichen = text.IndexOf(' ');

        if (leerzeichen < 0)
        {
            // A header that is only a number has empty text, and anything else without a space is
            // not a response.
            if (!int.TryParse(text, out var nurCode))
            {
                return null;
            }

            return new HyperDeckResponse(nurCode, string.Empty, zeilen);
        }

        if (!int.TryParse(text[..leerzeichen], out var code))
        {
            return null;
        }

        return new HyperDeckResponse(code, text[(leerzeichen + 1)..].Trim(), zeilen);
    }
}
