/*
 * Contract for a disposable synthesizer that receives MIDI short messages packed into a uint.
 */
namespace TORLARIA.Core.MidiX.Audio;

public interface ISynthesizerEngine : IDisposable
{
    string Name { get; }
    void Initialize(MidiAudioSettings settings);
    void SendShortMessage(uint message);
    void Panic();
    void SetVolume(double volume);
    /// <summary>
    /// Engines that don't override this report zero.
    /// </summary>
    long RejectedNoteOns => 0;
}
