namespace TORLARIA.Core.MidiX.Audio;

/// <summary>How playback sounds. Stored by name in audio-settings.json.</summary>
public enum MidiAudioMode
{
    Silent,
    Kdmapi,
    SystemMidi,
    AudioFile,
    MidiFile
}

/// <summary>What the audio output does when it cannot keep up.</summary>
public enum AudioOverloadPolicy
{
    DropAndPanic = 0,
    DisableAudio,
    CoordinateVideoClock,
    DoNothing
}

/// <summary>An audio file played beside the visualiser, driven and polled by MidiAudioOutput.</summary>
public interface IAudioFilePlayer : IDisposable
{
    void Load(string path, MidiAudioSettings settings);
    void Play();
    void Pause();
    void Stop();
    void Seek(double seconds);
    void SetSpeed(double speed);
    void SetVolume(double volume);
    AudioFileClockSample Poll();
}
