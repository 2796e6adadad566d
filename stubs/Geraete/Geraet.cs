// Ersatzgerät für die Tests und Versuche dieses Projekts — kein echtes Gerät.
using System.Net;
using System.Net.Sockets;
using System.Text;
using ATEMcontrol.Kern.Videohub;

namespace ATEMcontrol.Geraete;

/// <summary>
/// Ein Gerät, das auf 127.0.0.1 horcht und jede Verbindung als eigene Sitzung führt. Den Stand
/// hält der Simulator des Kerns; das Gerät übersetzt nur zwischen Leitung und Simulator.
/// </summary>
public abstract class Geraet : IAsyncDisposable
{
    private readonly CancellationTokenSource _abbruch = new();
    private readonly List<Sitzung> _sitzungen = new();
    private TcpListener? _horcher;
    private Task? _annahme;

    /// <summary>
    /// Alles, was den Simulator ändert und darauf antwortet, läuft unter diesem Schloss — so
    /// kommen Quittung und Meldung einer Änderung nie zwischen die einer anderen.
    /// </summary>
    protected readonly object Schloss = new();

    /// <summary>Der Port, auf dem das echte Gerät horcht.</summary>
    public abstract int Standardport { get; }

    /// <summary>Beginnt zu horchen; Port 0 nimmt einen freien. Liefert den Port.</summary>
    public int Starte(int port)
    {
        _horcher = new TcpListener(IPAddress.Loopback, port);
        _horcher.Start();
        _annahme = AnnehmenAsync(_horcher);
        return ((IPEndPoint)_horcher.LocalEndpoint).Port;
    }

    private async Task AnnehmenAsync(TcpListener horcher)
    {
        var laeufe = new List<Task>();
        try
        {
            while (true)
            {
                var sitzung = new Sitzung(await horcher.AcceptTcpClientAsync(_abbruch.Token));
                lock (_sitzungen) _sitzungen.Add(sitzung);
                laeufe.Add(Task.Run(() => SitzungAsync(sitzung)));
            }
        }
        catch (Exception fehler) when (fehler is OperationCanceledException or SocketException or ObjectDisposedException)
        {
            // Regulär: der Horcher wurde angehalten.
        }
        await Task.WhenAll(laeufe);
    }

    private async Task SitzungAsync(Sitzung sitzung)
    {
        try
        {
            lock (Schloss) Begruesse(sitzung);
            using var leser = new StreamReader(sitzung.Strom, new UTF8Encoding(false));
            await LiesAsync(sitzung, leser, _abbruch.Token);
        }
        catch (Exception fehler) when (fehler is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // Die Gegenseite ist fort, oder das Gerät wird beendet.
        }
        finally
        {
            lock (_sitzungen) _sitzungen.Remove(sitzung);
            sitzung.Verbindung.Dispose();
        }
    }

    /// <summary>Was das Gerät einer neuen Verbindung von sich aus schickt.</summary>
    protected abstract void Begruesse(Sitzung sitzung);

    /// <summary>Liest die Befehle einer Sitzung, bis sie endet.</summary>
    protected abstract Task LiesAsync(Sitzung sitzung, StreamReader leser, CancellationToken abbruch);

    /// <summary>Schickt jeder offenen Sitzung ihren eigenen Text.</summary>
    protected void AnAlle(Func<Sitzung, string> text)
    {
        List<Sitzung> alle;
        lock (_sitzungen) alle = [.. _sitzungen];
        foreach (var sitzung in alle)
        {
            sitzung.Schreibe(text(sitzung));
        }
    }

    public async ValueTask DisposeAsync()
    {
        _abbruch.Cancel();
        _horcher?.Stop();
        lock (_sitzungen)
        {
            foreach (var sitzung in _sitzungen) sitzung.Verbindung.Close();
        }
        if (_annahme != null) await _annahme;
        _abbruch.Dispose();
    }
}

/// <summary>Eine Verbindung zum Gerät.</summary>
public sealed class Sitzung
{
    public Sitzung(TcpClient verbindung)
    {
        Verbindung = verbindung;
        Strom = verbindung.GetStream();
    }

    public TcpClient Verbindung { get; }

    public NetworkStream Strom { get; }

    /// <summary>Die Themen, die diese Sitzung von allein gemeldet haben will (HyperDeck: notify).</summary>
    public HashSet<string> Meldungen { get; } = new();

    public void Schreibe(string text)
    {
        if (text.Length == 0) return;
        var bytes = Encoding.UTF8.GetBytes(text);
        lock (this)
        {
            try { Strom.Write(bytes); }
            catch (Exception fehler) when (fehler is IOException or ObjectDisposedException)
            {
                // Die Sitzung ist schon fort; ihre Leseschleife räumt sie ab.
            }
        }
    }
}

/// <summary>
/// Ein Gerät mit dem Blockprotokoll: Kopfzeile mit ':', Zeilen, Leerzeile; jeder Befehlsblock
/// wird mit ACK oder NAK quittiert, danach geht das Geänderte an alle Sitzungen.
/// </summary>
public abstract class Blockgeraet : Geraet
{
    protected override async Task LiesAsync(Sitzung sitzung, StreamReader leser, CancellationToken abbruch)
    {
        var zeichen = new char[4096];
        var puffer = string.Empty;
        int anzahl;
        while ((anzahl = await leser.ReadAsync(zeichen.AsMemory(), abbruch)) > 0)
        {
            // Der Leser des Kerns trennt an "\n\n"; ein "\r" von Hand getippter Zeilen stört dabei.
            var (bloecke, rest) = VideohubProtokollLeser.ExtractBlocks((puffer + new string(zeichen, 0, anzahl)).Replace("\r", ""));
            puffer = rest;
            foreach (var block in bloecke)
            {
                lock (Schloss) Bearbeite(sitzung, block);
            }
        }
    }

    private void Bearbeite(Sitzung von, VideohubBlock block)
    {
        var geaendert = new List<string>();
        var abgelehnt = false;
        foreach (var zeile in block.Lines)
        {
            if (Anwenden(von, block.Header, zeile) is { } schluessel) geaendert.Add(schluessel);
            else abgelehnt = true;
        }
        // Erst die Quittung an den Absender, dann das Geänderte an alle.
        von.Schreibe(abgelehnt ? "NAK\n\n" : "ACK\n\n");
        if (geaendert.Count > 0)
        {
            AnAlle(sitzung => Block(sitzung, block.Header, geaendert));
        }
    }

    /// <summary>
    /// Wendet eine Zeile eines Befehlsblocks über den Simulator an. Liefert den Schlüssel der
    /// Zeile (Nummer oder Name) oder null, wenn das Gerät sie ablehnt.
    /// </summary>
    protected abstract string? Anwenden(Sitzung von, string kopf, string zeile);

    /// <summary>Die Zeile, die den jetzigen Stand zu diesem Schlüssel meldet, so wie diese Sitzung ihn sieht.</summary>
    protected abstract string Zeile(Sitzung fuer, string kopf, string schluessel);

    protected string Block(Sitzung fuer, string kopf, IEnumerable<string> schluessel) =>
        Block(kopf, schluessel.Select(s => Zeile(fuer, kopf, s)));

    protected static string Block(string kopf, IEnumerable<string> zeilen) =>
        kopf + ":\n" + string.Concat(zeilen.Select(z => z + "\n")) + "\n";

    /// <summary>Die Simulatoren antworten sofort; eine gescheiterte Aufgabe heißt: abgelehnt.</summary>
    protected static bool Gelingt(Task? aufgabe) => aufgabe is { IsCompletedSuccessfully: true };
}
