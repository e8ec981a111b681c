/*
 * Records the outcome of picking a MIDI output: either a cancelled pick with no device, or a
 * chosen device.
 */
using TORLARIA.Core.MidiX.Audio;

namespace TORLARIA.Core.MidiX.UI;

internal readonly record struct MidiOutputSelection(bool Cancelled, MidiOutputDeviceInfo? Device)
{
    public static MidiOutputSelection CancelledSelection => new(true, null);

    public static MidiOutputSelection Choose(MidiOutputDeviceInfo device)
    {
        return new MidiOutputSelection(false, device);
    }
}
