/*
 * Declares the contract for a video-switcher client. It covers connection, input names, aux
 * routing, macros, SuperSource layouts, media-pool stills, multiview windows, streaming and
 * recording. Every operation is asynchronous, and the Updates event carries AtemClientEvent values
 * to subscribers. The interface says nothing about how an implementation keeps state or orders
 * calls. ConnectionState exposes the current connection state as a SwitcherConnectionState.
 */
using System.Net.Sockets;
using System.Numerics;
using ATEMcontrol.Kern;
using ATEMcontrol.Kern.Modelle;
using ATEMcontrol.Kern.SuperSource;
namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Because the interface inherits IAsyncDisposable, callers can release a client with await using
/// instead of calling DisconnectAsync themselves.
/// </summary>
public interface IAtemClient : IAsyncDisposable
{
    SwitcherConnectionState ConnectionState { get; }
    event EventHandler<AtemClientEvent>? Updates;
    /// <summary>
    /// The token defaults to none, so a caller that passes nothing cannot cancel the connect
    /// attempt.
    /// </summary>
    Task<string> ConnectAsync(string host, CancellationToken abbruch = default);
    Task DisconnectAsync();
    Task<IReadOnlyList<SwitcherInput>> FetchInputsAsync();
    Task SetLongNameAsync(long inputId, string name);
    Task SetShortNameAsync(long inputId, string name);
    Task<int> ResetAllInputNamesAsync();
    Task<IReadOnlyList<SwitcherAuxOutput>> FetchAuxOutputsAsync();
    Task SetAuxSourceAsync(long auxId, long sourceId);
    Task<IReadOnlyList<SwitcherMacro>> FetchMacrosAsync();
    Task<MacroRunStatus> FetchMacroRunStatusAsync();
    Task RunMacroAsync(uint index);
    Task StopMacroAsync();
    Task SetMacroLoopAsync(bool loop);
    Task<IReadOnlyList<SuperSourceState>> FetchSuperSourcesAsync();
    /// <summary>
    /// superSourceIndex is zero-based, so 0 means the first SuperSource. A null fillInputId leaves
    /// the art fill as it is and only changes the boxes.
    /// </summary>
    Task ApplySuperSourceBoxesAsync(IReadOnlyList<SuperSourceBoxSpec> boxes, long? fillInputId, int superSourceIndex = 0);
    /// <summary>
    /// superSourceIndex defaults to 0, the same default as ApplySuperSourceBoxesAsync.
    /// </summary>
    Task SetSuperSourceArtAsync(long fillInputId, long cutInputId, bool foreground, bool preMultiplied, int superSourceIndex = 0);
    /// <summary>
    /// Unlike the two SuperSource methods above, superSourceIndex has no default here, so every
    /// caller must choose it explicitly.
    /// </summary>
    Task RecordSuperSourceMacroAsync(uint macroIndex, string name, string description, int superSourceIndex, IReadOnlyList<SuperSourceRecordingStep> steps);
    Task<MediaPoolInfo> FetchMediaPoolAsync();
    Task UploadStillAsync(int slotIndex, string name, StillBild bild);
    Task SetMediaPlayerStillAsync(int playerIndex, int slotIndex);
    Task<IReadOnlyList<MultiviewStand>> FetchMultiviewsAsync();
    Task SetMultiviewWindowSourceAsync(int multiviewIndex, int windowIndex, long inputId);
    Task SetMultiviewWindowOverlaysAsync(int multiviewIndex, int windowIndex, bool showSafeArea, bool showAudioMeter, bool showLabel);
    Task SetMultiviewStyleAsync(int multiviewIndex, Multiviewaufteilung aufteilung);
    Task SetMultiviewProgramPreviewSwappedAsync(int multiviewIndex, bool swapped);
    Task SetMultiviewWindowBorderAsync(int multiviewIndex, int windowIndex, bool visible);
    Task SetMultiviewWindowSafeAreaTypeAsync(int multiviewIndex, int windowIndex, Bildrandmarkierung markierung);
    Task SetMultiviewBorderColorAsync(int multiviewIndex, Randfarbe farbe);
    Task SetMultiviewAudioMeterOpacityAsync(int multiviewIndex, double opacity);
    /// <summary>
    /// Streaming and recording each follow the same shape: fetch settings, set settings, fetch
    /// status, then start and stop.
    /// </summary>
    Task<StreamingSettings> FetchStreamingSettingsAsync();
    Task SetStreamingSettingsAsync(StreamingSettings settings);
    Task<StreamingStatus> FetchStreamingStatusAsync();
    Task StartStreamingAsync();
    Task StopStreamingAsync();
    Task<RecordingSettings> FetchRecordingSettingsAsync();
    Task SetRecordingSettingsAsync(RecordingSettings settings);
    Task<RecordingStatus> FetchRecordingStatusAsync();
    Task StartRecordingAsync();
    Task StopRecordingAsync();
}
