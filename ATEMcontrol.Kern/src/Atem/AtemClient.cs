using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using ATEMcontrol.Kern;
using ATEMcontrol.Kern.Modelle;
using ATEMcontrol.Kern.SuperSource;
namespace ATEMcontrol.Kern.Atem;

#region BMDSwitcherAPI COM

/// <summary>
/// The COM interop declarations have to match the native vtable: methods are called by slot
/// position, so the members of each interface must stay in this exact order. Inserting, removing or
/// reordering one shifts every later slot and calls the wrong native method without any error.
/// </summary>
[ComImport]
[Guid("1EE9AE7F-8B15-4952-B2C2-BED98D553D09")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcher
{
    /// <summary>
    /// PreserveSig makes each method return the raw HRESULT instead of throwing, so every caller
    /// has to check the result itself; a negative value means failure and the out values are then
    /// not reliable.
    /// </summary>
    [PreserveSig] int GetProductName([MarshalAs(UnmanagedType.BStr)] out string productName);
    [PreserveSig] int GetVideoMode(out uint videoMode);
    [PreserveSig] int SetVideoMode(uint videoMode);
    [PreserveSig] int DoesSupportVideoMode(uint videoMode, [MarshalAs(UnmanagedType.Bool)] out bool supported);
    [PreserveSig] int DoesVideoModeChangeRequireReconfiguration(uint videoMode, [MarshalAs(UnmanagedType.Bool)] out bool required);
    [PreserveSig] int GetMethodForDownConvertedSD(out uint method);
    [PreserveSig] int SetMethodForDownConvertedSD(uint method);
    [PreserveSig] int GetDownConvertedHDVideoMode(uint coreVideoMode, out uint downConvertedHDVideoMode);
    [PreserveSig] int SetDownConvertedHDVideoMode(uint coreVideoMode, uint downConvertedHDVideoMode);
    [PreserveSig] int DoesSupportDownConvertedHDVideoMode(uint coreVideoMode, uint downConvertedHDVideoMode, [MarshalAs(UnmanagedType.Bool)] out bool supported);
    [PreserveSig] int GetMultiViewVideoMode(uint coreVideoMode, out uint multiviewVideoMode);
    [PreserveSig] int SetMultiViewVideoMode(uint coreVideoMode, uint multiviewVideoMode);
    [PreserveSig] int DoesSupportMultiViewVideoMode(uint coreVideoMode, uint multiviewVideoMode, [MarshalAs(UnmanagedType.Bool)] out bool supported);
    [PreserveSig] int Get3GSDIOutputLevel(out uint outputLevel);
    [PreserveSig] int Set3GSDIOutputLevel(uint outputLevel);
    [PreserveSig] int GetPowerStatus(out uint powerStatus);
    /// <summary>
    /// The time code parts arrive as separate bytes; dropFrame is reported on read only, and the
    /// setter takes no such flag.
    /// </summary>
    [PreserveSig] int GetTimeCode(out byte hours, out byte minutes, out byte seconds, out byte frames, [MarshalAs(UnmanagedType.Bool)] out bool dropFrame);
    [PreserveSig] int SetTimeCode(byte hours, byte minutes, byte seconds, byte frames);
    [PreserveSig] int RequestTimeCode();
    [PreserveSig] int GetTimeCodeLocked([MarshalAs(UnmanagedType.Bool)] out bool timeCodeLocked);
    [PreserveSig] int GetTimeCodeExternal([MarshalAs(UnmanagedType.Bool)] out bool timeCodeExternal);
    [PreserveSig] int GetTimeCodeMode(out uint timeCodeMode);
    [PreserveSig] int SetTimeCodeMode(uint timeCodeMode);
    [PreserveSig] int GetAreOutputsConfigurable([MarshalAs(UnmanagedType.Bool)] out bool configurable);
    [PreserveSig] int GetSuperSourceCascade([MarshalAs(UnmanagedType.Bool)] out bool cascade);
    [PreserveSig] int SetSuperSourceCascade([MarshalAs(UnmanagedType.Bool)] bool cascade);
    [PreserveSig] int SuspendStreaming(uint durationMs);
    [PreserveSig] int AllowStreamingToResume();
    [PreserveSig] int DoesSupportAutoVideoMode([MarshalAs(UnmanagedType.Bool)] out bool supported);
    [PreserveSig] int GetAutoVideoMode([MarshalAs(UnmanagedType.Bool)] out bool enabled);
    [PreserveSig] int GetAutoVideoModeDetected([MarshalAs(UnmanagedType.Bool)] out bool detected);
    [PreserveSig] int SetAutoVideoMode([MarshalAs(UnmanagedType.Bool)] bool enabled);
    /// <summary>
    /// The iterator comes back as a raw interface pointer for the requested IID. The caller must
    /// cast it to the matching interface and release the reference it owns.
    /// </summary>
    [PreserveSig] int CreateIterator(ref Guid iid, out nint ppv);
    /// <summary>
    /// The callback is passed as a raw pointer, so the managed object behind it must stay alive and
    /// be removed with RemoveCallback before it is released, or the switcher may call into freed
    /// memory.
    /// </summary>
    [PreserveSig] int AddCallback(nint callback);
    [PreserveSig] int RemoveCallback(nint callback);
}

[ComImport]
[Guid("1A031A26-3E3B-49D5-BB16-0FD78E22BCE4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherDiscovery
{
    /// <summary>
    /// On failure, switcherDevice is not usable and failReason carries the cause; check the HRESULT
    /// before touching the device.
    /// </summary>
    [PreserveSig] int ConnectTo([MarshalAs(UnmanagedType.BStr)] string deviceAddress, [MarshalAs(UnmanagedType.Interface)] out IBMDSwitcher switcherDevice, out uint failReason);
}

[ComImport]
[Guid("35A1F6A6-D317-4F89-A565-0F0BD414CF77")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBMDSwitcherFrame
{
    [PreserveSig] int GetWidth();
    [PreserveSig] int GetHeight();
    [PreserveSig] int GetRowBytes();
    [PreserveSig] uint GetPixelFormat();
    /// <summary>
    /// The buffer belongs to the frame and is valid only while the frame is referenced. Its size is
    /// GetRowBytes times GetHeight, so a row may be wider than GetWidth times the pixel size.
    /// </summary>
    [PreserveSig] int GetBytes(out nint buffer);
}

[ComImport]
[Guid("5EA5F512-4E54-4595-9853-BA1FCA71CDAF")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherInputIterator
{
    /// <summary>
    /// Next hands out inputs one at a time; a non-success HRESULT or a null input ends the loop.
    /// </summary>
    [PreserveSig] int Next([MarshalAs(UnmanagedType.Interface)] out IBMDSwitcherInput input);
    [PreserveSig] int GetById(long inputId, [MarshalAs(UnmanagedType.Interface)] out IBMDSwitcherInput input);
}

[ComImport]
[Guid("52C745A8-89B1-449A-A149-C43F5108DAE7")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherInputAux
{
    [PreserveSig] int GetInputSource(out long input);
    [PreserveSig] int SetInputSource(long input);
    /// <summary>
    /// The mask lists which kinds of source the aux may take; SetInputSource with an ID outside it
    /// is expected to fail.
    /// </summary>
    [PreserveSig] int GetInputAvailabilityMask(out uint availabilityMask);
    [PreserveSig] int AddCallback(nint callback);
    [PreserveSig] int RemoveCallback(nint callback);
}

[ComImport]
[Guid("E2B5A31D-95A9-421E-A805-F73ACDC1364A")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherInput
{
    [PreserveSig] int GetPortType(out uint type);
    [PreserveSig] int GetInputAvailability(out uint availability);
    [PreserveSig] int SetShortName([MarshalAs(UnmanagedType.BStr)] string name);
    [PreserveSig] int GetShortName([MarshalAs(UnmanagedType.BStr)] out string name);
    [PreserveSig] int SetLongName([MarshalAs(UnmanagedType.BStr)] string name);
    [PreserveSig] int GetLongName([MarshalAs(UnmanagedType.BStr)] out string name);
    [PreserveSig] int AreNamesDefault([MarshalAs(UnmanagedType.Bool)] out bool isDefault);
    [PreserveSig] int ResetNames();
    [PreserveSig] int IsProgramTallied([MarshalAs(UnmanagedType.Bool)] out bool isTallied);
    [PreserveSig] int IsPreviewTallied([MarshalAs(UnmanagedType.Bool)] out bool isTallied);
    [PreserveSig] int GetAvailableExternalPortTypes(out uint types);
    [PreserveSig] int SetCurrentExternalPortType(uint value);
    [PreserveSig] int GetCurrentExternalPortType(out uint value);
    [PreserveSig] int SetCameraModel(uint cameraId);
    [PreserveSig] int GetCameraModel(out uint cameraId);
    [PreserveSig] int DoesSupportCameraModel([MarshalAs(UnmanagedType.Bool)] out bool doesSupportCameraModel);
    [PreserveSig] int GetInputId(out long inputId);
    [PreserveSig] int AddCallback(nint callback);
    [PreserveSig] int RemoveCallback(nint callback);
}

[ComImport]
[Guid("2E23E657-A7F0-4C4A-BCBE-4B8D3DD061AC")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherMacroControl
{
    [PreserveSig] int Run(uint index);
    [PreserveSig] int GetLoop([MarshalAs(UnmanagedType.Bool)] out bool loop);
    [PreserveSig] int SetLoop([MarshalAs(UnmanagedType.Bool)] bool loop);
    [PreserveSig] int ResumeRunning();
    [PreserveSig] int StopRunning();
    [PreserveSig] int Record(uint index, [MarshalAs(UnmanagedType.BStr)] string name, [MarshalAs(UnmanagedType.BStr)] string description);
    [PreserveSig] int RecordUserWait();
    /// <summary>
    /// The pause is counted in frames, so its length in seconds depends on the current video mode.
    /// </summary>
    [PreserveSig] int RecordPause(uint frames);
    [PreserveSig] int StopRecording();
    /// <summary>
    /// The loop flag and index are only meaningful while the status shows a macro running.
    /// </summary>
    [PreserveSig] int GetRunStatus(out uint status, [MarshalAs(UnmanagedType.Bool)] out bool loop, out uint index);
    [PreserveSig] int GetRecordStatus(out uint status, out uint index);
    [PreserveSig] int AddCallback(nint callback);
    [PreserveSig] int RemoveCallback(nint callback);
}

[ComImport]
[Guid("B97A1B97-69D0-457B-9580-92CCFE89FA4F")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherInputSuperSource
{
    [PreserveSig] int GetInputCut(out long input);
    [PreserveSig] int SetInputCut(long input);
    [PreserveSig] int GetInputFill(out long input);
    [PreserveSig] int SetInputFill(long input);
    [PreserveSig] int GetCutInputAvailabilityMask(out uint mask);
    [PreserveSig] int GetFillInputAvailabilityMask(out uint mask);
    [PreserveSig] int GetArtOption(out uint artOption);
    [PreserveSig] int SetArtOption(uint artOption);
    [PreserveSig] int GetPreMultiplied([MarshalAs(UnmanagedType.Bool)] out bool preMultiplied);
    [PreserveSig] int SetPreMultiplied([MarshalAs(UnmanagedType.Bool)] bool preMultiplied);
    [PreserveSig] int GetClip(out double clip);
    [PreserveSig] int SetClip(double clip);
    [PreserveSig] int GetGain(out double gain);
    [PreserveSig] int SetGain(double gain);
    [PreserveSig] int GetInverse([MarshalAs(UnmanagedType.Bool)] out bool inverse);
    [PreserveSig] int SetInverse([MarshalAs(UnmanagedType.Bool)] bool inverse);
    [PreserveSig] int SupportsBorder([MarshalAs(UnmanagedType.Bool)] out bool supportsBorder);
    [PreserveSig] int AddCallback(nint callback);
    [PreserveSig] int RemoveCallback(nint callback);
    [PreserveSig] int CreateIterator(ref Guid iid, out nint ppv);
}

/// <summary>
/// This interface is implemented on the managed side and handed to the switcher, so it is
/// ComVisible and has no ComImport. Obtained is called back from native code and should return an
/// HRESULT rather than throw.
/// </summary>
[Guid("56663D7A-85A8-4DA0-9B13-2A52D3C7740C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
public interface IBMDSwitcherLockCallback
{
    [PreserveSig] int Obtained();
}

// ───────────────────────── Added declarations: macro pool, media pool, stills, media players,
// multiview, SuperSource boxes, streaming, recording ─────────────────────────
//
// NOTE: the native vtable order of the interfaces below is NOT known here. Their members are
// listed only as far as this project's callers use them, in the signatures those callers use,
// and the order is a guess; it is enough to compile but not proven against the native SDK. Do not
// rely on these declarations at runtime until the order and the full member lists have been
// checked. For the same reason none of the interface ids below is known here: each ComImport
// interface carries a PLACEHOLDER Guid (00000000-0000-0000-0000-0000000000xx), which is NOT the
// real interface id. With a placeholder id, QueryInterface and CreateIterator simply fail, so the
// callers report the feature as unavailable or the step as failed. The callback interfaces, which
// are implemented on the managed side and are not ComImport, carry no Guid attribute at all (it
// is not needed to compile them); the runtime then generates an id, which will not match the
// SDK's either.

/// <summary>
/// Macro slots of the switcher. Obtained by casting the switcher object itself.
/// </summary>
// Interface id unknown here; the Guid is a placeholder, not the real id.
[ComImport]
[Guid("00000000-0000-0000-0000-000000000001")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherMacroPool
{
    [PreserveSig] int GetMaxCount(out uint maxCount);
    [PreserveSig] int IsValid(uint index, [MarshalAs(UnmanagedType.Bool)] out bool valid);
    [PreserveSig] int GetName(uint index, [MarshalAs(UnmanagedType.BStr)] out string name);
    [PreserveSig] int GetDescription(uint index, [MarshalAs(UnmanagedType.BStr)] out string description);
    [PreserveSig] int HasUnsupportedOps(uint index, [MarshalAs(UnmanagedType.Bool)] out bool hasUnsupportedOps);
}

/// <summary>
/// Media pool of the switcher. Obtained by casting the switcher object itself.
/// </summary>
// Interface id unknown here; the Guid is a placeholder, not the real id.
[ComImport]
[Guid("00000000-0000-0000-0000-000000000002")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherMediaPool
{
    /// <summary>
    /// The caller owns the returned stills object and must release it.
    /// </summary>
    [PreserveSig] int GetStills([MarshalAs(UnmanagedType.Interface)] out IBMDSwitcherStills stills);
    /// <summary>
    /// Creates an empty frame of the given pixel format (a FourCC) and size, to be filled through
    /// IBMDSwitcherFrame.GetBytes and handed to IBMDSwitcherStills.Upload.
    /// </summary>
    [PreserveSig] int CreateFrame(uint pixelFormat, uint width, uint height, [MarshalAs(UnmanagedType.Interface)] out IBMDSwitcherFrame frame);
}

/// <summary>
/// The still slots of the media pool.
/// </summary>
// Interface id unknown here; the Guid is a placeholder, not the real id.
[ComImport]
[Guid("00000000-0000-0000-0000-000000000003")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherStills
{
    [PreserveSig] int GetCount(out uint count);
    [PreserveSig] int IsValid(uint index, [MarshalAs(UnmanagedType.Bool)] out bool valid);
    [PreserveSig] int GetName(uint index, [MarshalAs(UnmanagedType.BStr)] out string name);
    /// <summary>
    /// Lock only requests the pool; the lock is held once the callback's Obtained is called. Every
    /// successful Lock must be matched by Unlock with the same callback.
    /// </summary>
    [PreserveSig] int Lock([MarshalAs(UnmanagedType.Interface)] IBMDSwitcherLockCallback callback);
    [PreserveSig] int Unlock([MarshalAs(UnmanagedType.Interface)] IBMDSwitcherLockCallback callback);
    /// <summary>
    /// Upload only starts the transfer; its outcome arrives later through the stills callback.
    /// </summary>
    [PreserveSig] int Upload(uint index, [MarshalAs(UnmanagedType.BStr)] string name, [MarshalAs(UnmanagedType.Interface)] IBMDSwitcherFrame frame);
    [PreserveSig] int AddCallback([MarshalAs(UnmanagedType.Interface)] IBMDSwitcherStillsCallback callback);
    [PreserveSig] int RemoveCallback([MarshalAs(UnmanagedType.Interface)] IBMDSwitcherStillsCallback callback);
}

/// <summary>
/// Implemented on the managed side (UebertragungsRueckruf) and handed to the stills object, so it
/// is ComVisible and has no ComImport. eventType is a FourCC; frame may be null.
/// </summary>
// Interface id unknown here; no Guid attribute is given (not needed to compile a non-ComImport
// interface), so the runtime generates one, which is not the real id.
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
public interface IBMDSwitcherStillsCallback
{
    [PreserveSig] int Notify(uint eventType, [MarshalAs(UnmanagedType.Interface)] IBMDSwitcherFrame? frame, int index);
}

// Interface id unknown here; the Guid is a placeholder, not the real id.
[ComImport]
[Guid("00000000-0000-0000-0000-000000000004")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherMediaPlayerIterator
{
    /// <summary>
    /// Next hands out media players one at a time; a non-success HRESULT or a null player ends the
    /// loop.
    /// </summary>
    [PreserveSig] int Next([MarshalAs(UnmanagedType.Interface)] out IBMDSwitcherMediaPlayer mediaPlayer);
}

// Interface id unknown here; the Guid is a placeholder, not the real id.
[ComImport]
[Guid("00000000-0000-0000-0000-000000000005")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherMediaPlayer
{
    /// <summary>
    /// sourceType is a FourCC (still or clip); index is the slot within that kind of source.
    /// </summary>
    [PreserveSig] int SetSource(uint sourceType, uint index);
}

// Interface id unknown here; the Guid is a placeholder, not the real id.
[ComImport]
[Guid("00000000-0000-0000-0000-000000000006")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherMultiViewIterator
{
    [PreserveSig] int Next([MarshalAs(UnmanagedType.Interface)] out IBMDSwitcherMultiView multiView);
}

/// <summary>
/// One multiview output. The per-window members take the zero-based window number.
/// </summary>
// Interface id unknown here; the Guid is a placeholder, not the real id.
[ComImport]
[Guid("00000000-0000-0000-0000-000000000007")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherMultiView
{
    /// <summary>
    /// The layout is a bit mask with one bit per quarter (see Multiviewaufteilung).
    /// </summary>
    [PreserveSig] int GetLayout(out uint layout);
    [PreserveSig] int SetLayout(uint layout);
    [PreserveSig] int CanChangeLayout([MarshalAs(UnmanagedType.Bool)] out bool canChangeLayout);
    [PreserveSig] int SupportsQuadrantLayout([MarshalAs(UnmanagedType.Bool)] out bool supportsQuadrantLayout);
    [PreserveSig] int GetWindowCount(out uint windowCount);
    [PreserveSig] int GetWindowInput(uint window, out long input);
    [PreserveSig] int SetWindowInput(uint window, long input);
    [PreserveSig] int SupportsVuMeters([MarshalAs(UnmanagedType.Bool)] out bool supportsVuMeters);
    [PreserveSig] int CurrentInputSupportsVuMeter(uint window, [MarshalAs(UnmanagedType.Bool)] out bool supportsVuMeter);
    [PreserveSig] int GetVuMeterEnabled(uint window, [MarshalAs(UnmanagedType.Bool)] out bool enabled);
    [PreserveSig] int SetVuMeterEnabled(uint window, [MarshalAs(UnmanagedType.Bool)] bool enabled);
    [PreserveSig] int CanAdjustVuMeterOpacity([MarshalAs(UnmanagedType.Bool)] out bool canAdjustVuMeterOpacity);
    [PreserveSig] int GetVuMeterOpacity(out double opacity);
    [PreserveSig] int SetVuMeterOpacity(double opacity);
    [PreserveSig] int SupportsProgramPreviewSwap([MarshalAs(UnmanagedType.Bool)] out bool supportsProgramPreviewSwap);
    [PreserveSig] int GetProgramPreviewSwapped([MarshalAs(UnmanagedType.Bool)] out bool swapped);
    [PreserveSig] int SetProgramPreviewSwapped([MarshalAs(UnmanagedType.Bool)] bool swapped);
    [PreserveSig] int CanToggleSafeAreaEnabled([MarshalAs(UnmanagedType.Bool)] out bool canToggleSafeAreaEnabled);
    [PreserveSig] int CurrentInputSupportsSafeArea(uint window, [MarshalAs(UnmanagedType.Bool)] out bool supportsSafeArea);
    [PreserveSig] int GetSafeAreaEnabled(uint window, [MarshalAs(UnmanagedType.Bool)] out bool enabled);
    [PreserveSig] int SetSafeAreaEnabled(uint window, [MarshalAs(UnmanagedType.Bool)] bool enabled);
}

/// <summary>
/// The newer multiview extension (labels, borders, safe-area types). It is a separate interface
/// obtained by casting an IBMDSwitcherMultiView; devices or SDKs without it leave the cast null.
/// </summary>
// Interface id unknown here; the Guid is a placeholder, not the real id.
[ComImport]
[Guid("00000000-0000-0000-0000-000000000008")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherMultiViewAb94
{
    [PreserveSig] int CanChangeOverlayProperties([MarshalAs(UnmanagedType.Bool)] out bool canChangeOverlayProperties);
    [PreserveSig] int GetLabelVisible(uint window, [MarshalAs(UnmanagedType.Bool)] out bool visible);
    [PreserveSig] int SetLabelVisible(uint window, [MarshalAs(UnmanagedType.Bool)] bool visible);
    [PreserveSig] int GetBorderVisible(uint window, [MarshalAs(UnmanagedType.Bool)] out bool visible);
    [PreserveSig] int SetBorderVisible(uint window, [MarshalAs(UnmanagedType.Bool)] bool visible);
    /// <summary>
    /// Colour parts are doubles (see Randfarbe); no range is enforced on the managed side.
    /// </summary>
    [PreserveSig] int GetBorderColor(out double red, out double green, out double blue, out double alpha);
    [PreserveSig] int SetBorderColor(double red, double green, double blue, double alpha);
    /// <summary>
    /// A bit mask of the safe-area types the device offers (see Bildrandmarkierung).
    /// </summary>
    [PreserveSig] int GetSupportedSafeAreaTypes(out uint types);
    [PreserveSig] int GetSafeAreaType(uint window, out uint type);
    [PreserveSig] int SetSafeAreaType(uint window, uint type);
}

/// <summary>
/// Created through IBMDSwitcherInputSuperSource.CreateIterator.
/// </summary>
// Interface id unknown here; the Guid is a placeholder, not the real id.
[ComImport]
[Guid("00000000-0000-0000-0000-000000000009")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherSuperSourceBoxIterator
{
    [PreserveSig] int Next([MarshalAs(UnmanagedType.Interface)] out IBMDSwitcherSuperSourceBox superSourceBox);
}

/// <summary>
/// One SuperSource box: on/off, source, position, size and crop.
/// </summary>
// Interface id unknown here; the Guid is a placeholder, not the real id.
[ComImport]
[Guid("00000000-0000-0000-0000-00000000000A")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherSuperSourceBox
{
    [PreserveSig] int GetEnabled([MarshalAs(UnmanagedType.Bool)] out bool enabled);
    [PreserveSig] int SetEnabled([MarshalAs(UnmanagedType.Bool)] bool enabled);
    [PreserveSig] int GetInputSource(out long input);
    [PreserveSig] int SetInputSource(long input);
    [PreserveSig] int GetPositionX(out double positionX);
    [PreserveSig] int SetPositionX(double positionX);
    [PreserveSig] int GetPositionY(out double positionY);
    [PreserveSig] int SetPositionY(double positionY);
    [PreserveSig] int GetSize(out double size);
    [PreserveSig] int SetSize(double size);
    [PreserveSig] int GetCropped([MarshalAs(UnmanagedType.Bool)] out bool cropped);
    [PreserveSig] int SetCropped([MarshalAs(UnmanagedType.Bool)] bool cropped);
    [PreserveSig] int GetCropTop(out double top);
    [PreserveSig] int SetCropTop(double top);
    [PreserveSig] int GetCropBottom(out double bottom);
    [PreserveSig] int SetCropBottom(double bottom);
    [PreserveSig] int GetCropLeft(out double left);
    [PreserveSig] int SetCropLeft(double left);
    [PreserveSig] int GetCropRight(out double right);
    [PreserveSig] int SetCropRight(double right);
}

/// <summary>
/// Streaming output of the switcher. Obtained by casting the switcher object itself; devices
/// without streaming leave the cast null. States, errors and events are FourCC values (see
/// StreamAufnahmeWerte).
/// </summary>
// Interface id unknown here; the Guid is a placeholder, not the real id.
[ComImport]
[Guid("00000000-0000-0000-0000-00000000000B")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherStreamRTMP
{
    [PreserveSig] int StartStreaming();
    [PreserveSig] int StopStreaming();
    [PreserveSig] int IsStreamingAvailable([MarshalAs(UnmanagedType.Bool)] out bool available);
    [PreserveSig] int GetStatus(out uint state, out uint error);
    [PreserveSig] int GetServiceName([MarshalAs(UnmanagedType.BStr)] out string serviceName);
    [PreserveSig] int SetServiceName([MarshalAs(UnmanagedType.BStr)] string serviceName);
    [PreserveSig] int GetUrl([MarshalAs(UnmanagedType.BStr)] out string url);
    [PreserveSig] int SetUrl([MarshalAs(UnmanagedType.BStr)] string url);
    [PreserveSig] int GetKey([MarshalAs(UnmanagedType.BStr)] out string key);
    [PreserveSig] int SetKey([MarshalAs(UnmanagedType.BStr)] string key);
    /// <summary>
    /// Bitrates are in bits per second.
    /// </summary>
    [PreserveSig] int GetVideoBitrates(out uint lowBitrate, out uint highBitrate);
    [PreserveSig] int SetVideoBitrates(uint lowBitrate, uint highBitrate);
    [PreserveSig] int GetAudioBitrates(out uint lowBitrate, out uint highBitrate);
    [PreserveSig] int SetAudioBitrates(uint lowBitrate, uint highBitrate);
    /// <summary>
    /// RequestDuration asks the device for a fresh value; GetDuration returns whatever value is
    /// held at the moment. The integer widths here are a choice that fits the callers, which clamp
    /// both 32- and 64-bit values; they are not known from the native declaration.
    /// </summary>
    [PreserveSig] int RequestDuration();
    [PreserveSig] int GetDuration(out ulong durationSeconds);
    [PreserveSig] int GetEncodingBitrate(out uint bitrate);
    /// <summary>
    /// Fill level of the send buffer between 0.0 and 1.0.
    /// </summary>
    [PreserveSig] int GetCacheUsed(out double cacheUsed);
    [PreserveSig] int AddCallback([MarshalAs(UnmanagedType.Interface)] IBMDSwitcherStreamRTMPCallback callback);
    [PreserveSig] int RemoveCallback([MarshalAs(UnmanagedType.Interface)] IBMDSwitcherStreamRTMPCallback callback);
}

/// <summary>
/// Implemented on the managed side (StreamRueckruf) and handed to IBMDSwitcherStreamRTMP, so it is
/// ComVisible and has no ComImport. Methods should return an HRESULT rather than throw.
/// </summary>
// Interface id unknown here; no Guid attribute is given (not needed to compile a non-ComImport
// interface), so the runtime generates one, which is not the real id.
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
public interface IBMDSwitcherStreamRTMPCallback
{
    [PreserveSig] int Notify(uint eventType);
    [PreserveSig] int NotifyStatus(uint stateType, uint error);
}

/// <summary>
/// The newer form of the streaming callback, which also reports cloud streaming destination
/// changes. StreamRueckruf implements both forms with the same methods. Which of these methods
/// the native newer callback really carries, and in which order, is not known here.
/// </summary>
// Interface id unknown here; no Guid attribute is given (not needed to compile a non-ComImport
// interface), so the runtime generates one, which is not the real id.
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
public interface IBMDSwitcherStreamRTMPCallbackAktuell
{
    [PreserveSig] int Notify(uint eventType);
    [PreserveSig] int NotifyStatus(uint stateType, uint error);
    [PreserveSig] int NotifyCloudStreamingDestination(uint eventType, uint id);
}

/// <summary>
/// Recording output of the switcher. Obtained by casting the switcher object itself; devices
/// without recording leave the cast null. States, errors and events are FourCC values (see
/// StreamAufnahmeWerte).
/// </summary>
// Interface id unknown here; the Guid is a placeholder, not the real id.
[ComImport]
[Guid("00000000-0000-0000-0000-00000000000C")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherRecordAV
{
    [PreserveSig] int StartRecording();
    [PreserveSig] int StopRecording();
    [PreserveSig] int IsProgramRecordingAvailable([MarshalAs(UnmanagedType.Bool)] out bool available);
    [PreserveSig] int GetStatus(out uint state, out uint error);
    [PreserveSig] int GetFilename([MarshalAs(UnmanagedType.BStr)] out string filename);
    [PreserveSig] int SetFilename([MarshalAs(UnmanagedType.BStr)] string filename);
    /// <summary>
    /// The working set lists the target disks by slot; GetWorkingSetDisk gives the disk id in a
    /// slot, to be looked up through the disk iterator.
    /// </summary>
    [PreserveSig] int GetWorkingSetLimit(out uint limit);
    [PreserveSig] int GetWorkingSetDisk(uint workingSetIndex, out uint diskId);
    /// <summary>
    /// The integer widths here are a choice that fits the callers, which clamp both 32- and 64-bit
    /// values; they are not known from the native declaration.
    /// </summary>
    [PreserveSig] int RequestDuration();
    [PreserveSig] int GetDuration(out ulong durationSeconds);
    [PreserveSig] int GetTotalRecordingTimeAvailable(out uint seconds);
    /// <summary>
    /// The iterator comes back as a raw interface pointer for the requested IID (the disk
    /// iterator); the caller must cast it and release the reference it owns.
    /// </summary>
    [PreserveSig] int CreateIterator(ref Guid iid, out nint ppv);
    [PreserveSig] int AddCallback([MarshalAs(UnmanagedType.Interface)] IBMDSwitcherRecordAVCallback callback);
    [PreserveSig] int RemoveCallback([MarshalAs(UnmanagedType.Interface)] IBMDSwitcherRecordAVCallback callback);
}

/// <summary>
/// Implemented on the managed side (AufnahmeRueckruf) and handed to IBMDSwitcherRecordAV, so it is
/// ComVisible and has no ComImport. Methods should return an HRESULT rather than throw.
/// </summary>
// Interface id unknown here; no Guid attribute is given (not needed to compile a non-ComImport
// interface), so the runtime generates one, which is not the real id.
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
public interface IBMDSwitcherRecordAVCallback
{
    [PreserveSig] int Notify(uint eventType);
    [PreserveSig] int NotifyWorkingSetChange(uint workingSetIndex, uint diskId);
    [PreserveSig] int NotifyDiskAvailability(uint eventType, uint diskId);
    [PreserveSig] int NotifyStatus(uint stateType, uint error);
}

/// <summary>
/// Created through IBMDSwitcherRecordAV.CreateIterator.
/// </summary>
// Interface id unknown here; the Guid is a placeholder, not the real id.
[ComImport]
[Guid("00000000-0000-0000-0000-00000000000D")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherRecordDiskIterator
{
    /// <summary>
    /// Looks up a disk by the id the working set reports; the caller releases the disk.
    /// </summary>
    [PreserveSig] int GetById(uint diskId, [MarshalAs(UnmanagedType.Interface)] out IBMDSwitcherRecordDisk disk);
}

// Interface id unknown here; the Guid is a placeholder, not the real id.
[ComImport]
[Guid("00000000-0000-0000-0000-00000000000E")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IBMDSwitcherRecordDisk
{
    [PreserveSig] int GetVolumeName([MarshalAs(UnmanagedType.BStr)] out string volumeName);
}

#endregion
