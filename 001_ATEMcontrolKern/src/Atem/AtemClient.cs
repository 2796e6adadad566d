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

#endregion
