using System.Net.Sockets;

using ATEMcontrol.Kern.Modelle;

namespace ATEMcontrol.Kern.HyperDeck;

/// <summary>
/// Ein Ereignis aus der <see cref="HyperDeckConnection" />.
///
/// Wie die Klasse am ATEM werfen Updates und ConnectionStateChanged von einem fremden
/// Faden — ein Betrachter muss den Aufruf selbst hinüber zu seinem eigenen Faden schieben.
/// </summary>
public abstract record HyperDeckClientEvent
{
    /// <summary>Der Zustand der Verbindung hat sich geändert.</summary>
    /// <param name="State">Der neue Verbindungszustand.</param>
    public sealed record ConnectionStateChanged(SwitcherConnectionState State) : HyperDeckClientEvent;

    /// <summary>Der HyperDeck hat dem Client seinen Gerätestand mitgeteilt.</summary>
    /// <param name="Snapshot">Der neue Stand (Laufwerksstand, Gerät, Clips oder Platte).</param>
    public sealed record SnapshotChanged(HyperDeckSnapshot Snapshot) : HyperDeckClientEvent;
}

/// <summary>
/// Woran man erkennt, dass der HyperDeck einen Befehl abgelehnt hat. Anders als am ATEM
/// sendet er eine Fehlermeldung — sie trifft die wartende Aufgabe, also genau den Befehl,
/// der sie ausgelöst hat, und nicht jeden Befehl, der gerade dran ist.
/// </summary>
public sealed class HyperDeckClientException : Exception
{
    /// <summary>Die Nummer aus der Fehlermeldung des HyperDecks, sofern er eine geschickt hat.</summary>
    public int? Code { get; }

    /// <summary>Was genau schiefgegangen ist.</summary>
    public HyperDeckClientErrorKind Kind { get; }

    /// <summary>
    /// Die Ausnahme selbst — der Wortlaut kommt nur von der Stelle, die sie wirft.
    /// </summary>
    /// <param name="kind">Was genau schiefgegangen ist.</param>
    /// <param name="nachricht">Der Text für den Nutzer, fertig zum Anzeigen.</param>
    /// <param name="code">Die Nummer aus der Fehlermeldung des HyperDecks, sofern er eine geschickt hat.</param>
    public HyperDeckClientException(
            HyperDeckClientErrorKind kind,
            string nachricht,
            int? code = null) : base(nachricht)
    {
        // Code stays null for errors raised locally, such as a missing connection, so a caller can
        // tell them apart from device replies.
        this.Kind = kind;
        this.Code = code;
    }

    /// <summary>
    /// Ein Befehl ohne aufgebaute Verbindung.
    /// </summary>
    public static HyperDeckClientException NotConnected() =>
        new(HyperDeckClientErrorKind.NotConnected, "Nicht mit dem HyperDeck verbunden.");

    /// <summary>
    /// Die Verbindung zum HyperDeck ist nicht zustande gekommen.
    /// </summary>
    public static HyperDeckClientException ConnectionFailed(string grund) =>
        new(HyperDeckClientErrorKind.ConnectionFailed, $"Verbindung fehlgeschlagen: {grund}");

    /// <summary>
    /// Wenn der HyperDeck einen Fehler anzeigt — die Nummern sind die seines Fehlertelegramms.
    /// Unbekannte Nummern werden zu <see cref="HyperDeckClientErrorKind.CommandRejected" />.
    /// </summary>
    public static HyperDeckClientException Aus(HyperDeckResponse antwort) => antwort.Code switch
    {
        // 104 Die Platte ist voll.
        104 => new(HyperDeckClientErrorKind.DiskFull, "Die Platte ist voll.", antwort.Code),

        // 105 Keine Platte im Gerät.
        105 => new(HyperDeckClientErrorKind.NoDisk, "Es steckt keine Platte im Gerät.", antwort.Code),

        // 106 Fehler auf der Platte selbst.
        106 => new(HyperDeckClientErrorKind.DiskError, "Die Platte meldet einen Fehler.", antwort.Code),

        // 107 Auf der Zeitleiste liegt nichts.
        107 => new(HyperDeckClientErrorKind.TimelineEmpty, "Auf der Zeitleiste liegt nichts zum Abspielen.", antwort.Code),

        // 111 Die Fernsteuerung ist am Gerät ausgeschaltet.
        111 => new(HyperDeckClientErrorKind.RemoteDisabled,
            "Die Fernsteuerung ist am HyperDeck gesperrt. " +
            "Am Gerät die Fernsteuerung einschalten oder die Freigabe hier anfordern.",
            antwort.Code),

        // 112 Der Clip ist nicht (mehr) zu finden.
        112 => new(HyperDeckClientErrorKind.ClipNotFound, "Diesen Clip gibt es nicht (mehr).", antwort.Code),

        // 150 „invalid state“ — z. B. Formatieren während einer Aufnahme.
        150 => new(HyperDeckClientErrorKind.InvalidState,
            "Das geht im jetzigen Zustand nicht — läuft gerade eine Aufnahme?",
            antwort.Code),

        // 160/161/162 Dateisystem und Einmal-Bestätigung beim Formatieren.
        160 => new(HyperDeckClientErrorKind.InvalidFormat, "Dieses Dateisystem kennt das Gerät nicht.", antwort.Code),
        161 => new(HyperDeckClientErrorKind.InvalidToken, "Die Bestätigung zum Formatieren gilt nicht mehr. Bitte neu beginnen.", antwort.Code),
        162 => new(HyperDeckClientErrorKind.FormatNotPrepared, "Vor dem Formatieren fehlt der vorbereitende Schritt.", antwort.Code),

        _ => new(HyperDeckClientErrorKind.CommandRejected, $"Der HyperDeck hat den Befehl abgelehnt ({antwort.Code} {antwort.Text}).", antwort.Code),
    };
}

/// <summary>
/// Die Verbindung mit einem HyperDeck. Wie <see cref="AtemSwitcherConnection" /> am ATEM
/// hält sie eine Leseschleife am Laufen und führt den Stand des Geräts in einem
/// <see cref="HyperDeckSnapshot" />.
/// </summary>
public sealed class HyperDeckConnection : IHyperDeckClient, IAsyncDisposable
{
    /// <summary>
    /// Covers only the wait for the first device report after TCP has connected, not the TCP
    /// connect itself.
    /// </summary>
    private readonly TimeSpan _anmeldeFrist;

    private TcpClient? _verbindung;
    private NetworkStream? _strom;
    private CancellationTokenSource? _leseAbbruch;
    private Task? _leseSchleife;

    // Die Verbindungsdaten und das offene Warten teilt sich der Empfangsfaden mit den
    // Aufrufern — alles nur unter dem Schloss.
    private readonly object _schloss = new();
    /// <summary>
    /// Every state change goes through SetzeZustand, so the Updates event fires for each
    /// transition.
    /// </summary>
    private SwitcherConnectionState _zustand = new SwitcherConnectionState.Disconnected();
    private HyperDeckSnapshot _stand = new();
    /// <summary>
    /// Holds the tail of received text that does not yet end a complete response; it is emptied on
    /// every disconnect.
    /// </summary>
    private string _puffer = string.Empty;
    /// <summary>
    /// The device answers commands in the order they are sent, so replies are matched to callers
    /// first in, first out. Asynchronous notifications never take an entry.
    /// </summary>
    private readonly Queue<TaskCompletionSource<HyperDeckResponse>> _offeneAntworten = new();
    /// <summary>
    /// Non-null only while ConnectAsync waits for the first device report. It is completed or
    /// failed exactly once, then cleared.
    /// </summary>
    private TaskCompletionSource<HyperDeckDevice>? _warteAufGeraet;

    /// <summary>
    /// Held from queuing the reply slot until the write is flushed, so slots and writes keep the
    /// same order.
    /// </summary>
    private readonly SemaphoreSlim _schreibSperre = new(1, 1);

    /// <param name="anmeldeFrist">Wie lange der HyperDeck bis zu seiner Gerätemeldung
    /// höchstens braucht — standardmäßig fünf Sekunden.</param>
    public HyperDeckConnection(TimeSpan? anmeldeFrist = null) =>
        _anmeldeFrist = anmeldeFrist ?? TimeSpan.FromSeconds(5);

    /// <summary>
    /// Ein Ereignis aus der Verbindung — sie werfen von einem fremden Faden, ein Betrachter
    /// muss den Aufruf hinüber zu seinem eigenen schieben.
    /// </summary>
    public event EventHandler<HyperDeckClientEvent>? Updates;

    /// <summary>Der Zustand der Verbindung.</summary>
    public SwitcherConnectionState ConnectionState
    {
        get { lock (_schloss) { return _zustand; } }
    }

    /// <summary>Der zuletzt bekannte Stand des HyperDecks.</summary>
    public HyperDeckSnapshot CurrentSnapshot
    {
        get { lock (_schloss) { return _stand; } }
    }

    /// <summary>
    /// Verbindet mit einem HyperDeck und wartet, bis er sich meldet.
    /// </summary>
    /// <param name="host">Der Rechner oder die Adresse des HyperDecks.</param>
    /// <param name="port">Der Anschluss (Voreinstellung 9993).</param>
    /// <param name="abbruch">Zum Abbrechen des Verbindungsaufbaus.</param>
    /// <returns>Das vom HyperDeck gemeldete Gerät.</returns>
    /// <exception cref="HyperDeckClientException">
    /// Der HyperDeck ist nicht erreichbar oder meldet sich nicht in der Wartezeit.
    /// </exception>
    public async Task<HyperDeckDevice> ConnectAsync(
            string host, int port, CancellationToken abbruch = default)
    {
        // Tears down any earlier connection first, so its read loop and open callers cannot mix
        // with the new one.
        await DisconnectInternalAsync();
        SetzeZustand(new SwitcherConnectionState.Connecting());

        // RunContinuationsAsynchronously keeps the awaiting code off the read loop's thread;
        // otherwise it would run inline inside Verarbeite.
        var warten = new TaskCompletionSource<HyperDeckDevice>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_schloss)
        {
            // Registered before connecting, because the device may send its report as soon as the
            // socket is open.
            _warteAufGeraet = warten;
        }

        TcpClient verbindung;
        try
        {
            verbindung = new TcpClient();
            await verbindung.ConnectAsync(host, port, abbruch);
        }
        catch (Exception fehler)
        {
            SetzeZustand(new SwitcherConnectionState.Failed(fehler.Message));
            throw HyperDeckClientException.ConnectionFailed(fehler.Message);
        }

        lock (_schloss)
        {
            _verbindung = verbindung;
            _strom = verbindung.GetStream();
            _leseAbbruch = new CancellationTokenSource();
        }

        // The stream and token are read after the lock has been released. This holds only while no
        // other call swaps these fields at the same time.
        _leseSchleife = Task.Run(() => LeseSchleifeAsync(_strom!, _leseAbbruch!.Token));

        using var frist = new CancellationTokenSource(_anmeldeFrist);
        // Either the login deadline or the caller's token ends the wait, and both lead to the same
        // timeout failure.
        using var beides = CancellationTokenSource.CreateLinkedTokenSource(frist.Token, abbruch);

        HyperDeckDevice geraet;
        try
        {
            // A failed read loop faults this task with its own exception, not a cancellation, so
            // that case is not caught below.
            geraet = await warten.Task.WaitAsync(beides.Token);
        }
        catch (OperationCanceledException)
        {
            await DisconnectInternalAsync();
            SetzeZustand(new SwitcherConnectionState.Failed("Zeitüberschreitung beim Verbindungsaufbau."));
            throw HyperDeckClientException.ConnectionFailed("Zeitüberschreitung beim Verbindungsaufbau.");
        }

        // Must come before the notify commands, because SendeUndWarte refuses anything unless the
        // state is Connected.
        SetzeZustand(new SwitcherConnectionState.Connected());

        // Die Gegenseite nach allem fragen, was sich ohne eigenes Zutun ändern kann. Dabei
        // darf nichts scheitern, was für die Verbindung selbst unwichtig ist.
        foreach (var art in new[] { "transport", "slot", "remote" })
        {
            try
            {
                // Asks the device to push transport, slot and remote changes, so the snapshot
                // stays current without polling.
                await SendeUndWarte(HyperDeckCommandEncoder.Notify(art, true));
            }
            catch (HyperDeckClientException)
            {
                // Wird vom HyperDeck abgelehnt, läuft die Verbindung trotzdem — dann holt der
                // Nutzer den Stand von Hand.
            }
        }

        await RefreshAsync();

        // Prefers the device as refreshed by RefreshAsync and falls back to the first report if
        // the refresh left none.
        return CurrentSnapshot.Device ?? geraet;
    }

    /// <summary>
    /// Trennt die Verbindung und lässt alle offenen Aufrufe scheitern.
    /// </summary>
    public async Task DisconnectAsync()
    {
        await DisconnectInternalAsync();
        // Sets Disconnected after the teardown, so listeners see the final state only once
        // everything is closed.
        SetzeZustand(new SwitcherConnectionState.Disconnected());
    }

    /// <summary>
    /// Holt den Stand nach — für Dinge, bei denen das Gerät nicht von allein meldet.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Device info comes first, because its SlotCount decides how many slots are queried below.
        await SendeUndWarte(HyperDeckCommandEncoder.DeviceInfo());
        await SendeUndWarte(HyperDeckCommandEncoder.RemoteInfo());
        await SendeUndWarte(HyperDeckCommandEncoder.TransportInfo());

        // At least one slot is always queried, even before any device info has arrived. Example:
        // with SlotCount 2, slots 1 and 2 are queried.
        var anzahl = Math.Max(CurrentSnapshot.Device?.SlotCount ?? 0, 1);
        // Slot ids start at 1.
        for (var nummer = 1; nummer <= anzahl; nummer++)
        {
            try
            {
                await SendeUndWarte(HyperDeckCommandEncoder.SlotInfo(nummer));
            }
            catch (HyperDeckClientException)
            {
                // Ein einzelner Platz, den das Gerät nicht beantwortet, ist nicht der ganze
                // Stand.
            }
        }

        try
        {
            await SendeUndWarte(HyperDeckCommandEncoder.ClipsGet());
        }
        catch (HyperDeckClientException)
        {
            // Auf einer leeren Platte kennt der HyperDeck keine Clips — das ist kein Fehler
            // der Verbindung.
        }

        for (var nummer = 1; nummer <= anzahl; nummer++)
        {
            try
            {
                await SendeUndWarte(HyperDeckCommandEncoder.DiskList(nummer));
            }
            catch (HyperDeckClientException)
            {
                // Eine Platte ohne Eintrag beantwortet der HyperDeck mit einem Fehler, nicht
                // mit einer leeren Liste — deshalb kein Scheitern des Stands als Ganzes.
            }
        }
    }

    // ------------------------------------------------------------------------- Schreiben

    /// <summary>
    /// Gibt das Gerät am HyperDeck frei oder sperrt es — ob man der Fernsteuerung das Gerät
    /// überlässt.
    /// </summary>
    public Task SetRemoteEnabledAsync(bool enabled) =>
        SendeUndWarte(HyperDeckCommandEncoder.SetRemote(enabled));

    /// <summary>
    /// Startet die Wiedergabe — und springt davor auf den genannten Clip, wenn man einen
    /// nennt. *singleClip* hält am Ende des gewählten Clips an (das Gegenstück, wenn die
    /// Sendung aus nur einem Clip besteht und nicht durch- oder zurückspielen soll).
    /// </summary>
    public Task PlayAsync(
            int? clipId = null,
            bool? loop = null,
            bool? singleClip = null) =>
        SendeUndWarte(HyperDeckCommandEncoder.Play(clipId, loop, singleClip));

    /// <summary>Hält ein Abspielen oder Aufnehmen an.</summary>
    public Task StopAsync() => SendeUndWarte(HyperDeckCommandEncoder.Stop());

    /// <summary>Springt zum Anfang des genannten Clips.</summary>
    public Task GotoClipAsync(int clipId) =>
        SendeUndWarte(HyperDeckCommandEncoder.GotoClip(clipId));

    /// <summary>
    /// Beginnt die Aufnahme. *name* nennt dem Clip, was er ist — so trägt die Datei einen
    /// verständlichen Namen statt des vorbestimmten *StreamNNNN*, den der HyperDeck sonst
    /// benutzt.
    /// </summary>
    public Task RecordAsync(string? name = null) =>
        SendeUndWarte(HyperDeckCommandEncoder.Record(name));

    /// <summary>Wählt den Plattenplatz für die nächste Aufnahme.</summary>
    public Task SelectSlotAsync(int slotId) =>
        SendeUndWarte(HyperDeckCommandEncoder.SelectSlot(slotId));

    /// <summary>
    /// Startet das Formatieren und liefert die Bezeichnung, die dazu beim <see cref="ConfirmFormatAsync" />
    /// kommen muss.
    /// </summary>
    /// <remarks>
    /// Die Bezeichnung liegt je nach Firmware in einer Feld-Zeile — <c>token:</c> — oder als
    /// reiner Text am Ende der Meldezeile. Steht sie nirgends, ist das ein Befehlsfehler und
    /// keine gemeldete Lage.
    /// </remarks>
    public async Task<string> PrepareFormatAsync(
            int slotId, HyperDeckFileSystem fileSystem, string volumeName)
    {
        // Wipes nothing yet; only the confirm step with the returned token formats the disk.
        var antwort = await SendeUndWarte(
            HyperDeckCommandEncoder.PrepareFormat(slotId, fileSystem, volumeName));

        return LiesBestaetigung(antwort);
    }

    /// <summary>
    /// Bestätigt das Formatieren mit der beim <see cref="PrepareFormatAsync" /> erhaltenen
    /// Bezeichnung. Formatieren löscht die gesamte Platte — der Aufrufer hat das vorher
    /// anzuzeigen und die Bestätigung einzuholen.
    /// </summary>
    public Task ConfirmFormatAsync(string token) =>
        SendeUndWarte(HyperDeckCommandEncoder.ConfirmFormat(token));

    /// <summary>
    /// Lässt das Panel blinken, damit beide Seiten wissen, welches Gerät gemeint ist.
    /// </summary>
    public Task IdentifyAsync(bool enabled) =>
        SendeUndWarte(HyperDeckCommandEncoder.Identify(enabled));

    // ---------------------------------------------------------------- aus der Antwort lesen

    /// <remarks>
    /// Die Bezeichnung liegt je nach Firmware in einer Feld-Zeile — <c>token:</c> — oder als
    /// reiner Text am Ende der Meldezeile. Steht sie nirgends, ist das ein Befehlsfehler und
    /// keine gemeldete Lage.
    /// </remarks>
    private static string LiesBestaetigung(HyperDeckResponse antwort)
    {
        // Order of lookup: an explicit token field first, then the last word of the status text,
        // then a single plain line without a colon.
        if (antwort.Fields.TryGetValue("token", out var feld) && feld.Length > 0)
        {
            return feld;
        }

        var woerter = antwort.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A trailing "ready" or "ok" is status wording, not a token, so it is skipped.
        if (woerter.Length > 0 && woerter[^1] is not ("ready" or "ok"))
        {
            return woerter[^1];
        }

        if (antwort.Lines.Count == 1 && !antwort.Lines[0].Contains(':'))
        {
            return antwort.Lines[0].Trim();
        }

        // Reported as FormatNotPrepared, so callers handle it like a format that was never
        // prepared.
        throw new HyperDeckClientException(
            HyperDeckClientErrorKind.FormatNotPrepared,
            "Der HyperDeck hat keine Bestätigung zum Formatieren geschickt " +
                $"({antwort.Code} {antwort.Text}).",
            antwort.Code);
    }

    // ------------------------------------------------------------------------- intern

    private async Task<HyperDeckResponse> SendeUndWarte(string befehl)
    {
        NetworkStream strom;
        TaskCompletionSource<HyperDeckResponse> antwort;

        await _schreibSperre.WaitAsync();
        try
        {
            // Checking the state and queuing the reply slot under one lock keeps a parallel disconnect
            // from leaving a slot nobody completes.
            lock (_schloss)
            {
                if (_zustand is not SwitcherConnectionState.Connected || this._strom is null)
                {
                    throw HyperDeckClientException.NotConnected();
                }

                strom = this._strom;
                antwort = new TaskCompletionSource<HyperDeckResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Queued before writing, so a reply that arrives quickly already finds its slot.
                _offeneAntworten.Enqueue(antwort);
            }

            var rohdaten = System.Text.Encoding.UTF8.GetBytes(befehl);
            // Sends from different callers are serialized by the write gate, so the reply order
            // matches the order of the queued slots.
            await strom.WriteAsync(rohdaten, CancellationToken.None);
            await strom.FlushAsync();
        }
        finally
        {
            _schreibSperre.Release();
        }

        // Waits without a timeout; only a reply, a lost connection or a disconnect ends this wait.
        return await antwort.Task;
    }

    private async Task LeseSchleifeAsync(NetworkStream strom, CancellationToken abbruch)
    {
        var rohdaten = new byte[8192];
        // Ein Zeichen kann über zwei Lesevorgänge verteilt ankommen; der Decoder hält den Rest.
        var dekodierer = System.Text.Encoding.UTF8.GetDecoder();
        var zeichen = new char[System.Text.Encoding.UTF8.GetMaxCharCount(rohdaten.Length)];

        try
        {
            while (!abbruch.IsCancellationRequested)
            {
                var gelesen = await strom.ReadAsync(rohdaten, abbruch);
                // A read of zero bytes means the remote side closed the connection.
                if (gelesen == 0)
                {
                    // Die Gegenseite hat selbst geschlossen — dabei bricht die Leseschleife
                    // ohne Wurf ab, die Verbindung galt sonst noch als aufgebaut.
                    BehandleGegenstelleGetrennt();
                    return;
                }

                VerarbeiteText(new string(zeichen, 0, dekodierer.GetChars(rohdaten, 0, gelesen, zeichen, 0)));
            }
        }
        catch (OperationCanceledException)
        {
            // Die Leseschleife wurde gezielt abgebaut — nichts übrig zu melden.
        }
        catch (Exception fehler)
        {
            BehandleFehler(fehler);
        }
    }

    /// <summary>
    /// The buffer holds several responses or part of one; extraction returns only the complete ones
    /// and keeps the rest.
    /// </summary>
    private void VerarbeiteText(string stueck)
    {
        List<HyperDeckResponse> antworten;

        // Den Puffer führt allein diese Klasse — der Rest an einem Stück, das noch nicht
        // mit der Endung der Meldung abschließt, wartet auf das nächste Stück.
        lock (_schloss)
        {
            _puffer += stueck;
            var (ganze, rest) = HyperDeckProtokollLeser.ExtractResponses(_puffer);
            _puffer = rest;
            antworten = ganze;
        }

        // Processed outside the lock, so completions and events do not run while it is held.
        foreach (var antwort in antworten)
        {
            Verarbeite(antwort);
        }
    }

    private void Verarbeite(HyperDeckResponse antwort)
    {
        HyperDeckSnapshot stand;
        TaskCompletionSource<HyperDeckDevice>? erfuellt = null;

        TaskCompletionSource<HyperDeckResponse>? antwortaufgabe;
        lock (_schloss)
        {
            // Every response, failures included, goes through Applying before any waiting caller
            // is completed.
            _stand = _stand.Applying(antwort);
            stand = _stand;

            // Only a 500 response that leaves a device in the snapshot ends the connect wait.
            if (_warteAufGeraet is not null && stand.Device is not null &&
                antwort.Code == 500)
            {
                erfuellt = _warteAufGeraet;
                _warteAufGeraet = null;
            }
        }

        erfuellt?.TrySetResult(stand.Device!);

        // Raised for every response, even one that changed nothing, and on the read loop's thread.
        Updates?.Invoke(this, new HyperDeckClientEvent.SnapshotChanged(stand));

        if (antwort.IsAsynchronous)
        {
            // Eine Änderungsmeldung gehört zu keiner Anfrage.
            return;
        }

        // A synchronous reply with no open request is dropped.
        lock (_schloss)
        {
            if (_offeneAntworten.Count == 0)
            {
                return;
            }

            antwortaufgabe = _offeneAntworten.Dequeue();
        }

        if (antwort.IsFailure)
        {
            // Device error codes become a typed exception, so callers can react to a full disk, a
            // missing disk and so on.
            antwortaufgabe.TrySetException(HyperDeckClientException.Aus(antwort));
        }
        else
        {
            antwortaufgabe.TrySetResult(antwort);
        }
    }

    private void BehandleGegenstelleGetrennt()
    {
        bool verbunden;
        lock (_schloss)
        {
            // If the state is already Failed or Disconnected, a close from the remote side is not
            // reported again.
            verbunden = _zustand is SwitcherConnectionState.Connected or
                SwitcherConnectionState.Connecting;
        }

        if (!verbunden)
        {
            return;
        }

        SetzeZustand(new SwitcherConnectionState.ConnectionLost("Der HyperDeck hat die Verbindung geschlossen."));
        LasseAlleScheitern(HyperDeckClientException.NotConnected());
    }

    private void BehandleFehler(Exception fehler)
    {
        SetzeZustand(new SwitcherConnectionState.ConnectionLost(fehler.Message));
        LasseAlleScheitern(fehler);
    }

    private void LasseAlleScheitern(Exception fehler)
    {
        List<TaskCompletionSource<HyperDeckResponse>> offene;
        TaskCompletionSource<HyperDeckDevice>? warten;

        lock (_schloss)
        {
            // Takes a copy and clears the queue inside the lock, but faults the tasks outside it,
            // so their continuations never run under the lock.
            offene = new List<TaskCompletionSource<HyperDeckResponse>>(_offeneAntworten);
            _offeneAntworten.Clear();
            warten = _warteAufGeraet;
            _warteAufGeraet = null;
        }

        foreach (var aufgabe in offene)
        {
            aufgabe.TrySetException(fehler);
        }

        warten?.TrySetException(fehler);
    }

    private async Task DisconnectInternalAsync()
    {
        // Erst alle offenen Aufrufe beenden, bevor der Strom aus der Hand fällt — sonst
        // warten ihre Aufgaben auf einen Kanal, auf dem nie wieder eine Antwort ankommt.
        LasseAlleScheitern(HyperDeckClientException.NotConnected());

        CancellationTokenSource? abbruch;
        TcpClient? verbindung;
        Task? schleife;

        lock (_schloss)
        {
            // Fields are taken and nulled in one locked step, so a second disconnect finds nothing
            // left to close.
            abbruch = _leseAbbruch; _leseAbbruch = null;
            verbindung = _verbindung; _verbindung = null;
            schleife = _leseSchleife; _leseSchleife = null;
            _strom = null;
            _puffer = string.Empty;
            // The snapshot is reset, so old device data never carries over into the next
            // connection.
            _stand = new HyperDeckSnapshot();
        }

        // Cancel ends a pending ReadAsync, and Close unblocks it in case the read ignores the
        // token.
        abbruch?.Cancel();
        verbindung?.Close();

        if (schleife is not null)
        {
            try
            {
                await schleife;
            }
            catch
            {
                // Die Leseschleife hat ihren eigenen Ausgang schon gemeldet — für das
                // Trennen kommt es nicht darauf an, wie sie endet.
            }
        }

        // Disposed only after the loop has ended, so the loop never uses a disposed token source.
        abbruch?.Dispose();
        verbindung?.Dispose();
    }

    private void SetzeZustand(SwitcherConnectionState neu)
    {
        lock (_schloss)
        {
            _zustand = neu;
        }
        // The event is raised outside the lock, so a handler that reads ConnectionState does not
        // deadlock.
        Updates?.Invoke(this, new HyperDeckClientEvent.ConnectionStateChanged(neu));
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync() => await DisconnectInternalAsync();
}
