/*
 * Declares sequential-layout structs and cdecl callback delegate types for platform invoke with a
 * native host library. The stats struct reaches managed code by reference through the stats
 * delegate. The other delegates type the callbacks for relay sends, log lines, session end and
 * driver confirmation.
 */
using System.Runtime.InteropServices;

namespace Osmium.Core.Interop;

/// <summary>
/// Sequential layout with Pack = 8 fixes field offsets by declaration order, so reordering, adding
/// or removing fields changes what the native struct sees.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
public struct OsmiumHostConfig
{
    public int DisplayIndex;
    public int MaxWidth;
    public int MaxHeight;
    public int MaxFps;
    public int MaxBitrateKbps;
    public int CodecPreference;
    public int EncoderPreference;
    public int CaptureAudio;
    public int AllowInputControl;
    public int CaptureCursor;
    public int AllowRemoteDriverMgmt;
    public int RequireLocalDriverConfirm;
    /// <summary>
    /// Marshalled as a pointer to a null-terminated UTF-8 copy, and a null string passes a null
    /// pointer.
    /// </summary>
    [MarshalAs(UnmanagedType.LPUTF8Str)]
    public string? PreferredEncoderGpuId;
    /// <summary>Display device name (for example <c>\\.\DISPLAY1</c>), UTF-8; used together with <see cref="DisplayIndex"/> to pick the capture target.</summary>
    [MarshalAs(UnmanagedType.LPUTF8Str)]
    public string? TargetDisplayDeviceName;
    public int IsExtendedDisplay;
    public int RelayMaxBitrateKbps;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
public struct OsmiumHostStats
{
    public uint EncodedFrames;
    public uint DroppedFrames;
    public double Fps;
    public double BitrateMbps;
    public double EncodeLatencyMs;
    public uint RttMs;
    public int CaptureWidth;
    public int CaptureHeight;
    public int TransportRoute;
    /// <summary>
    /// An inline fixed buffer of 32 ANSI characters, so at most 31 characters plus the terminator
    /// come back through marshalling.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string CodecName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string EncoderName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string PeerEndpoint;
}


/// <summary>
/// Delegate instances given to native code must stay referenced on the managed side, or the
/// function pointer dangles once the delegate is collected.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate int OsmiumRelaySendDelegate(IntPtr data, int length, int isDroppable);


[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OsmiumHostStatsDelegate(in OsmiumHostStats stats);


[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OsmiumLogDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string message);


[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OsmiumHostEndedDelegate(int reasonCode, [MarshalAs(UnmanagedType.LPUTF8Str)] string? reasonMessage);


[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate int OsmiumHostDriverConfirmDelegate(int actionType);
