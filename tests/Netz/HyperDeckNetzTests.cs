/*
 * Runs HyperDeckConnection against the HyperDeckGeraet replacement device on loopback; xUnit
 * creates a new instance per test, so each test gets its own device and connection. Tests record
 * and stop, then play, read the clip list, or hit an empty slot. One test routes the traffic
 * through a TCP relay that splits each chunk inside a multibyte character, so a UTF-8 name must
 * survive being read in two parts.
 */
using System.Net;
using System.Net.Sockets;
using ATEMcontrol.Geraete;
using ATEMcontrol.Kern.HyperDeck;

namespace ATEMcontrol.Tests.Netz;

/// <summary>HyperDeckConnection gegen das Ersatzgerät auf 127.0.0.1.</summary>
public sealed class HyperDeckNetzTests : IAsyncLifetime
{
    private readonly HyperDeckGeraet _geraet = new();
    private readonly HyperDeckConnection _deck = new();
    /// <summary>
    /// Starte(0) lets the system pick a free port and returns it; tests connect either here or to
    /// the relay.
    /// </summary>
    private int _port;

    public Task InitializeAsync()
    {
        _port = _geraet.Starte(0);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // The connection is closed first, then the device, the reverse of their start.
        await _deck.DisposeAsync();
        await _geraet.DisposeAsync();
    }

    private HyperDeckTransport Laufwerk => _deck.CurrentSnapshot.Transport;

    [Fact(Timeout = 10_000)]
    public async Task Spielt_einen_Clip_ab()
    {
        await _deck.ConnectAsync("127.0.0.1", _port);
        await _deck.RecordAsync("Probe");
        await _deck.StopAsync();

        // Clip 1 is the recording made just before.
        await _deck.PlayAsync(clipId: 1);

        // The play state arrives as a later status update, so the test polls the snapshot.
        await Warten.BisAsync(() => Laufwerk.IsPlaying && Laufwerk.ClipId == 1);
    }

    [Fact(Timeout = 10_000)]
    public async Task Liest_die_Clipliste()
    {
        await _deck.ConnectAsync("127.0.0.1", _port);
        await _deck.RecordAsync("Abend");
        await _deck.StopAsync();

        await _deck.RefreshAsync();

        var clip = Assert.Single(_deck.CurrentSnapshot.Clips);
        // The clip name is the recording name plus _0001.mov.
        Assert.Equal("Abend_0001.mov", clip.Name);
        Assert.Equal("00:00:00:00", clip.StartTimecode);
    }

    [Fact(Timeout = 10_000)]
    public async Task Aufnahme_ohne_Platte_meldet_den_Fehler()
    {
        // Slot 1 is emptied before connecting, so recording must fail with NoDisk and code 105.
        _geraet.Deck.EinschubSetzen(new HyperDeckSlot { Id = 1, Status = "empty" });
        await _deck.ConnectAsync("127.0.0.1", _port);

        var fehler = await Assert.ThrowsAsync<HyperDeckClientException>(() => _deck.RecordAsync("Probe"));

        Assert.Equal(HyperDeckClientErrorKind.NoDisk, fehler.Kind);
        Assert.Equal(105, fehler.Code);
    }

    [Fact(Timeout = 10_000)]
    public async Task Umlaut_ueber_zwei_Lesevorgaenge_bleibt_ganz()
    {
        using var horcher = new TcpListener(IPAddress.Loopback, 0);
        horcher.Start();
        var weiterleitung = Task.Run(() => TeilendWeiterleitenAsync(horcher, _port));
        // The client talks to the relay, never directly to the device.
        await _deck.ConnectAsync("127.0.0.1", ((IPEndPoint)horcher.LocalEndpoint).Port);
        await _deck.RecordAsync("Grüße");
        await _deck.StopAsync();

        await _deck.RefreshAsync();

        Assert.Equal("Grüße_0001.mov", Assert.Single(_deck.CurrentSnapshot.Clips).Name);
        // Disconnecting ends the client-to-device copy, which then shuts down the device direction
        // and lets the relay task finish.
        await _deck.DisconnectAsync();
        await weiterleitung;
    }

    /// <summary>
    /// Reicht eine Verbindung zum Ersatzgerät durch und schickt jedes Stück vom Gerät in zwei
    /// Teilen, getrennt hinter dem ersten Byte eines Mehrbyte-Zeichens.
    /// </summary>
    private static async Task TeilendWeiterleitenAsync(TcpListener horcher, int port)
    {
        using var client = await horcher.AcceptTcpClientAsync();
        using var geraet = new TcpClient();
        await geraet.ConnectAsync(IPAddress.Loopback, port);
        // Copies client to device; when the client closes, Shutdown(Send) tells the device that no
        // more data comes, which ends the read loop below.
        var hin = Task.Run(async () =>
        {
            await client.GetStream().CopyToAsync(geraet.GetStream());
            // Trennt der Client, trennt auch die Weiterleitung; dann schließt das Gerät.
            geraet.Client.Shutdown(SocketShutdown.Send);
        });
        var puffer = new byte[8192];
        try
        {
            int anzahl;
            while ((anzahl = await geraet.GetStream().ReadAsync(puffer)) > 0)
            {
                // A byte of 0xC0 or more starts a multibyte UTF-8 character; +1 cuts right after
                // it. For "Grüße" the cut falls between the two bytes of ü. With no such byte,
                // FindIndex returns -1, teil becomes 0 and the chunk goes out whole.
                var teil = Array.FindIndex(puffer, 0, anzahl, b => b >= 0xC0) + 1;
                if (teil > 0)
                {
                    await client.GetStream().WriteAsync(puffer.AsMemory(0, teil));
                    // The pause gives the client time to read the first part alone, so decoding
                    // must carry the lone lead byte over to the next read.
                    await Task.Delay(50);
                }
                await client.GetStream().WriteAsync(puffer.AsMemory(teil, anzahl - teil));
            }
        }
        catch (IOException)
        {
            // Der Client hat getrennt.
        }
        await hin;
    }
}
