// Ersatzgerät für die Tests und Versuche dieses Projekts — kein echtes Gerät.
using System.Text.RegularExpressions;
using ATEMcontrol.Kern.HyperDeck;
using ATEMcontrol.Kern.Simulator;

namespace ATEMcontrol.Geraete;

/// <summary>
/// Ein HyperDeck auf der Leitung, wie <see cref="HyperDeckConnection"/> ihn erwartet: eine
/// Zeile je Befehl, Antworten mit Nummer, Fehler unter 200, Meldungen ab 500. Den Stand hält ein
/// <see cref="SimuliertesHyperDeck"/>.
/// </summary>
public sealed class HyperDeckGeraet : Geraet
{
    /// <summary>Die Namen der Angaben hinter einem Befehl, z. B. „play: clip id: 2 loop: true“.</summary>
    private static readonly Regex Angabe = new(
        @"(?<=^|\s)(clip id|single clip|slot id|loop|name|prepare|confirm|enable|transport|slot|remote|configuration|dropped frames): ");

    /// <summary>Der zuletzt gemeldete Stand — was davon abweicht, geht als Meldung hinaus.</summary>
    private HyperDeckSnapshot _gemeldet;

    public HyperDeckGeraet()
    {
        // Der Simulator nimmt Befehle nur „verbunden“ an; Host und Port übergeht er.
        Deck.ConnectAsync("127.0.0.1", 0);
        _gemeldet = Deck.CurrentSnapshot;
    }

    public SimuliertesHyperDeck Deck { get; } = new();

    public override int Standardport => HyperDeckPorts.Default;

    protected override void Begruesse(Sitzung sitzung) => sitzung.Schreibe(Geraeteblock(500, "connection info"));

    protected override async Task LiesAsync(Sitzung sitzung, StreamReader leser, CancellationToken abbruch)
    {
        while (await leser.ReadLineAsync(abbruch) is { } zeile)
        {
            if (zeile.Trim().Length == 0) continue;
            lock (Schloss)
            {
                // Erst die Antwort an den Absender, dann die Meldungen an alle.
                sitzung.Schreibe(Antwort(sitzung, zeile.Trim()));
                Melden();
            }
        }
    }

    private string Antwort(Sitzung von, string zeile)
    {
        var teiler = zeile.IndexOf(':');
        var befehl = teiler < 0 ? zeile : zeile[..teiler];
        var angaben = Angaben(teiler < 0 ? string.Empty : zeile[(teiler + 1)..]);
        var stand = Deck.CurrentSnapshot;
        // Ohne „slot id“ gilt der Platz, auf dem das Laufwerk steht.
        var platz = Zahl(angaben, "slot id") ?? stand.Transport.SlotId ?? 1;

        switch (befehl)
        {
            case "device info":
                return Geraeteblock(204, "device info");
            case "transport info":
                return Transportblock(208, stand);
            case "slot info":
                return Platzblock(202, stand, platz) ?? Fehlerzeile(105);
            case "clips get":
                return "205 clips info:\n"
                    + $"clip count: {stand.Clips.Count}\n"
                    + string.Concat(stand.Clips.Select(c => $"{c.Id}: {c.Name} {c.StartTimecode} {c.DurationTimecode}\n"))
                    + "\n";
            case "disk list":
                if (stand.Slots.FirstOrDefault(s => s.Id == platz) is not { IsMounted: true })
                {
                    return Fehlerzeile(105);
                }
                return "206 disk list:\n"
                    + $"slot id: {platz}\n"
                    + string.Concat(stand.DiskContents.GetValueOrDefault(platz, []).Select(d =>
                        $"{d.Index}: {d.Name} {d.FileFormat} {d.VideoFormat} {d.DurationTimecode}\n"))
                    + "\n";
            case "remote" when angaben.Count == 0:
                return $"210 remote info:\nenabled: {JaNein(stand.RemoteEnabled)}\n\n";
            case "remote":
                return Ergebnis(Deck.SetRemoteEnabledAsync(Ja(angaben, "enable") ?? true));
            case "notify":
                foreach (var (art, wert) in angaben)
                {
                    if (wert == "true") von.Meldungen.Add(art);
                    else von.Meldungen.Remove(art);
                }
                return "200 ok\n";
            case "play":
                // Speed is not among the Angabe names, so a play with a speed plays as if none
                // were given; the HyperDeck protocol accepts a speed for play.
                return Ergebnis(Deck.PlayAsync(Zahl(angaben, "clip id"), Ja(angaben, "loop"), Ja(angaben, "single clip")));
            case "stop":
                return Ergebnis(Deck.StopAsync());
            // Only goto with a clip id is handled here; goto by timecode or to a clip's start or
            // end, which the HyperDeck protocol offers, falls to the default and answers 100
            // syntax error.
            case "goto" when Zahl(angaben, "clip id") is { } clip:
                return Ergebnis(Deck.GotoClipAsync(clip));
            case "record":
                return Ergebnis(Deck.RecordAsync(angaben.GetValueOrDefault("name")));
            case "slot select":
                return Ergebnis(Deck.SelectSlotAsync(platz));
            case "identify":
                return Ergebnis(Deck.IdentifyAsync(Ja(angaben, "enable") ?? true));
            case "format" when angaben.TryGetValue("confirm", out var token):
                return Ergebnis(Deck.ConfirmFormatAsync(token));
            case "format" when angaben.TryGetValue("prepare", out var name)
                               && Enum.GetValues<HyperDeckFileSystem>().Where(f => f.ProtocolName() == name)
                                   .Select(f => (HyperDeckFileSystem?)f).FirstOrDefault() is { } system:
                var vorbereitet = Deck.PrepareFormatAsync(platz, system, angaben.GetValueOrDefault("name", string.Empty));
                return vorbereitet.IsCompletedSuccessfully
                    ? $"216 format ready:\ntoken: {vorbereitet.Result}\n\n"
                    : Ergebnis(vorbereitet);
            default:
                return Fehlerzeile(100);
        }
    }

    /// <summary>Schickt jeder Sitzung, die das Thema bestellt hat, was sich seit der letzten Meldung geändert hat.</summary>
    private void Melden()
    {
        var jetzt = Deck.CurrentSnapshot;
        var vorher = _gemeldet;
        _gemeldet = jetzt;
        if (jetzt.Transport != vorher.Transport)
        {
            AnAlle(s => s.Meldungen.Contains("transport") ? Transportblock(508, jetzt) : string.Empty);
        }
        foreach (var platz in jetzt.Slots.Where(p => !vorher.Slots.Contains(p)))
        {
            AnAlle(s => s.Meldungen.Contains("slot") ? Platzblock(502, jetzt, platz.Id)! : string.Empty);
        }
        if (jetzt.RemoteEnabled != vorher.RemoteEnabled)
        {
            AnAlle(s => s.Meldungen.Contains("remote") ? $"510 remote info:\nenabled: {JaNein(jetzt.RemoteEnabled)}\n\n" : string.Empty);
        }
    }

    private string Geraeteblock(int code, string text)
    {
        var geraet = Deck.CurrentSnapshot.Device!;
        return $"{code} {text}:\n"
            + $"protocol version: {geraet.ProtocolVersion}\n"
            + $"model: {geraet.Model}\n"
            + $"unique id: {geraet.UniqueId}\n"
            + $"software version: {geraet.SoftwareVersion}\n"
            + $"name: {geraet.Name}\n"
            + $"slot count: {geraet.SlotCount}\n\n";
    }

    private static string Transportblock(int code, HyperDeckSnapshot stand)
    {
        var t = stand.Transport;
        return $"{code} transport info:\n"
            + $"status: {t.Status}\n"
            + $"speed: {t.Speed}\n"
            + $"slot id: {t.SlotId?.ToString() ?? "none"}\n"
            + $"clip id: {t.ClipId?.ToString() ?? "none"}\n"
            + $"display timecode: {t.DisplayTimecode}\n"
            + $"timecode: {t.Timecode}\n"
            + $"video format: {t.VideoFormat}\n"
            + $"loop: {JaNein(t.Loop)}\n"
            + $"single clip: {JaNein(t.SingleClip)}\n\n";
    }

    private static string? Platzblock(int code, HyperDeckSnapshot stand, int id)
    {
        if (stand.Slots.FirstOrDefault(s => s.Id == id) is not { } p)
        {
            return null;
        }
        return $"{code} slot info:\n"
            + $"slot id: {p.Id}\n"
            + $"status: {p.Status}\n"
            + $"volume name: {p.VolumeName}\n"
            + $"device name: {p.DeviceName}\n"
            + $"video format: {p.VideoFormat}\n"
            + $"recording time: {p.RecordingTime}\n"
            + $"remaining size: {p.RemainingSize}\n"
            + $"total size: {p.TotalSize}\n"
            + $"blocked: {JaNein(p.Blocked)}\n\n";
    }

    /// <summary>„200 ok“, oder die Fehlernummer, mit der der Simulator abgelehnt hat.</summary>
    private static string Ergebnis(Task aufgabe) =>
        aufgabe.IsCompletedSuccessfully
            ? "200 ok\n"
            : Fehlerzeile((aufgabe.Exception?.InnerException as HyperDeckClientException)?.Code ?? 100);

    private static string Fehlerzeile(int code) => code + " " + code switch
    {
        104 => "disk full",
        105 => "no disk",
        106 => "disk error",
        111 => "remote control disabled",
        112 => "clip not found",
        161 => "invalid token",
        162 => "format not prepared",
        _ => "syntax error",
    } + "\n";

    private static Dictionary<string, string> Angaben(string rest)
    {
        var treffer = Angabe.Matches(rest);
        var angaben = new Dictionary<string, string>();
        for (var i = 0; i < treffer.Count; i++)
        {
            var anfang = treffer[i].Index + treffer[i].Length;
            var ende = i + 1 < treffer.Count ? treffer[i + 1].Index : rest.Length;
            angaben[treffer[i].Groups[1].Value] = rest[anfang..ende].Trim();
        }
        return angaben;
    }

    private static int? Zahl(Dictionary<string, string> angaben, string name) =>
        angaben.TryGetValue(name, out var wert) && int.TryParse(wert, out var zahl) ? zahl : null;

    private static bool? Ja(Dictionary<string, string> angaben, string name) =>
        angaben.TryGetValue(name, out var wert) ? wert == "true" : null;

    private static string JaNein(bool wert) => wert ? "true" : "false";
}
