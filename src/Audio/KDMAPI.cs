using System.Runtime.InteropServices;

namespace TORLARIA.Core.MidiX.Audio;

/// <summary>
/// Binding of OmniMIDI's Keyboard Direct MIDI API (OmniMIDI.dll). Only reached on Windows.
/// </summary>
public static class KDMAPI
{
    /// <summary>
    /// Without an extension the runtime adds ".dll" on Windows when it looks up the library, so
    /// this finds OmniMIDI.dll.
    /// </summary>
    private const string Library = "OmniMIDI";

    public enum OMSetting : uint
    {
        OM_MANAGE = 0x10000,
        OM_LEAVE = 0x10001,
        OM_OUTPUTVOLUME = 0x1001A
    }

    public enum OMSettingMode : uint
    {
        OM_SET = 0x0,
        OM_GET = 0x1
    }

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsKDMAPIAvailable();

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool InitializeKDMAPIStream();

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    public static extern void ResetKDMAPIStream();

    /// <summary>
    /// data is a packed short message as with midiOutShortMsg: status in the low byte, then the
    /// first and second data bytes.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    public static extern void SendDirectDataNoBuf(uint data);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DriverSettings(OMSetting setting, OMSettingMode mode, IntPtr value, int size);
}
