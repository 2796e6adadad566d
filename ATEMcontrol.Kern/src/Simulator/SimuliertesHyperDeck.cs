/*
 * Simulates a HyperDeck-style recorder in memory behind IHyperDeckClient by holding one immutable
 * snapshot that state-changing calls replace under a single lock. The panel-side methods (model,
 * USB-C disk, slot, clips) edit the snapshot without checking the connection. The client commands
 * first check the connection and, for transport and format commands, remote enablement, and then
 * fail with protocol-style numbered errors. After a change, Fertig reads the snapshot back and
 * raises Updates and BeiAenderung outside the lock. Formatting requires PrepareFormatAsync to
 * issue a token before ConfirmFormatAsync accepts it.
 */
using ATEMcontrol.Kern.HyperDeck;
using ATEMcontrol.Kern.Modelle;

namespace ATEMcontrol.Kern.Simulator;

public sealed class SimuliertesHyperDeck : IHyperDeckClient, IAsyncDisposable
{
    /// <summary>
    /// Guards _zustand, _stand, _modell, _usbCBelegt and _formatToken; the events are always raised
    /// after it is released.
    /// </summary>
    private readonly object _schloss = new();
    private SwitcherConnectionState _zustand =
        new SwitcherConnectionState.Disconnected();
    /// <summary>
    /// Never mutated in place; each change builds a new record with a with expression, so a reader
    /// that takes the reference under the lock gets a consistent state.
    /// </summary>
    private HyperDeckSnapshot _stand;
    private HyperDeckModell _modell;
    private bool _usbCBelegt;
    /// <summary>
    /// The pending format token and the slot it was issued for; null when no format is prepared,
    /// and cleared both on disconnect and after a successful confirm.
    /// </summary>
    private (string Token, int Einschub)? _formatToken;

    public event EventHandler<HyperDeckClientEvent>? Updates;

    /// Wird bei jeder Standänderung aufgerufen — der Aufbau darüber
    /// mal' die Anzeige nach, genauso, wie er es an der Bahn macht.
    public Action<HyperDeckSnapshot>? BeiAenderung { get; set; }

    public SimuliertesHyperDeck(HyperDeckModell? modell = null)
    {
        // A null model falls back to the default model, so _modell is never null afterwards.
        _modell = modell ?? HyperDeckModelle.Voreinstellung;
        _stand = LeererStand(_modell, usbC: false);
    }

    /// Der Stand direkt aus einem Modell. Einschübe, noch leer, erste
    /// Karte eingebaut zum Ausprobieren.
    public static HyperDeckSnapshot LeererStand(HyperDeckModell modell, bool usbC)
    {
        // The USB-C flag only counts when the model has USB-C: with 2 built-in slots and USB-C,
        // usbC true gives 3 slots; on a model without it the result stays 2.
        int einschuebe = modell.Einschuebe + (usbC && modell.HatUsbC ? 1 : 0);
        var slots = new List<HyperDeckSlot>();
        // Math.Max guarantees at least slot 1, even for a model with zero slots, so the
        // transport's SlotId 1 always points at an existing slot.
        for (int nummer = 1; nummer <= Math.Max(einschuebe, 1); nummer++)
        {
            // Only slot 1 is mounted, with demo capacity and recording time; every further slot
            // starts empty.
            slots.Add(nummer == 1
                ? new HyperDeckSlot
                {
                    Id = 1, Status = "mounted",
                    VolumeName = modell.IstSsd(1) ? "SSD 1" : "Karte 1",
                    VideoFormat = "1080p25", RecordingTime = 3_600,
                    TotalSize = 500_000_000_000, RemainingSize = 250_000_000_000,
                }
                : new HyperDeckSlot { Id = nummer, Status = "empty" });
        }

        // Device.SlotCount uses the same Math.Max value, so it matches the length of the slot
        // list.
        return new HyperDeckSnapshot
        {
            Device = new HyperDeckDevice
            {
                Model = modell.Name, ProtocolVersion = "1.11",
                SoftwareVersion = "8.2", Name = modell.Name,
                SlotCount = Math.Max(einschuebe, 1),
            },
            Slots = slots,
            Transport = new HyperDeckTransport
            {
                Status = "preview", SlotId = 1,
                DisplayTimecode = "00:00:00:00", VideoFormat = "1080p25",
            },
            RemoteEnabled = true,
        };
    }

    // MARK: Studio-Panel

    public HyperDeckModell AktuellesModell { get { lock (_schloss) return _modell; } }
    public bool UsbCPlatte { get { lock (_schloss) return _usbCBelegt; } }

    /// Stellt einen fertigen Stand ein — noch offene Übertragungen
    /// bleiben, keine Platte wird angefasst.
    public void Uebernehmen(HyperDeckSnapshot gespeichert)
    {
        // Unlike Fertig, this raises only Updates and not BeiAenderung, and it leaves _modell and
        // _usbCBelegt unchanged, so AktuellesModell may not match the adopted snapshot.
        lock (_schloss) _stand = gespeichert;
        Updates?.Invoke(this, new HyperDeckClientEvent.SnapshotChanged(CurrentSnapshot));
    }

    public void ModellWechseln(HyperDeckModell neues)
    {
        lock (_schloss)
        {
            _modell = neues;
            // A model without USB-C clears the flag so the rebuilt state gets no extra slot; the
            // state is rebuilt from scratch, replacing the previous slots and transport.
            if (!neues.HatUsbC) _usbCBelegt = false;
            _stand = LeererStand(neues, _usbCBelegt);
        }
        Fertig();
    }

    /// Steckt die USB-C-Platte ein, und zieht sie wieder ab.
    public void UsbCPlatteSetzen(bool belegt)
    {
        lock (_schloss)
        {
            // On a model without USB-C the call does nothing and fires no event.
            if (!_modell.HatUsbC) return;
            _usbCBelegt = belegt;
            // The USB-C slot takes the id after the built-in slots, e.g. 2 built-in slots give id
            // 3.
            int nummer = _modell.Einschuebe + 1;
            // Removing that id first makes repeated plug-ins replace the slot instead of
            // duplicating it.
            var slots = _stand.Slots.Where(s => s.Id != nummer).ToList();
            if (belegt)
            {
                slots.Add(new HyperDeckSlot
                {
                    Id = nummer, Status = "mounted", VolumeName = "USB-C",
                    RecordingTime = 7_200,
                    TotalSize = 1_000_000_000_000, RemainingSize = 900_000_000_000,
                });
            }
            // The slot is appended at the end, so sorting restores ascending ids.
            slots.Sort((a, b) => a.Id.CompareTo(b.Id));

            var transport = _stand.Transport;
            // Unplugging the disk while its slot is active moves the transport back to slot 1,
            // which LeererStand always creates.
            if (!belegt && transport.SlotId == nummer) transport = transport with { SlotId = 1 };

            // A null Device stays null; otherwise SlotCount follows the new slot count.
            _stand = _stand with
            {
                Slots = slots,
                Transport = transport,
                Device = _stand.Device is { } d ? d with { SlotCount = slots.Count } : null,
            };
        }
        Fertig();
    }

    /// Legt einen schon fertigen Einschub auf — damit die Simulator-Seite
    /// den auch hinstellen kann, wenn der Studio-Schalter nicht mehr
    /// dranhängt, und die Seite ihn besitzt.
    public void EinschubSetzen(HyperDeckSlot einschub)
    {
        lock (_schloss)
        {
            // Only replaces a slot with a matching id: an unknown id is ignored without an event,
            // and no slot is ever added.
            if (_stand.Slots.All(s => s.Id != einschub.Id)) return;
            _stand = _stand with
            {
                Slots = _stand.Slots.Select(s => s.Id == einschub.Id ? einschub : s).ToList(),
            };
        }
        Fertig();
    }

    /// Trägt die Clips zur aufgelegten Platte ein — die Seite baut sie aus
    /// dem ATEM-Speicher.
    public void ClipsSetzen(IReadOnlyList<HyperDeckClip> clips)
    {
        // Replaces the whole clip list rather than merging into it.
        lock (_schloss) _stand = _stand with { Clips = clips };
        Fertig();
    }

    // MARK: IHyperDeckClient

    public SwitcherConnectionState ConnectionState
    {
        get { lock (_schloss) return _zustand; }
    }

    public HyperDeckSnapshot CurrentSnapshot
    {
        get { lock (_schloss) return _stand; }
    }

    /// <summary>
    /// Host, port and token are ignored and the state always becomes Connected; if the snapshot has
    /// no Device, the task faults but the state stays Connected.
    /// </summary>
    public Task<HyperDeckDevice> ConnectAsync(string host, int port, CancellationToken abbruch = default)
    {
        HyperDeckSnapshot stand;
        lock (_schloss)
        {
            _zustand = new SwitcherConnectionState.Connected();
            stand = _stand;
        }
        Updates?.Invoke(this, new HyperDeckClientEvent.ConnectionStateChanged(ConnectionState));
        Updates?.Invoke(this, new HyperDeckClientEvent.SnapshotChanged(stand));
        return stand.Device is { } gefunden
            ? Task.FromResult(gefunden)
            : Task.FromException<HyperDeckDevice>(HyperDeckClientException.ConnectionFailed("Dem Simulator fehlt ein Modell."));
    }

    public Task DisconnectAsync()
    {
        lock (_schloss)
        {
            _zustand = new SwitcherConnectionState.Disconnected();
            // Dropping the token means a prepared format must be prepared again after
            // reconnecting.
            _formatToken = null;
        }
        Updates?.Invoke(this, new HyperDeckClientEvent.ConnectionStateChanged(ConnectionState));
        return Task.CompletedTask;
    }

    public Task RefreshAsync()
    {
        // Only the connection is checked here, so refresh and SetRemoteEnabledAsync still work
        // while remote control is off, which is how it can be turned back on.
        if (Verbunden() is { } fehler) return Task.FromException(fehler);
        Updates?.Invoke(this, new HyperDeckClientEvent.SnapshotChanged(CurrentSnapshot));
        return Task.CompletedTask;
    }

    public Task SetRemoteEnabledAsync(bool enabled)
    {
        if (Verbunden() is { } fehler) return Task.FromException(fehler);
        lock (_schloss) _stand = _stand with { RemoteEnabled = enabled };
        Fertig();
        return Task.CompletedTask;
    }

    public Task PlayAsync(int? clipId = null, bool? loop = null, bool? singleClip = null)
    {
        if (Fernsteuerung() is { } fehler) return Task.FromException(fehler);
        lock (_schloss)
        {
            var transport = _stand.Transport;
            // The clip is validated before the disk, so an unknown clip reports 112 even with no
            // disk; an early return inside the lock changes nothing and fires no event.
            if (clipId is { } nummer)
            {
                if (_stand.Clips.All(c => c.Id != nummer))
                    return Task.FromException(Fehler(112, "clip not found"));
                transport = transport with { ClipId = nummer };
            }
            if (_stand.ActiveSlot is not { IsMounted: true })
                return Task.FromException(Fehler(105, "no disk"));
            transport = transport with { Status = "play" };
            // A null loop or singleClip keeps the previous setting.
            if (loop is { } wiederholen) transport = transport with { Loop = wiederholen };
            if (singleClip is { } einzeln) transport = transport with { SingleClip = einzeln };
            _stand = _stand with { Transport = transport };
        }
        Fertig();
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        if (Fernsteuerung() is { } fehler) return Task.FromException(fehler);
        lock (_schloss) _stand = _stand with { Transport = _stand.Transport with { Status = "stopped" } };
        Fertig();
        return Task.CompletedTask;
    }

    public Task GotoClipAsync(int clipId)
    {
        if (Fernsteuerung() is { } fehler) return Task.FromException(fehler);
        lock (_schloss)
        {
            // Jumping to a clip stops the transport and shows the clip's start timecode, or zeros
            // if that timecode is empty.
            if (_stand.Clips.FirstOrDefault(c => c.Id == clipId) is not { } clip)
                return Task.FromException(Fehler(112, "clip not found"));
            _stand = _stand with
            {
                Transport = _stand.Transport with
                {
                    ClipId = clipId,
                    DisplayTimecode = clip.StartTimecode.Length > 0 ? clip.StartTimecode : "00:00:00:00",
                    Status = "stopped",
                },
            };
        }
        Fertig();
        return Task.CompletedTask;
    }

    public Task RecordAsync(string? name = null)
    {
        if (Fernsteuerung() is { } fehler) return Task.FromException(fehler);
        lock (_schloss)
        {
            // The checks run in order: no mounted disk gives 105, a blocked slot gives 106, and no
            // recording time gives 104.
            if (_stand.ActiveSlot is not { } slot || !slot.IsMounted)
                return Task.FromException(Fehler(105, "no disk"));
            if (slot.Blocked) return Task.FromException(Fehler(106, "disk error"));
            if (slot.RecordingTime <= 0) return Task.FromException(Fehler(104, "disk full"));
            var clips = _stand.Clips.ToList();
            if (!string.IsNullOrEmpty(name))
            {
                // With 3 existing clips the new id is 4 and the name ends in _0004.mov; without a
                // name no clip is added but the status still becomes record.
                int nummer = clips.Count + 1;
                clips.Add(new HyperDeckClip
                {
                    Id = nummer,
                    Name = $"{HyperDeckDateiname.Sauber(name)}_{nummer:D4}.mov",
                    StartTimecode = "00:00:00:00",
                    DurationTimecode = "00:00:00:00",
                });
            }
            _stand = _stand with
            {
                Transport = _stand.Transport with { Status = "record" },
                Clips = clips,
            };
        }
        Fertig();
        return Task.CompletedTask;
    }

    public Task SelectSlotAsync(int slotId)
    {
        if (Fernsteuerung() is { } fehler) return Task.FromException(fehler);
        lock (_schloss)
        {
            // Only a mounted slot can be selected; selecting an empty or unknown slot gives 105.
            if (_stand.Slots.FirstOrDefault(s => s.Id == slotId) is not { IsMounted: true })
                return Task.FromException(Fehler(105, "no disk"));
            _stand = _stand with { Transport = _stand.Transport with { SlotId = slotId } };
        }
        Fertig();
        return Task.CompletedTask;
    }

    public Task IdentifyAsync(bool enabled)
    {
        // Only checks the preconditions and changes no state.
        if (Fernsteuerung() is { } fehler) return Task.FromException(fehler);
        return Task.CompletedTask;
    }

    public Task<string> PrepareFormatAsync(int slotId, HyperDeckFileSystem fileSystem, string volumeName)
    {
        if (Fernsteuerung() is { } fehler) return Task.FromException<string>(fehler);
        lock (_schloss)
        {
            if (_stand.Slots.FirstOrDefault(s => s.Id == slotId) is not { IsMounted: true })
                return Task.FromException<string>(Fehler(105, "no disk"));
            // The token is 8 hex characters from a new GUID; preparing again overwrites any
            // earlier token and slot.
            string token = Guid.NewGuid().ToString("N")[..8];
            _formatToken = (token, slotId);
            return Task.FromResult(token);
        }
    }

    public Task ConfirmFormatAsync(string token)
    {
        if (Fernsteuerung() is { } fehler) return Task.FromException(fehler);
        lock (_schloss)
        {
            // A missing prepare reports 162 before a token mismatch reports 161.
            if (_formatToken is not { } laufend)
                return Task.FromException(Fehler(162, "format not prepared"));
            if (laufend.Token != token) return Task.FromException(Fehler(161, "invalid token"));
            if (_stand.Slots.FirstOrDefault(s => s.Id == laufend.Einschub) is not { } einschub)
                return Task.FromException(Fehler(105, "no disk"));

            // Copies the dictionary so the previous snapshot's disk contents stay untouched, then
            // empties the entry for the formatted slot.
            var frisch = new Dictionary<int, IReadOnlyList<HyperDeckDiskEntry>>(_stand.DiskContents)
            {
                [laufend.Einschub] = [],
            };
            // Restores the slot's free space to its total size and sets its recording time to
            // 7200, while the clip list is emptied whatever slot was formatted.
            _stand = _stand with
            {
                Slots = _stand.Slots.Select(s => s.Id == einschub.Id
                    ? s with { RemainingSize = s.TotalSize, RecordingTime = 7_200 }
                    : s).ToList(),
                Clips = [],
                DiskContents = frisch,
            };
            // Clearing the token makes it single-use; a second confirm gets 162.
            _formatToken = null;
        }
        Fertig();
        return Task.CompletedTask;
    }

    // MARK: Helfer

    private static HyperDeckClientException Fehler(int nummer, string text) =>
        HyperDeckClientException.Aus(new HyperDeckResponse(nummer, text, []));

    private HyperDeckClientException? Verbunden() =>
        ConnectionState.IstVerbunden ? null : HyperDeckClientException.NotConnected();

    /// <summary>
    /// The connection is checked first, so a disconnected simulator reports not-connected rather
    /// than 111.
    /// </summary>
    private HyperDeckClientException? Fernsteuerung()
    {
        if (Verbunden() is { } fehler) return fehler;
        return CurrentSnapshot.RemoteEnabled ? null : Fehler(111, "remote control disabled");
    }

    /// <summary>
    /// Reads the snapshot again after the caller's lock is released and hands the same instance to
    /// Updates and then to BeiAenderung.
    /// </summary>
    private void Fertig()
    {
        var stand = CurrentSnapshot;
        Updates?.Invoke(this, new HyperDeckClientEvent.SnapshotChanged(stand));
        BeiAenderung?.Invoke(stand);
    }

    /// <summary>
    /// Nothing to release; disposal completes immediately.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
