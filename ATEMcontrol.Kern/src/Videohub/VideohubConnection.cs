using System.Net.Sockets;
using System.Text;
using ATEMcontrol.Kern.Modelle;

namespace ATEMcontrol.Kern.Videohub;

/// <summary>
/// Die eine Verbindung zu einem Videohub. Alle langlebigen Dinge hängen hier:
///
/// - die TCP-Verbindung
/// - ein Hintergrundleser, der fortlaufend Daten liest, in Blöcke schneidet und auf den aktuellen
///   Stand anwendet
/// - die Warteschlange offener Quittungen
///
/// Die UI spricht NIE direkt mit TcpClient. Sie ruft die Schnittstelle auf und beobachtet den
/// Stand; so bleibt das Protokoll an genau einer Stelle.
/// </summary>
public sealed class VideohubConnection : IVideohubClient, IAsyncDisposable
{
    private readonly TimeSpan _anmeldeFrist;

    // Alles, was der Hintergrundleser anfasst und die UI lesen will, liegt unter einem Schloss.
    // `lock` ist hier richtig, weil nirgends darin gewartet wird.
    private readonly object _schloss = new();

    /// <summary>Held from queuing the acknowledgement until the write is flushed, so
    /// acknowledgements and writes keep the same order.</summary>
    private readonly SemaphoreSlim _schreibSperre = new(1, 1);

    private TcpClient? _verbindung;
    private NetworkStream? _strom;
    private CancellationTokenSource? _leseAbbruch;
    private Task? _leseSchleife;

    private SwitcherConnectionState _zustand = new SwitcherConnectionState.Disconnected();
    private VideohubSnapshot _stand = new();

    /// <summary>
    /// Text, der noch keinen vollständigen Block ergibt. Lesevorgänge enden in der Regel NICHT an
    /// Zeilengrenzen; ein Block lässt sich erst sehen, wenn die Leerzeile mit zugekommen ist.
    /// Ohne diesen Puffer träfe eine hälftig eingetroffene Meldung die Anwendung falsch.
    /// </summary>
    private string _puffer = string.Empty;

    /// <summary>Befehle, auf deren Quittung noch gewartet wird, in der Reihenfolge des Absendens.</summary>
    private readonly Queue<TaskCompletionSource> _offeneQuittungen = new();

    /// <summary>Wartet der Verbindungsaufbau noch auf die erste Beschreibung des Geräts?</summary>
    private TaskCompletionSource<VideohubDevice>? _warteAufGeraet;

    public VideohubConnection(TimeSpan? anmeldeFrist = null)
    {
        _anmeldeFrist = anmeldeFrist ?? TimeSpan.FromSeconds(5);
    }

    public event EventHandler<VideohubClientEvent>? Updates;

    public SwitcherConnectionState ConnectionState
    {
        get { lock (_schloss) { return _zustand; } }
    }

    public VideohubSnapshot CurrentSnapshot
    {
        get { lock (_schloss) { return _stand; } }
    }

    public async Task<VideohubDevice> ConnectAsync(string host, int port, CancellationToken abbruch = default)
    {
        await DisconnectInternalAsync();
        SetzeZustand(new SwitcherConnectionState.Connecting());

        // RunContinuationsAsynchronously keeps the awaiting code off the reader thread, which
        // completes this source while holding no lock but must keep reading.
        var warten = new TaskCompletionSource<VideohubDevice>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Set before the socket opens so the first device description from the reader can never
        // arrive while nobody is waiting for it.
        lock (_schloss) { _warteAufGeraet = warten; }

        TcpClient verbindung;
        try
        {
            verbindung = new TcpClient();
            await verbindung.ConnectAsync(host, port, abbruch);
        }
        catch (Exception fehler)
        {
            // Any socket error, including cancellation by the caller, is reported as a failed
            // connection rather than passed through unchanged.
            SetzeZustand(new SwitcherConnectionState.Failed(fehler.Message));
            throw VideohubClientException.ConnectionFailed(fehler.Message);
        }

        lock (_schloss)
        {
            _verbindung = verbindung;
            _strom = verbindung.GetStream();
            _leseAbbruch = new CancellationTokenSource();
        }

        // The stream and token are captured here once; the loop keeps using them even after
        // DisconnectInternalAsync clears the fields.
        _leseSchleife = Task.Run(() => LeseSchleifeAsync(_strom!, _leseAbbruch!.Token));

        // Meldet sich das Gerät nicht innerhalb der Frist, gilt der Verbindungsaufbau als
        // gescheitert.
        using var frist = new CancellationTokenSource(_anmeldeFrist);
        using var beides = CancellationTokenSource.CreateLinkedTokenSource(frist.Token, abbruch);

        try
        {
            // Ends when the device block arrives, when the deadline passes, or when the caller
            // cancels; both cancellations land in the same catch and are reported as a timeout.
            var geraet = await warten.Task.WaitAsync(beides.Token);
            SetzeZustand(new SwitcherConnectionState.Connected());
            return geraet;
        }
        catch (OperationCanceledException)
        {
            // Tears down the half-open connection and reader loop so a later ConnectAsync starts
            // clean.
            await DisconnectInternalAsync();
            SetzeZustand(new SwitcherConnectionState.Failed("Zeitüberschreitung beim Verbindungsaufbau."));
            throw VideohubClientException.ConnectionFailed("Zeitüberschreitung beim Verbindungsaufbau.");
        }
    }

    public async Task DisconnectAsync()
    {
        await DisconnectInternalAsync();
        SetzeZustand(new SwitcherConnectionState.Disconnected());
    }

    public async Task SetInputLabelAsync(int index, string name)
    {
        var (bereinigt, fehler) = VideohubLabelValidator.Validate(name);
        if (fehler != null)
        {
            throw VideohubClientException.InvalidLabel(fehler);
        }
        await SendeUndWarteAufQuittung(VideohubCommandEncoder.SetInputLabel(index, bereinigt!));
    }

    public async Task SetOutputLabelAsync(int index, string name)
    {
        var (bereinigt, fehler) = VideohubLabelValidator.Validate(name);
        if (fehler != null)
        {
            throw VideohubClientException.InvalidLabel(fehler);
        }
        await SendeUndWarteAufQuittung(VideohubCommandEncoder.SetOutputLabel(index, bereinigt!));
    }

    public Task SetRouteAsync(int output, int input)
    {
        return SendeUndWarteAufQuittung(VideohubCommandEncoder.SetRoute(output, input));
    }

    public Task SetLockAsync(int output, VideohubLockState state)
    {
        return SendeUndWarteAufQuittung(VideohubCommandEncoder.SetLock(output, state));
    }

    // MARK: - Senden

    private async Task SendeUndWarteAufQuittung(string befehl)
    {
        NetworkStream strom;
        TaskCompletionSource quittung;
        await _schreibSperre.WaitAsync();
        try
        {
            lock (_schloss)
            {
                // Commands are refused while still Connecting, so nothing can be queued before the
                // device has described itself.
                if (_zustand is not SwitcherConnectionState.Connected || _strom is null)
                {
                    throw VideohubClientException.NotConnected();
                }
                strom = _strom;
                quittung = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // Queued inside the lock before the bytes are written, so an ACK that arrives
                // immediately always finds its command; acknowledgements are matched purely by order.
                _offeneQuittungen.Enqueue(quittung);
            }

            var bytes = Encoding.UTF8.GetBytes(befehl);
            // Writes are serialised by the write gate, so two concurrent commands never
            // interleave their bytes.
            await strom.WriteAsync(bytes);
            await strom.FlushAsync();
        }
        finally
        {
            _schreibSperre.Release();
        }

        // No timeout: this only ends on ACK, NAK, a connection error or a disconnect, which fails
        // every pending acknowledgement.
        await quittung.Task;
    }

    // MARK: - Lesen

    private async Task LeseSchleifeAsync(NetworkStream strom, CancellationToken abbruch)
    {
        var rohdaten = new byte[8192];
        // Ein Zeichen kann über zwei Lesevorgänge verteilt ankommen; der Decoder hält den Rest.
        var dekodierer = Encoding.UTF8.GetDecoder();
        // Sized for the worst case of one char per byte, so GetChars never overflows the array.
        var zeichen = new char[Encoding.UTF8.GetMaxCharCount(rohdaten.Length)];
        try
        {
            while (!abbruch.IsCancellationRequested)
            {
                int gelesen = await strom.ReadAsync(rohdaten, abbruch);
                // Zero bytes means the other side closed the socket in an orderly way.
                if (gelesen == 0)
                {
                    BehandleGegenstelleGetrennt();
                    return;
                }
                int anzahl = dekodierer.GetChars(rohdaten, 0, gelesen, zeichen, 0);
                VerarbeiteText(new string(zeichen, 0, anzahl));
            }
        }
        catch (OperationCanceledException)
        {
            // Regulär: wir haben selbst getrennt.
        }
        catch (Exception fehler)
        {
            BehandleFehler(fehler);
        }
    }

    private void VerarbeiteText(string stueck)
    {
        List<VideohubBlock> blocks;
        lock (_schloss)
        {
            _puffer += stueck;
            // Only complete blocks are taken; the unfinished tail stays in the buffer for the next
            // read.
            var (parsed, restText) = VideohubProtokollLeser.ExtractBlocks(_puffer);
            _puffer = restText;
            blocks = parsed;
        }

        if (blocks.Count == 0)
        {
            return;
        }

        // Quittungen beziehen sich auf gesendete Befehle; sie sind nicht Teil des Standes.
        var daten = new List<VideohubBlock>();
        foreach (var block in blocks)
        {
            switch (block.Header)
            {
                case "ACK":
                    // ACK and NAK carry no command identifier, so each one resolves the oldest
                    // outstanding command.
                    LoeseAelteste(null);
                    break;
                case "NAK":
                    LoeseAelteste(VideohubClientException.CommandRejected());
                    break;
                default:
                    daten.Add(block);
                    break;
            }
        }

        if (daten.Count == 0)
        {
            return;
        }

        TaskCompletionSource<VideohubDevice>? wartenAbschLieden = null;
        VideohubSnapshot neu;
        lock (_schloss)
        {
            // All data blocks of one read are applied together, so one read produces at most one
            // SnapshotChanged event.
            _stand = _stand.Applying(daten);
            neu = _stand;
            // The device is only known once the device block has been applied; until then data
            // blocks update the state but do not end the wait.
            if (_warteAufGeraet != null && neu.Device != null)
            {
                wartenAbschLieden = _warteAufGeraet;
                _warteAufGeraet = null;
            }
        }

        // Completion and the event run outside the lock so handlers may read ConnectionState or
        // CurrentSnapshot without deadlocking.
        wartenAbschLieden?.TrySetResult(neu.Device!);
        Updates?.Invoke(this, new VideohubClientEvent.SnapshotChanged(neu));
    }

    private void LoeseAelteste(Exception? fehler)
    {
        TaskCompletionSource? aelteste;
        lock (_schloss)
        {
            if (_offeneQuittungen.Count == 0)
            {
                // Quittung ohne wartenden Befehl: nichts zu tun.
                return;
            }
            aelteste = _offeneQuittungen.Dequeue();
        }

        if (fehler is null)
        {
            aelteste.TrySetResult();
        }
        else
        {
            aelteste.TrySetException(fehler);
        }
    }

    private void BehandleGegenstelleGetrennt()
    {
        lock (_schloss)
        {
            // After a deliberate disconnect the state is no longer Connected, so a closed socket
            // then is not reported as lost.
            if (_zustand is not SwitcherConnectionState.Connected
                && _zustand is not SwitcherConnectionState.Connecting)
            {
                return;
            }
        }
        SetzeZustand(new SwitcherConnectionState.ConnectionLost("Der Videohub hat die Verbindung geschlossen."));
        LasseAlleQuittungenScheitern(VideohubClientException.NotConnected());
    }

    private void BehandleFehler(Exception fehler)
    {
        SetzeZustand(new SwitcherConnectionState.ConnectionLost(fehler.Message));
        LasseAlleQuittungenScheitern(fehler);
    }

    private void LasseAlleQuittungenScheitern(Exception fehler)
    {
        List<TaskCompletionSource> liste;
        TaskCompletionSource<VideohubDevice>? warten;
        lock (_schloss)
        {
            // Copied and cleared inside the lock, completed outside it, so the completions cannot
            // run continuations while the lock is held.
            liste = new List<TaskCompletionSource>(_offeneQuittungen);
            _offeneQuittungen.Clear();
            warten = _warteAufGeraet;
            _warteAufGeraet = null;
        }
        foreach (var q in liste)
        {
            q.TrySetException(fehler);
        }
        warten?.TrySetException(fehler);
    }

    // MARK: - Trennen

    private async Task DisconnectInternalAsync()
    {
        // Offene Befehle müssen scheitern, sonst warten sie ewig auf eine Quittung, die nie
        // kommt. Das ist auch von außen sichtbar: `await conn.SetRouteAsync(...)` würde hängen.
        LasseAlleQuittungenScheitern(VideohubClientException.NotConnected());

        CancellationTokenSource? abbruch;
        TcpClient? verbindung;
        Task? schleife;
        lock (_schloss)
        {
            abbruch = _leseAbbruch;
            _leseAbbruch = null;
            verbindung = _verbindung;
            _verbindung = null;
            schleife = _leseSchleife;
            _leseSchleife = null;
            _strom = null;
            _puffer = string.Empty;
            // The snapshot is reset so stale labels and routes from the previous device never
            // appear after reconnecting.
            _stand = new VideohubSnapshot();
        }

        abbruch?.Cancel();
        // Closing the socket also ends a ReadAsync that does not react to the token.
        verbindung?.Close();
        if (schleife != null)
        {
            // The loop is awaited before disposal so it never touches a disposed stream or token
            // source.
            try { await schleife; } catch { /* abgebrochen */ }
        }
        // Disposed only after the loop has ended, because the loop still holds the token.
        abbruch?.Dispose();
        verbindung?.Dispose();
    }

    private void SetzeZustand(SwitcherConnectionState neu)
    {
        lock (_schloss) { _zustand = neu; }
        Updates?.Invoke(this, new VideohubClientEvent.ConnectionStateChanged(neu));
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectInternalAsync();
    }
}
