/*
 * Keeps a panel's state only in memory behind the IPanelClient interface, as one PanelSnapshot
 * that is swapped whole under _schloss and never edited in place. Each change first checks the
 * connection state where required, builds a new snapshot from record copies inside the lock, and
 * then reports it through Fertig once the lock is released. Setters fail with NotConnected until
 * ConnectAsync has run, and fail again after DisconnectAsync. Errors come back as faulted tasks
 * rather than thrown exceptions.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ATEMcontrol.Kern.Modelle;
using ATEMcontrol.Kern.Panel;

namespace ATEMcontrol.Kern.Simulator;

/// Ein Bediengerät ohne Leitung: dieselbe Schnittstelle, der Stand lebt nur
/// im Speicher, und jede Änderung wird sofort gemeldet.
public sealed class SimuliertesPanel : IPanelClient, System.IAsyncDisposable
{
    /// <summary>
    /// Guards _stand and _zustand; no event is raised while it is held.
    /// </summary>
    private readonly object _schloss = new();
    private PanelSnapshot _stand;
    private SwitcherConnectionState _zustand = new SwitcherConnectionState.Disconnected();

    public event System.EventHandler<PanelClientEvent>? Updates;

    public SimuliertesPanel(PanelModell? modell = null) => _stand = LeererStand(modell ?? PanelModelle.Voreinstellung);

    /// Der Ausgangsstand eines Modells: alle Tasten ohne Belegung.
    public static PanelSnapshot LeererStand(PanelModell modell) => new()
    {
        Device = new PanelDevice
        {
            Model = modell.Name,
            Label = modell.Name,
            InputCount = modell.TastenZahl,
            InputsAcross = modell.TastenQuer,
            InputsDown = modell.TastenHoch,
            OutputCount = 0,
            OperationMode = "Videohub",
        },
        Buttons = [.. Enumerable.Range(0, modell.TastenZahl).Select(n => new PanelButton(n))],
        Settings = new PanelSettings
        {
            TakeMode = 0,
            Backlight = 100,
            DestinationBacklight = 100,
            ControlMode = "Videohub",
        },
    };

    /// Übernimmt einen gespeicherten Stand und meldet ihn.
    public void Uebernehmen(PanelSnapshot gespeichert)
    {
        // Takes the snapshot as given, with no connection check, and raises only Updates, not
        // BeiAenderung.
        lock (_schloss) { _stand = gespeichert; }
        Updates?.Invoke(this, new PanelClientEvent.SnapshotChanged(Stand));
    }

    /// Wechselt das Modell: die weiterbestehenden Tasten und die Einstellungen bleiben.
    public void ModellWechseln(PanelModell modell)
    {
        lock (_schloss)
        {
            var alt = _stand;
            var neu = LeererStand(modell);
            // Carries buttons over by Index: indexes the new model still has keep their old
            // assignment as a copy, new indexes start empty, and indexes beyond the new model are
            // dropped.
            var tasten = neu.Buttons.Select(t =>
            {
                var frueher = alt.Buttons.FirstOrDefault(f => f.Index == t.Index);
                return frueher is null ? t : frueher with { };
            }).ToList();
            // Device comes from the new model, while Settings stay from the old snapshot.
            _stand = neu with { Buttons = tasten, Settings = alt.Settings };
        }
        Fertig();
    }

    // ── IPanelClient ──

    public SwitcherConnectionState ConnectionState { get { lock (_schloss) return _zustand; } }
    public PanelSnapshot CurrentSnapshot => Stand;
    public PanelSnapshot Stand { get { lock (_schloss) return _stand; } }

    public System.Action<PanelSnapshot>? BeiAenderung { get; set; }

    /// „Verbinden" antwortet sofort mit dem vorgestellten Gerät.
    public Task<PanelDevice> ConnectAsync(string host, int port,
        CancellationToken abbruch = default)
    {
        PanelSnapshot stand;
        lock (_schloss)
        {
            _zustand = new SwitcherConnectionState.Connected();
            stand = _stand;
        }
        // Listeners see the connection change before the snapshot.
        Updates?.Invoke(this, new PanelClientEvent.ConnectionStateChanged(ConnectionState));
        Updates?.Invoke(this, new PanelClientEvent.SnapshotChanged(stand));
        // A snapshot without a Device, for example one passed to Uebernehmen, yields a
        // ConnectionFailed task, yet _zustand has already become Connected.
        return stand.Device is { } gerät
            ? Task.FromResult(gerät)
            : Task.FromException<PanelDevice>(PanelClientException.ConnectionFailed("Dem Simulator fehlt ein Modell."));
    }

    public Task DisconnectAsync()
    {
        lock (_schloss) { _zustand = new SwitcherConnectionState.Disconnected(); }
        Updates?.Invoke(this, new PanelClientEvent.ConnectionStateChanged(ConnectionState));
        return Task.CompletedTask;
    }

    public Task SetButtonKindAsync(int index, PanelButtonKind kind)
    {
        if (!ConnectionState.IstVerbunden) return Task.FromException(PanelClientException.NotConnected());
        lock (_schloss)
        {
            // Checking under the lock guarantees that the First call in MitTaste finds the button.
            if (_stand.Buttons.FirstOrDefault(t => t.Index == index) is null)
                return Task.FromException(PanelClientException.UnknownButton(index));
            // Other is refused with CommandRejected, and the state stays unchanged with no
            // notification.
            if (kind == PanelButtonKind.Other)
                return Task.FromException(PanelClientException.CommandRejected());
            _stand = MitTaste(index, t => t.Kind = kind);
        }
        Fertig();
        return Task.CompletedTask;
    }

    public Task SetButtonPortAsync(int index, PanelLevel level, int port)
    {
        if (!ConnectionState.IstVerbunden) return Task.FromException(PanelClientException.NotConnected());
        lock (_schloss)
        {
            if (_stand.Buttons.FirstOrDefault(t => t.Index == index) is null)
                return Task.FromException(PanelClientException.UnknownButton(index));
            _stand = MitTaste(index, t => { switch (level)
            {
                case PanelLevel.A: t.PortA = port; break;
                case PanelLevel.B: t.PortB = port; break;
                case PanelLevel.C: t.PortC = port; break;
                // Covers D and any other PanelLevel value.
                default: t.PortD = port; break;
            } });
        }
        Fertig();
        return Task.CompletedTask;
    }

    // Einstellungen gehen nur bei bestehender Verbindung.
    public Task SetTakeModeAsync(int value)
        => Einstellung(s => s with { TakeMode = value != 0 ? 1 : 0 });

    /// <summary>
    /// Clamps to 0..100, so 150 becomes 100 and -5 becomes 0; TakeMode above is reduced to 0 or 1
    /// the same way.
    /// </summary>
    public Task SetBacklightAsync(int value)
        => Einstellung(s => s with { Backlight = System.Math.Min(System.Math.Max(value, 0), 100) });

    public Task SetDestinationBacklightAsync(int value)
        => Einstellung(s => s with { DestinationBacklight = System.Math.Min(System.Math.Max(value, 0), 100) });

    private Task Einstellung(System.Func<PanelSettings, PanelSettings> aendern)
    {
        if (!ConnectionState.IstVerbunden) return Task.FromException(PanelClientException.NotConnected());
        // aendern runs inside the lock and must not call back into the panel.
        lock (_schloss) { _stand = _stand with { Settings = aendern(_stand.Settings) }; }
        Fertig();
        return Task.CompletedTask;
    }

    /// Die geänderte Tasteneinheit: nie das gespeicherte Stück selbst geändert.
    private PanelSnapshot MitTaste(int index, System.Action<PanelButton> aendern)
    {
        // Copies every button so that the change in aendern never reaches buttons held by
        // snapshots already given to listeners.
        var neu = _stand.Buttons.Select(t => t with { }).ToList();
        var taste = neu.First(t => t.Index == index);
        aendern(taste);
        return _stand with { Buttons = neu };
    }

    /// Meldet den geänderten Stand über das Ereignis und an BeiAenderung.
    private void Fertig()
    {
        // Reads the snapshot once, so Updates and BeiAenderung receive the same object even if
        // another thread changes the state meanwhile.
        var gemerkt = Stand;
        Updates?.Invoke(this, new PanelClientEvent.SnapshotChanged(gemerkt));
        BeiAenderung?.Invoke(gemerkt);
    }

    /// <summary>
    /// Holds no resources, so disposing does nothing.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
