/*
 * Keeps one TCP session to a panel and turns the text blocks it sends into a continuously updated
 * PanelSnapshot. ConnectAsync opens the socket, starts a background read loop and waits until a
 * received block supplies a Device or the sign-on deadline passes. Each command is written under a
 * semaphore and queued as a pending acknowledgement, and the read loop answers the oldest pending
 * one for each ACK or NAK, so replies are matched purely by order. State, snapshot, text buffer
 * and waiters are shared between callers and the read loop under one lock, while events are raised
 * outside it. Disconnecting fails every pending wait, resets the snapshot and waits for the read
 * loop to end.
 */
using System.Net.Sockets;
using System.Text;
using ATEMcontrol.Kern.Modelle;
using ATEMcontrol.Kern.Videohub;

namespace ATEMcontrol.Kern.Panel;

/// <summary>Eine TCP-Verbindung zu einem Blackmagic Videohub Smart Control Panel.</summary>
public sealed class PanelConnection : IPanelClient, IAsyncDisposable
{
    /// <summary>
    /// How long ConnectAsync waits for the panel to report its device block after the socket is
    /// open.
    /// </summary>
    private readonly TimeSpan _anmeldeFrist;

    /// <summary>
    /// Guards the state, snapshot, text buffer, waiters, acknowledgement queue and connection
    /// fields; it is never held across an await or while raising Updates.
    /// </summary>
    private readonly object _schloss = new();
    /// <summary>Held from queuing the acknowledgement until the write is flushed, so
    /// acknowledgements and writes keep the same order.</summary>
    private readonly SemaphoreSlim _schreibSperre = new(1, 1);
    private TcpClient? _verbindung;
    private NetworkStream? _strom;
    private CancellationTokenSource? _leseAbbruch;
    private Task? _leseSchleife;
    private SwitcherConnectionState _zustand = new SwitcherConnectionState.Disconnected();
    private PanelSnapshot _stand = new();
    /// <summary>
    /// Holds text after the last complete block, so a block split across two reads is finished by
    /// the next chunk.
    /// </summary>
    private string _puffer = string.Empty;
    /// <summary>
    /// Set by each ConnectAsync and cleared as soon as the first snapshot with a Device completes
    /// it, so it fires at most once per connection.
    /// </summary>
    private TaskCompletionSource<PanelDevice>? _warteAufGeraet;
    /// <summary>
    /// One entry per written command, in write order; an ACK or NAK always resolves the head.
    /// </summary>
    private readonly Queue<TaskCompletionSource> _offeneQuittungen = new();

    public PanelConnection(TimeSpan? anmeldeFrist = null)
    {
        // With no argument, the deadline is 6 seconds.
        _anmeldeFrist = anmeldeFrist ?? TimeSpan.FromSeconds(6);
    }

    public event EventHandler<PanelClientEvent>? Updates;

    public SwitcherConnectionState ConnectionState
    {
        get { lock (_schloss) return _zustand; }
    }

    public PanelSnapshot CurrentSnapshot
    {
        get { lock (_schloss) return _stand; }
    }

    public async Task<PanelDevice> ConnectAsync(string host, int port, CancellationToken abbruch = default)
    {
        // Any previous session is torn down first, which also fails its pending acknowledgements.
        await DisconnectInternalAsync();
        SetzeZustand(new SwitcherConnectionState.Connecting());

        var warten = new TaskCompletionSource<PanelDevice>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the read loop starts, so a device block that arrives immediately is
        // not missed.
        lock (_schloss) _warteAufGeraet = warten;

        TcpClient verbindung;
        try
        {
            verbindung = new TcpClient();
            await verbindung.ConnectAsync(host, port, abbruch);
        }
        catch (Exception fehler)
        {
            SetzeZustand(new SwitcherConnectionState.Failed(fehler.Message));
            throw PanelClientException.ConnectionFailed(fehler.Message);
        }

        lock (_schloss)
        {
            _verbindung = verbindung;
            _strom = verbindung.GetStream();
            _leseAbbruch = new CancellationTokenSource();
        }
        // The loop receives the stream and token directly, so it keeps them even after
        // DisconnectInternalAsync clears the fields.
        _leseSchleife = Task.Run(() => LeseSchleifeAsync(_strom!, _leseAbbruch!.Token));

        using var frist = new CancellationTokenSource(_anmeldeFrist);
        // Either the deadline or the caller's token cancels the wait for the device.
        using var beides = CancellationTokenSource.CreateLinkedTokenSource(frist.Token, abbruch);
        try
        {
            var geraet = await warten.Task.WaitAsync(beides.Token);
            // Only now does the state become Connected; until then commands fail with
            // NotConnected.
            SetzeZustand(new SwitcherConnectionState.Connected());
            return geraet;
        }
        catch (OperationCanceledException)
        {
            // Both deadline expiry and caller cancellation are reported as a timeout after tearing
            // the session down.
            await DisconnectInternalAsync();
            SetzeZustand(new SwitcherConnectionState.Failed("Zeitüberschreitung beim Verbindungsaufbau."));
            throw PanelClientException.ConnectionFailed("Zeitüberschreitung beim Verbindungsaufbau.");
        }
    }

    public async Task DisconnectAsync()
    {
        await DisconnectInternalAsync();
        SetzeZustand(new SwitcherConnectionState.Disconnected());
    }

    public async Task SetButtonKindAsync(int index, PanelButtonKind kind)
    {
        PruefeTaste(index);
        // Other has no protocol word (RawValue yields "?"), so it is rejected before anything is
        // written.
        if (kind == PanelButtonKind.Other)
            throw PanelClientException.CommandRejected();

        await SendeUndWarteAufQuittung(
            PanelCommandEncoder.SetButtonKind(index, kind));
    }

    public async Task SetButtonPortAsync(int index, PanelLevel level, int port)
    {
        PruefeTaste(index);
        await SendeUndWarteAufQuittung(
            PanelCommandEncoder.SetButtonPort(index, level, port));
    }

    /// <summary>
    /// A button the connected panel did not report fails as UnknownButton before anything is
    /// sent; without a connection sending reports NotConnected instead.
    /// </summary>
    private void PruefeTaste(int index)
    {
        lock (_schloss)
            if (_zustand is SwitcherConnectionState.Connected && _stand.Buttons.All(t => t.Index != index))
                throw PanelClientException.UnknownButton(index);
    }

    /// <summary>
    /// The value is sent unchecked; the panel's ACK or NAK decides whether it is accepted.
    /// </summary>
    public Task SetTakeModeAsync(int value) =>
        SendeUndWarteAufQuittung(PanelCommandEncoder.SetSetting("Take mode", value));

    public Task SetBacklightAsync(int value) =>
        SendeUndWarteAufQuittung(PanelCommandEncoder.SetSetting("Backlight", value));

    public Task SetDestinationBacklightAsync(int value) =>
        SendeUndWarteAufQuittung(PanelCommandEncoder.SetSetting("Destination backlight", value));

    // -- Senden --

    private async Task SendeUndWarteAufQuittung(string befehl)
    {
        NetworkStream strom;
        TaskCompletionSource quittung;
        await _schreibSperre.WaitAsync();
        try
        {
            lock (_schloss)
            {
                // The stream is captured under the lock, so a concurrent disconnect that nulls the
                // field cannot break the write below.
                if (_zustand is not SwitcherConnectionState.Connected || _strom is null)
                    throw PanelClientException.NotConnected();
                strom = _strom;
                quittung = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _offeneQuittungen.Enqueue(quittung);
            }
            var bytes = Encoding.UTF8.GetBytes(befehl);
            await strom.WriteAsync(bytes);
            await strom.FlushAsync();
        }
        finally { _schreibSperre.Release(); }
        // Awaited outside the semaphore, so the next command can be written before this one is
        // acknowledged; it completes through LoeseAelteste or fails through
        // LasseAlleQuittungenScheitern.
        await quittung.Task;
    }

    // -- Empfangen --

    private async Task LeseSchleifeAsync(NetworkStream strom, CancellationToken abbruch)
    {
        var rohdaten = new byte[8192];
        // Ein Zeichen kann über zwei Lesevorgänge verteilt ankommen; der Decoder hält den Rest.
        var dekodierer = Encoding.UTF8.GetDecoder();
        // Sized by GetMaxCharCount, so the chars from any single 8192-byte read always fit.
        var zeichen = new char[Encoding.UTF8.GetMaxCharCount(rohdaten.Length)];
        try
        {
            while (!abbruch.IsCancellationRequested)
            {
                var anzahl = await strom.ReadAsync(rohdaten, abbruch);
                // A read of zero bytes means the panel closed its side.
                if (anzahl == 0)
                {
                    BehandleGegenstelleGetrennt();
                    return;
                }
                VerarbeiteText(new string(zeichen, 0, dekodierer.GetChars(rohdaten, 0, anzahl, zeichen, 0)));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception fehler) { BehandleFehler(fehler); }
    }

    private void VerarbeiteText(string stueck)
    {
        List<VideohubBlock> bloecke;
        lock (_schloss)
        {
            // ExtractBlocks returns the complete blocks found in the buffer and the unparsed rest,
            // which is kept for the next chunk.
            _puffer += stueck;
            (bloecke, var rest) = VideohubProtokollLeser.ExtractBlocks(_puffer);
            _puffer = rest;
        }
        if (bloecke.Count == 0) return;

        var zustandsbloecke = new List<VideohubBlock>();
        foreach (var block in bloecke)
        {
            switch (block.Header)
            {
                // ACK and NAK only resolve acknowledgements; every other header is treated as
                // state and applied to the snapshot.
                case "ACK": LoeseAelteste(null); break;
                case "NAK": LoeseAelteste(PanelClientException.CommandRejected()); break;
                default: zustandsbloecke.Add(block); break;
            }
        }
        if (zustandsbloecke.Count == 0) return;

        TaskCompletionSource<PanelDevice>? wecker = null;
        PanelSnapshot stand;
        lock (_schloss)
        {
            // The snapshot is replaced as a whole, so CurrentSnapshot readers always get one
            // consistent object.
            _stand = _stand.Applying(zustandsbloecke);
            stand = _stand;
            if (_warteAufGeraet is not null && stand.Device is not null)
            {
                wecker = _warteAufGeraet;
                _warteAufGeraet = null;
            }
        }
        // Completed outside the lock; the waiter was created with RunContinuationsAsynchronously,
        // so ConnectAsync does not resume on the read loop.
        wecker?.TrySetResult(stand.Device!);
        // Raised once per chunk that carried state blocks, not once per block.
        Updates?.Invoke(this, new PanelClientEvent.SnapshotChanged(stand));
    }

    private void LoeseAelteste(Exception? fehler)
    {
        TaskCompletionSource quittung;
        lock (_schloss)
        {
            // An ACK or NAK with nothing pending is dropped.
            if (_offeneQuittungen.Count == 0) return;
            quittung = _offeneQuittungen.Dequeue();
        }
        if (fehler is null) quittung.TrySetResult();
        else quittung.TrySetException(fehler);
    }

    private void BehandleGegenstelleGetrennt()
    {
        lock (_schloss)
        {
            // A close is reported as lost only while connected or connecting; after
            // DisconnectAsync the state is Disconnected and the close is expected.
            var hatteVerbindung = _zustand is SwitcherConnectionState.Connected
                               || _zustand is SwitcherConnectionState.Connecting;
            if (!hatteVerbindung) return;
        }
        SetzeZustand(new SwitcherConnectionState.ConnectionLost("Das Panel hat die Verbindung geschlossen."));
        LasseAlleQuittungenScheitern(PanelClientException.NotConnected());
    }

    private void BehandleFehler(Exception fehler)
    {
        // Any read error other than cancellation ends the loop and is passed on as-is to every
        // waiter.
        SetzeZustand(new SwitcherConnectionState.ConnectionLost(fehler.Message));
        LasseAlleQuittungenScheitern(fehler);
    }

    private void LasseAlleQuittungenScheitern(Exception fehler)
    {
        List<TaskCompletionSource> wartende;
        TaskCompletionSource<PanelDevice>? warteAufGeraet;
        lock (_schloss)
        {
            // Copied and cleared under the lock, then failed outside it.
            wartende = [.. _offeneQuittungen];
            _offeneQuittungen.Clear();
            warteAufGeraet = _warteAufGeraet;
            _warteAufGeraet = null;
        }
        foreach (var quittung in wartende) quittung.TrySetException(fehler);
        // A ConnectAsync still waiting for the device fails with the same exception.
        warteAufGeraet?.TrySetException(fehler);
    }

    private async Task DisconnectInternalAsync()
    {
        // Pending callers are failed first, before the fields they depend on are cleared.
        LasseAlleQuittungenScheitern(PanelClientException.NotConnected());
        CancellationTokenSource? abbruch;
        TcpClient? verbindung;
        Task? schleife;
        lock (_schloss)
        {
            abbruch = _leseAbbruch; _leseAbbruch = null;
            verbindung = _verbindung; _verbindung = null;
            schleife = _leseSchleife; _leseSchleife = null;
            _strom = null;
            _puffer = string.Empty;
            // The snapshot is emptied, so CurrentSnapshot shows nothing until the next connection
            // reports again.
            _stand = new PanelSnapshot();
        }
        // Cancelling and closing end a pending ReadAsync; the loop is awaited with its exceptions
        // ignored before the token source and client are disposed.
        abbruch?.Cancel();
        verbindung?.Close();
        if (schleife is not null)
        {
            try { await schleife; } catch { }
        }
        abbruch?.Dispose();
        verbindung?.Dispose();
    }

    private void SetzeZustand(SwitcherConnectionState neu)
    {
        lock (_schloss) _zustand = neu;
        // Raised outside the lock; handlers may run on the read loop's thread.
        Updates?.Invoke(this, new PanelClientEvent.ConnectionStateChanged(neu));
    }

    /// <summary>
    /// Unlike DisconnectAsync, disposal leaves the state unchanged and raises no event.
    /// </summary>
    public async ValueTask DisposeAsync() => await DisconnectInternalAsync();
}
