/*
 * Emulates a Videohub router in memory. It holds one snapshot and one connection state behind a
 * single lock. Each setter checks the connection, the port and, for names, the label, then swaps
 * in a rebuilt snapshot and calls Fertig outside the lock to announce it. ConnectAsync has to come
 * first: until then every Set call fails with NotConnected. Uebernehmen and ModellWechseln work
 * whether or not it is connected.
 */
using ATEMcontrol.Kern.Modelle;
using ATEMcontrol.Kern.Videohub;

namespace ATEMcontrol.Kern.Simulator;

/// <summary>
/// Ein Videohub, der keinen braucht.
///
/// <para>Er redet nicht über das Netz, nimmt aber entgegen, was sonst über das Netz
/// kommt: die Namen, das Routing, die Sperren. Er lehnt ab, was das echte Gerät ablehnt:
/// unbekannte Ports, unzulässige Namen und alles, solange er nicht verbunden ist.</para>
/// </summary>
public sealed class SimuliertesVideohub : IVideohubClient, IAsyncDisposable
{
    /// <summary>
    /// Guards _stand and _zustand. Events are always raised after the lock is released, so handlers
    /// that read Stand or ConnectionState cannot deadlock here.
    /// </summary>
    private readonly object _schloss = new();
    /// <summary>
    /// Changes here build a new record with `with` and fresh collections rather than editing the
    /// current one, so a snapshot handed out earlier is not altered by later setters.
    /// </summary>
    private VideohubSnapshot _stand;
    private SwitcherConnectionState _zustand = new SwitcherConnectionState.Disconnected();

    public SimuliertesVideohub(VideohubModell? modell = null)
    {
        // Without a model, the default from VideohubModelle is used.
        _stand = LeererStand(modell ?? VideohubModelle.Voreinstellung);
    }

    public event EventHandler<VideohubClientEvent>? Updates;

    /// <summary>Bei jeder Änderung seines Standes — für die Sicht auf eine Voransicht.</summary>
    public Action<VideohubSnapshot>? BeiAenderung { get; set; }

    public VideohubSnapshot Stand
    {
        get { lock (_schloss) return _stand; }
    }

    /// <summary>Setzt einen vorhandenen Stand ein — etwa einen früher gespeicherten.</summary>
    public void Uebernehmen(VideohubSnapshot gespeichert)
    {
        lock (_schloss) _stand = gespeichert;
        // Unlike Fertig, this raises only Updates and not BeiAenderung. It reads Stand again after
        // the lock, so a change made in between would be the one reported.
        Updates?.Invoke(this, new VideohubClientEvent.SnapshotChanged(Stand));
    }

    /// <summary>
    /// Das Gerät, das antworten soll, ist ein anderes. Namen und Routing des alten werden
    /// nach der Zahl des Ports mitgenommen, soweit das neue Modell diese Ports hat; ein
    /// Ausgang, dessen Eingang es nicht mehr gibt, bleibt auf seiner Voreinstellung.
    /// </summary>
    public void ModellWechseln(VideohubModell modell)
    {
        VideohubSnapshot alt;
        lock (_schloss)
        {
            alt = _stand;
            var dies = LeererStand(modell);
            // Names are matched by port index. Ports the new model lacks are dropped, and ports
            // the old one lacked keep their default names.
            var eingaenge = dies.InputLabels
                .Select(e => alt.InputLabels.FirstOrDefault(f => f.Index == e.Index) is { } i ? e with { Label = i.Label } : e)
                .ToList();
            var ausgaenge = dies.OutputLabels
                .Select(a => alt.OutputLabels.FirstOrDefault(f => f.Index == a.Index) is { } o ? a with { Label = o.Label } : a)
                .ToList();
            // An old route is kept only if its input exists in the new model. For example, if
            // output 3 was on input 10 and the new model has 8 inputs, output 3 falls back to its
            // default, input 3. Locks are not carried over, so every output starts Unlocked.
            var routes = dies.Routes
                .Select(w => alt.Routes.FirstOrDefault(f => f.Output == w.Output) is { } r && r.Input < modell.InputCount
                    ? w with { Input = r.Input } : w)
                .ToList();
            _stand = dies with { InputLabels = eingaenge, OutputLabels = ausgaenge, Routes = routes };
        }
        Fertig();
    }

    /// <summary>
    /// Jeder Ausgang steht auf seinem Eingang (oder auf dem ersten, wo es den nicht gibt),
    /// keiner ist gesperrt, und jeder Port trägt seinen voreingestellten Namen. Ohne Gerät
    /// nimmt <see cref="SimuliertesVideohub"/> dieses Bild.
    /// </summary>
    public static VideohubSnapshot LeererStand(VideohubModell modell) => new()
    {
        Device = new VideohubDevice(modell.Name, modell.InputCount, modell.OutputCount, null),
        InputLabels = [.. Enumerable.Range(0, modell.InputCount)
            .Select(i => new VideohubPortLabel(i, $"Input {i + 1}"))],
        OutputLabels = [.. Enumerable.Range(0, modell.OutputCount)
            .Select(i => new VideohubPortLabel(i, $"Output {i + 1}"))],
        Routes = [.. Enumerable.Range(0, modell.OutputCount)
            .Select(a => new VideohubRoute(a, a < modell.InputCount ? a : 0))],
        Locks = Enumerable.Range(0, modell.OutputCount)
            .ToDictionary(a => a, _ => VideohubLockState.Unlocked),
    };

    public SwitcherConnectionState ConnectionState
    {
        get { lock (_schloss) return _zustand; }
    }

    public VideohubSnapshot CurrentSnapshot => Stand;

    /// <summary>
    /// Host, port and cancellation token are not used. The state always becomes Connected, and the
    /// task fails only when the snapshot has no Device, which can happen after Uebernehmen.
    /// </summary>
    public Task<VideohubDevice> ConnectAsync(string host, int port, CancellationToken abbruch = default)
    {
        VideohubSnapshot stand;
        lock (_schloss)
        {
            _zustand = new SwitcherConnectionState.Connected();
            stand = _stand;
        }
        // The state event is raised before the snapshot event.
        Updates?.Invoke(this, new VideohubClientEvent.ConnectionStateChanged(ConnectionState));
        Updates?.Invoke(this, new VideohubClientEvent.SnapshotChanged(stand));
        return stand.Device is { } gefunden
            ? Task.FromResult(gefunden)
            : Task.FromException<VideohubDevice>(
                VideohubClientException.ConnectionFailed("Dem Simulator fehlt ein Modell."));
    }

    public Task DisconnectAsync()
    {
        lock (_schloss) _zustand = new SwitcherConnectionState.Disconnected();
        Updates?.Invoke(this, new VideohubClientEvent.ConnectionStateChanged(ConnectionState));
        return Task.CompletedTask;
    }

    public Task SetInputLabelAsync(int index, string name)
    {
        // Pruefen returns true on failure. It checks the connection and the name before the port,
        // so an invalid name on an unknown port reports the name problem.
        if (Pruefen(name, out var sauber, out var fehler))
            return Task.FromException(fehler!);

        lock (_schloss)
        {
            if (!_stand.InputLabels.Any(e => e.Index == index))
                return Task.FromException(VideohubClientException.UnknownPort(index));
            _stand = _stand with
            {
                InputLabels = [.. _stand.InputLabels
                    .Select(e => e.Index == index ? e with { Label = sauber } : e)],
            };
        }
        Fertig();
        return Task.CompletedTask;
    }

    public Task SetOutputLabelAsync(int index, string name)
    {
        if (Pruefen(name, out var sauber, out var fehler))
            return Task.FromException(fehler!);

        lock (_schloss)
        {
            if (!_stand.OutputLabels.Any(a => a.Index == index))
                return Task.FromException(VideohubClientException.UnknownPort(index));
            _stand = _stand with
            {
                OutputLabels = [.. _stand.OutputLabels
                    .Select(a => a.Index == index ? a with { Label = sauber } : a)],
            };
        }
        Fertig();
        return Task.CompletedTask;
    }

    public Task SetRouteAsync(int output, int input)
    {
        // There is no label here, so the connection is checked directly instead of through
        // Pruefen.
        if (!ConnectionState.IstVerbunden)
            return Task.FromException(VideohubClientException.NotConnected());

        lock (_schloss)
        {
            if (!_stand.Routes.Any(w => w.Output == output))
                return Task.FromException(VideohubClientException.UnknownPort(output));
            // The valid range comes from Device.InputCount. With 12 inputs, 0 to 11 pass and 12
            // fails. Without a Device, every input is rejected.
            if (input < 0 || input >= (_stand.Device?.InputCount ?? 0))
                return Task.FromException(VideohubClientException.UnknownPort(input));
            _stand = _stand with
            {
                Routes = [.. _stand.Routes
                    .Select(w => w.Output == output ? w with { Input = input } : w)],
            };
        }
        Fertig();
        return Task.CompletedTask;
    }

    public Task SetLockAsync(int output, VideohubLockState state)
    {
        if (!ConnectionState.IstVerbunden)
            return Task.FromException(VideohubClientException.NotConnected());

        lock (_schloss)
        {
            // Whether the output exists is decided by Routes, not by Locks.
            if (!_stand.Routes.Any(w => w.Output == output))
                return Task.FromException(VideohubClientException.UnknownPort(output));
            // Copying the dictionary leaves the previous snapshot's Locks untouched. The indexer
            // adds the entry or replaces an existing one.
            var sperren = new Dictionary<int, VideohubLockState>(_stand.Locks) { [output] = state };
            _stand = _stand with { Locks = sperren };
        }
        Fertig();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns true when there is an error; fehler is then set and sauber stays null. On success
    /// sauber holds the validator's value, which is what gets stored rather than the raw name.
    /// </summary>
    private bool Pruefen(string name, out string sauber, out VideohubClientException? fehler)
    {
        sauber = null!;
        if (!ConnectionState.IstVerbunden) { fehler = VideohubClientException.NotConnected(); return true; }
        var (wert, problem) = VideohubLabelValidator.Validate(name);
        if (problem is not null) { fehler = VideohubClientException.InvalidLabel(problem); return true; }
        sauber = wert; fehler = null; return false;
    }

    /// <summary>
    /// Stand is read once, so Updates and BeiAenderung receive the same snapshot.
    /// </summary>
    private void Fertig()
    {
        var stand = Stand;
        Updates?.Invoke(this, new VideohubClientEvent.SnapshotChanged(stand));
        BeiAenderung?.Invoke(stand);
    }

    /// <summary>
    /// Nothing is held that needs releasing.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
