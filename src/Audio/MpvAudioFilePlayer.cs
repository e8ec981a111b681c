/*
 * Plays a WAV, MP3 or FLAC file through libmpv, which is loaded at run time, and gives the caller
 * a playback clock to poll. Load records the calling thread as owner and loads the native library.
 * It then configures and initializes a paused player, sends an asynchronous loadfile, and waits
 * until the file loads and an audio output appears. After that, control calls set properties or
 * send tagged async commands, and each pump of queued events goes through ProcessEvent.
 * ProcessEvent updates the shared end, seek and underrun state and turns native failures into
 * exceptions. The other public calls check the owner thread recorded by Load.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace TORLARIA.Core.MidiX.Audio;

public sealed class MpvAudioFilePlayer : IAudioFilePlayer
{
    /// <summary>
    /// Released in Dispose only after the player handle is destroyed, because TerminateDestroy is
    /// itself a delegate into this library.
    /// </summary>
    private NativeAudioLibrary? _library;
    private Api? _api;
    /// <summary>
    /// IntPtr.Zero means no player exists. Load requires this state, and Dispose restores it.
    /// </summary>
    private IntPtr _handle;
    /// <summary>
    /// Zero until Load runs, and AssertOwner skips its check while it is zero.
    /// </summary>
    private int _ownerThread;
    private bool _loaded;
    private bool _ended;
    /// <summary>
    /// Starts true because the player is created with pause=yes.
    /// </summary>
    private bool _paused = true;
    /// <summary>
    /// Set by Seek and cleared only by a restart event that follows the acknowledged reply to that
    /// seek. While it is set, Poll keeps the position Seek predicted.
    /// </summary>
    private bool _seekPending;
    private bool _seekAcknowledged;
    /// <summary>
    /// Pre-incremented for every command, so the first command uses 1 and the initial zero in
    /// _seekRequest matches no command this class sends.
    /// </summary>
    private ulong _nextRequest;
    private ulong _seekRequest;
    /// <summary>
    /// Microseconds. Seek sets it to the target, and Poll refreshes it from the player only when no
    /// seek is in progress.
    /// </summary>
    private long _positionUs;
    /// <summary>
    /// Counts log lines that contain the underrun phrase.
    /// </summary>
    private long _underruns;
    /// <summary>
    /// Latest log text at level 20 or lower, appended to failure messages.
    /// </summary>
    private string? _lastNativeError;

    public void Load(string path, MidiAudioSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings = settings.Clone().Normalize();
        path = MidiAudioSettings.ResolvePath(path);
        // Checked before the state reset below, so a refused second Load leaves the loaded
        // player's state untouched.
        if (_handle != IntPtr.Zero) throw new InvalidOperationException("An audio file is already loaded.");
        // Binds this instance to the current thread, and later calls from another thread fail in
        // AssertOwner.
        _ownerThread = Environment.CurrentManagedThreadId;
        _loaded = _ended = _seekPending = _seekAcknowledged = false;
        _paused = true;
        _positionUs = _underruns = 0;
        _lastNativeError = null;
        // Only existence and extension are checked here. Whether the content decodes is settled by
        // the wait loop below.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("Audio file not found: '" + path + "'. Select an available WAV, MP3 or FLAC file.", path);
        string extension = Path.GetExtension(path);
        if (!extension.Equals(".wav", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".flac", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("Audio File mode accepts WAV, MP3 and FLAC files.");
        }

        try
        {
            // Tries these file names in order through NativeAudioLibrary's search folders.
            _library = NativeAudioLibrary.Load("Audio File playback (libmpv)", "libmpv-2.dll", "mpv-2.dll", "libmpv.dll");
            _api = new Api(_library);
            nuint version = _api.ClientVersion();
            // The major version sits above bit 16. A value of 0x20005 shifts to 2 and passes,
            // while 0x10005 shifts to 1 and is rejected.
            if (version >> 16 != 2) throw new NotSupportedException("MidiX requires a libmpv client API version 2 runtime.");
            _handle = _api.Create();
            if (_handle == IntPtr.Zero) throw new InvalidOperationException("libmpv could not create an audio player.");
            // Options are set between Create and Initialize. Any negative result throws into the
            // catch below, which disposes the half-built player.
            SetOption("config", "no");
            SetOption("load-scripts", "no");
            SetOption("terminal", "no");
            SetOption("vid", "no");
            SetOption("audio-display", "no");
            // idle and keep-open keep the player alive at end of file, and pause=yes means loading
            // does not start sound.
            SetOption("idle", "yes");
            SetOption("keep-open", "yes");
            SetOption("pause", "yes");
            SetOption("audio-client-name", "MidiX");
            // With no fallback to a null output, a missing device fails instead of playing
            // silently, and the wait loop then reports it.
            SetOption("audio-fallback-to-null", "no");
            SetOption("audio-pitch-correction", "no");
            SetOption("audio-samplerate", settings.SampleRate.ToString(CultureInfo.InvariantCulture));
            SetOption("ad-lavc-threads", settings.EffectivePlayerThreads.ToString(CultureInfo.InvariantCulture));
            // The buffer option is in seconds. For example, 1024 frames at 48000 Hz gives about
            // 0.0213.
            SetOption("audio-buffer", ((double)settings.BufferSize / settings.SampleRate).ToString("R", CultureInfo.InvariantCulture));
            // Caps the demuxer cache at 16 MiB ahead and 4 MiB behind.
            SetOption("demuxer-max-bytes", "16777216");
            SetOption("demuxer-max-back-bytes", "4194304");
            // An empty value or "default" leaves the player's own device choice in place.
            if (!string.IsNullOrWhiteSpace(settings.OutputDevice) && settings.OutputDevice != "default") SetOption("audio-device", settings.OutputDevice);
            Check(_api.Initialize(_handle), "initialize the audio output");
            // Warning-level log events feed the underrun counter and the native error text in
            // ProcessEvent.
            Check(_api.RequestLogMessages(_handle, "warn"), "enable audio diagnostics");
            // Asynchronous: the outcome arrives only as events, handled by the loop below.
            Command("loadfile", Path.GetFullPath(path), "replace");

            // Waits at most 15 seconds, polling events in 50 ms slices.
            long deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 15;
            bool started = false;
            while (Stopwatch.GetTimestamp() < deadline)
            {
                // ProcessEvent can throw here, for instance on a failed end of file or a rejected
                // command, and the catch then disposes the player.
                int id = ProcessEvent(_api.WaitEvent(_handle, 0.05));
                // Loading alone is not enough. The loop also needs current-ao to hold an output
                // name before it treats playback as possible.
                if (id == 8) _loaded = true;
                if (_loaded && !string.IsNullOrWhiteSpace(GetString("current-ao")))
                {
                    started = true;
                    break;
                }
                // An end event before an output appears stops the wait early and leads to the
                // failure below.
                if (_ended) break;
            }
            if (!started) throw new InvalidDataException("Unable to play '" + Path.GetFileName(path) + "'. The file may be corrupt, have no decodable audio, or the audio output device may be unavailable." + FormatNativeError());
            // Events during loading may have changed this state, so it is reset and the player
            // starts paused at position zero.
            _paused = true;
            _ended = false;
            _positionUs = 0;
        }
        catch
        {
            // Releases the handle and library before rethrowing. This leaves the handle zero, so a
            // later Load can be tried.
            Dispose();
            throw;
        }
    }

    public void Play()
    {
        AssertLoaded();
        // Clears a previous end so Poll can report running again.
        _ended = false;
        Check(_api!.SetPropertyString(_handle, "pause", "no"), "resume audio playback");
        _paused = false;
    }

    public void Pause()
    {
        AssertLoaded();
        Check(_api!.SetPropertyString(_handle, "pause", "yes"), "pause audio playback");
        _paused = true;
    }

    public void Stop()
    {
        AssertOwner();
        // Unlike Pause, Stop does nothing when no file is loaded instead of throwing.
        if (_handle == IntPtr.Zero || !_loaded) return;
        Pause();
        // Pausing first, then rewinding, leaves the player stopped at zero.
        Seek(0);
    }

    public void Seek(double seconds)
    {
        AssertLoaded();
        if (!double.IsFinite(seconds)) throw new ArgumentOutOfRangeException(nameof(seconds));
        // Processes queued events under the previous seek id before the new id replaces it.
        DrainEvents();
        // Negative targets clamp, so -3.5 seeks to 0.
        seconds = Math.Max(0, seconds);
        // Tags the command so ProcessEvent can recognise this seek's reply.
        _seekRequest = ++_nextRequest;
        Command(_seekRequest, "seek", seconds.ToString("R", CultureInfo.InvariantCulture), "absolute+exact");
        // Predicts the position, for example 2.5 s becomes 2500000 µs. Poll holds this value until
        // the seek completes.
        _positionUs = (long)(seconds * 1_000_000);
        _seekPending = true;
        _seekAcknowledged = false;
        _ended = false;
    }

    public void SetSpeed(double speed)
    {
        AssertLoaded();
        // Accepts 0.1 through 10 inclusive.
        if (!double.IsFinite(speed) || speed is < 0.1 or > 10) throw new ArgumentOutOfRangeException(nameof(speed));
        Check(_api!.SetPropertyString(_handle, "speed", speed.ToString("R", CultureInfo.InvariantCulture)), "change audio speed");
    }

    public void SetVolume(double volume)
    {
        AssertLoaded();
        if (!double.IsFinite(volume)) throw new ArgumentOutOfRangeException(nameof(volume));
        // Maps the 0..1 scale onto the player's percentage: 0.75 becomes 75, and 1.4 clamps to
        // 100.
        Check(_api!.SetPropertyString(_handle, "volume", (Math.Clamp(volume, 0, 1) * 100).ToString("R", CultureInfo.InvariantCulture)), "change audio volume");
    }

    public AudioFileClockSample Poll()
    {
        AssertOwner();
        // Before Load or after Dispose, returns the cached values with running false instead of
        // throwing.
        if (_handle == IntPtr.Zero || !_loaded) return new(_positionUs, false, _ended, _underruns);
        // Drained events can throw on shutdown, a rejected command or failed playback.
        DrainEvents();
        // Once set, _ended stays true until Play or Seek clears it.
        if (GetFlag("eof-reached")) _ended = true;
        bool seeking = _seekPending || GetFlag("seeking");
        // Prefers audio-pts and falls back to time-pos. During a seek the predicted target is
        // kept, and a negative timestamp such as -0.02 becomes 0.
        if (!seeking && (TryGetDouble("audio-pts", out double timestamp) || TryGetDouble("time-pos", out timestamp)) && double.IsFinite(timestamp))
            _positionUs = Math.Max(0, (long)(timestamp * 1_000_000));
        // Running requires that the player is unpaused, not ended, not seeking, and its core is
        // not idle.
        bool running = !_paused && !_ended && !seeking && !GetFlag("core-idle");
        return new(_positionUs, running, _ended, _underruns);
    }

    public void Dispose()
    {
        // Safe to repeat, because later calls find a zero handle and a null library.
        AssertOwner();
        if (_handle != IntPtr.Zero)
        {
            _api!.TerminateDestroy(_handle);
            _handle = IntPtr.Zero;
        }
        _loaded = false;
        _api = null;
        _library?.Dispose();
        _library = null;
    }

    /// <summary>
    /// Returns 0 for a null pointer and otherwise the event id. A zero result stops DrainEvents.
    /// Some ids throw, so native failures surface wherever events are pumped.
    /// </summary>
    private int ProcessEvent(IntPtr pointer)
    {
        if (pointer == IntPtr.Zero) return 0;
        var native = Marshal.PtrToStructure<NativeEvent>(pointer);
        if (native.Id == 2 && native.Data != IntPtr.Zero)
        {
            // Log event: text containing the underrun phrase increments the counter, and text at
            // level 20 or lower becomes the stored native error.
            var log = Marshal.PtrToStructure<NativeLog>(native.Data);
            string text = Marshal.PtrToStringUTF8(log.Text) ?? string.Empty;
            if (text.Contains("Audio device underrun detected", StringComparison.OrdinalIgnoreCase)) _underruns++;
            if (log.Level <= 20) _lastNativeError = text.Trim();
        }
        else if (native.Id == 7 && native.Data != IntPtr.Zero)
        {
            // End event data: reason at offset 0, error code at offset 4. Reasons 0 and 4 set
            // _ended, any other reason clears it, and reason 4 also throws with the decoded code.
            int reason = Marshal.ReadInt32(native.Data);
            int code = Marshal.ReadInt32(native.Data, 4);
            _ended = reason is 0 or 4;
            if (reason is 4) throw new InvalidDataException("Audio File playback failed: " + ErrorText(code) + "." + FormatNativeError());
        }
        else if (native.Id == 21 && _seekAcknowledged)
        {
            // A restart event ends a pending seek only after that seek's reply has been
            // acknowledged, so events seen earlier do not clear it.
            _seekPending = false;
        }
        else if (native.Id == 1)
        {
            throw new InvalidOperationException("The native audio player shut down unexpectedly. Reload the audio file or choose Silent mode.");
        }
        else if (native.Id == 5)
        {
            // Command reply: a negative error throws, and a reply tagged with the current seek id
            // marks that seek acknowledged.
            if (native.Error < 0) throw new InvalidOperationException("The native audio player rejected a command: " + ErrorText(native.Error) + ".");
            if (native.UserData == _seekRequest) _seekAcknowledged = true;
        }
        return native.Id;
    }

    private void AssertOwner()
    {
        if (_ownerThread != 0 && _ownerThread != Environment.CurrentManagedThreadId) throw new InvalidOperationException("Audio file operations must run on the audio owner thread.");
    }

    private void AssertLoaded()
    {
        AssertOwner();
        if (!_loaded || _handle == IntPtr.Zero) throw new InvalidOperationException("Select and load an audio file first.");
    }

    private void SetOption(string name, string value) => Check(_api!.SetOptionString(_handle, name, value), "set " + name + "=" + value);

    private void DrainEvents()
    {
        // Takes events with zero timeout until none is returned, at most 64 per call.
        for (int i = 0; i < 64 && ProcessEvent(_api!.WaitEvent(_handle, 0)) != 0; i++)
        {
        }
    }

    private string FormatNativeError() => string.IsNullOrWhiteSpace(_lastNativeError) ? string.Empty : " Native audio: " + _lastNativeError;

    /// <summary>
    /// Falls back to "error N" if the native call returns a null pointer.
    /// </summary>
    private string ErrorText(int code) => Marshal.PtrToStringUTF8(_api!.ErrorString(code)) ?? "error " + code;

    private void Check(int result, string operation)
    {
        if (result < 0) throw new InvalidOperationException("libmpv could not " + operation + ": " + ErrorText(result) + ".");
    }

    private bool GetFlag(string name)
    {
        int value = 0;
        // Reads an int value with format code 3. A failed read counts as false.
        return _api!.GetFlag(_handle, name, 3, ref value) >= 0 && value != 0;
    }

    private bool TryGetDouble(string name, out double value)
    {
        value = 0;
        // Returns false on a negative result and leaves value at 0.
        return _api!.GetDouble(_handle, name, 5, ref value) >= 0;
    }

    private string? GetString(string name)
    {
        var pointer = _api!.GetString(_handle, name);
        if (pointer == IntPtr.Zero) return null;
        // The native string is copied to managed memory and then freed with Free, even if the
        // conversion throws.
        try { return Marshal.PtrToStringUTF8(pointer); }
        finally { _api.Free(pointer); }
    }

    private void Command(params string[] arguments) => Command(++_nextRequest, arguments);

    private void Command(ulong request, params string[] arguments)
    {
        var pointers = new IntPtr[arguments.Length];
        // Allocates one extra slot for the terminating null pointer, so 3 arguments take 4 pointer
        // slots.
        IntPtr array = Marshal.AllocHGlobal((arguments.Length + 1) * IntPtr.Size);
        try
        {
            for (int i = 0; i < arguments.Length; i++)
            {
                // Each argument becomes a UTF-8 copy. The finally frees every copy made, including
                // after a partial failure.
                pointers[i] = Marshal.StringToCoTaskMemUTF8(arguments[i]);
                Marshal.WriteIntPtr(array, i * IntPtr.Size, pointers[i]);
            }
            Marshal.WriteIntPtr(array, arguments.Length * IntPtr.Size, IntPtr.Zero);
            // Only submission is checked here. The command's own result arrives later as a reply
            // event carrying request.
            Check(_api!.CommandAsync(_handle, request, array), "execute " + arguments[0]);
        }
        finally
        {
            foreach (var pointer in pointers) if (pointer != IntPtr.Zero) Marshal.FreeCoTaskMem(pointer);
            Marshal.FreeHGlobal(array);
        }
    }

    /// <summary>
    /// Field order sets the offsets that ProcessEvent reads from native memory.
    /// </summary>
    private struct NativeEvent { internal int Id, Error; internal ulong UserData; internal IntPtr Data; }
    private struct NativeLog { internal IntPtr Prefix, LevelText, Text; internal int Level; }

    /// <summary>
    /// Delegates bound to the library's exports. GetFlag and GetDouble bind the same export with
    /// different value types.
    /// </summary>
    private sealed class Api
    {
        internal Api(NativeAudioLibrary library)
        {
            ClientVersion = library.Get<VersionCall>("mpv_client_api_version");
            Create = library.Get<CreateCall>("mpv_create");
            Initialize = library.Get<InitializeCall>("mpv_initialize");
            TerminateDestroy = library.Get<DestroyCall>("mpv_terminate_destroy");
            SetOptionString = library.Get<StringCall>("mpv_set_option_string");
            SetPropertyString = library.Get<StringCall>("mpv_set_property_string");
            GetFlag = library.Get<FlagCall>("mpv_get_property");
            GetDouble = library.Get<DoubleCall>("mpv_get_property");
            GetString = library.Get<GetStringCall>("mpv_get_property_string");
            CommandAsync = library.Get<CommandCall>("mpv_command_async");
            WaitEvent = library.Get<EventCall>("mpv_wait_event");
            RequestLogMessages = library.Get<LogCall>("mpv_request_log_messages");
            ErrorString = library.Get<ErrorCall>("mpv_error_string");
            Free = library.Get<FreeCall>("mpv_free");
        }
        internal readonly VersionCall ClientVersion;
        internal readonly CreateCall Create;
        internal readonly InitializeCall Initialize;
        internal readonly DestroyCall TerminateDestroy;
        internal readonly StringCall SetOptionString, SetPropertyString;
        internal readonly FlagCall GetFlag;
        internal readonly DoubleCall GetDouble;
        internal readonly GetStringCall GetString;
        internal readonly CommandCall CommandAsync;
        internal readonly EventCall WaitEvent;
        internal readonly LogCall RequestLogMessages;
        internal readonly ErrorCall ErrorString;
        internal readonly FreeCall Free;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nuint VersionCall();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr CreateCall();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int InitializeCall(IntPtr handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void DestroyCall(IntPtr handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int StringCall(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int FlagCall(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, ref int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int DoubleCall(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, ref double value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr GetStringCall(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int CommandCall(IntPtr handle, ulong userData, IntPtr arguments);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr EventCall(IntPtr handle, double timeout);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int LogCall(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string level);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr ErrorCall(int code);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void FreeCall(IntPtr pointer);
    }
}
