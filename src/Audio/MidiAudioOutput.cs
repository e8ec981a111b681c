/*
 * A dedicated background thread owns the synthesizer engine or the audio file player, so callers
 * on other threads only queue MIDI messages in a lock-guarded ring, bump version counters and
 * signal an event. Each pass of the thread loop snapshots shared state under _gate, then acts on
 * changed versions in a fixed order: rebuild the backend, panic, apply transport, poll the file
 * player, run a state restore, and finally drain up to 512 queued messages. Each message carries
 * the epoch current when it was queued, and every invalidation bumps that epoch, so messages
 * already in flight are dropped rather than played. In audio-file mode the thread publishes a
 * score clock taken from the player's position, which other threads read without locking through
 * TryGetScoreClock.
 */
#nullable enable
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace TORLARIA.Core.MidiX.Audio;

/// <summary>
/// Keeps native audio callbacks off the UI and MIDI timing threads.
/// Includes bounded queues, generation epochs, clock publishing,
/// stale-event skipping and note limiting around the core synth engine.
/// </summary>
internal sealed class MidiAudioOutput : IDisposable
{
    /// <summary>
    /// Epoch is the _epoch value at enqueue time, and QueuedAt holds Stopwatch ticks used to
    /// measure queue latency; SuppressedAttack messages pass through the note limiter but are never
    /// sent.
    /// </summary>
    private readonly record struct Message(uint Data, int Epoch, long QueuedAt, int TrackIndex, bool SuppressedAttack);
    /// <summary>
    /// A score position captured at Timestamp; readers extrapolate from it only when Running is
    /// set, scaled by Speed.
    /// </summary>
    private sealed record Clock(long ScoreUs, long Timestamp, bool Running, double Speed);

    private readonly Func<MidiAudioSettings, ISynthesizerEngine> _synthFactory;
    private readonly Func<IAudioFilePlayer> _fileFactory;
    private readonly Thread _thread;
    private readonly object _gate = new();
    /// <summary>
    /// Set by every state change; the owner thread also waits on it with a 5 ms timeout, so it
    /// keeps polling even when nothing signals it.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// Circular buffer: _read is the next slot to consume, _write the next free slot, and _count
    /// the number of occupied slots; each successful configuration replaces it with an array of
    /// QueueCapacity.
    /// </summary>
    private Message[] _ring = new Message[16_384];
    /// <summary>
    /// _highWatermark is the largest _count ever seen and is never reset.
    /// </summary>
    private int _read, _write, _count, _highWatermark;
    /// <summary>
    /// _sending is 1 while the owner thread delivers a dequeued message outside the lock, so
    /// MidiQueueDrained cannot report empty mid-send.
    /// </summary>
    private int _epoch, _sending;
    /// <summary>
    /// _rejectedBase accumulates the rejected note-on counts of disposed engines, which keeps
    /// _rejected cumulative across rebuilds; _underruns stays -1 until a file player reports.
    /// </summary>
    private long _dropped, _sent, _rejected, _rejectedBase, _limitedNoteOns, _underruns = -1;
    private double _latency;
    private string _status = "Audio is not initialized";
    private TaskCompletionSource? _configuration;
    /// <summary>
    /// Callers increment these counters and the owner thread keeps its own last-seen copies, so
    /// several changes between two passes are handled once.
    /// </summary>
    private int _configurationVersion, _transportVersion, _panicVersion, _volumeVersion;
    private MidiAudioSettings _settings = new();
    private double _liveFileVolume = .8, _schedulingLatency;
    /// <summary>
    /// While _blocked is set, TrySend drops everything; configuration, overload and backend failure
    /// set it, and a rebuild or a panic pass clears it.
    /// </summary>
    private bool _disposed, _blocked, _playing, _paused, _restorePending;
    private double _speed = 1, _volume = 1;
    private long _scoreUs;
    /// <summary>
    /// Written under _gate but read lock-free via Volatile; null means no valid clock.
    /// </summary>
    private Clock? _clock;
    private Action<ISynthesizerEngine, Func<bool>>? _restore;
    private int _restoreVersion, _restoreEpoch;

    internal MidiAudioOutput(Func<MidiAudioSettings, ISynthesizerEngine> synthFactory,
        Func<IAudioFilePlayer>? fileFactory = null)
    {
        _synthFactory = synthFactory;
        _fileFactory = fileFactory ?? (() => new MpvAudioFilePlayer());
        // A background thread does not keep the process alive; it starts immediately and idles
        // until the first ConfigureAsync.
        _thread = new Thread(Run) { IsBackground = true, Name = "MidiX native audio owner" };
        _thread.Start();
    }

    internal MidiAudioDiagnostics Diagnostics
    {
        get
        {
            lock (_gate)
            {
                // The reported latency is the larger of the owner thread's measured queue delay
                // and the externally reported scheduling latency.
                return new MidiAudioDiagnostics(_count, _highWatermark, Math.Max(_latency, _schedulingLatency),
                    _dropped, _sent, _underruns, _status, _rejected, _limitedNoteOns);
            }
        }
    }

    internal Task ConfigureAsync(MidiAudioSettings settings)
    {
        // With RunContinuationsAsynchronously, awaiting code does not run inline on the audio
        // owner thread when it completes the task.
        var task = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A configure request that is still pending is canceled, so only the newest call gets
            // a result.
            _configuration?.TrySetCanceled();
            _settings = settings.Clone().Normalize();
            // The file volume restarts from the new settings, and bumping _volumeVersion makes the
            // file player pick it up on its next poll.
            _liveFileVolume = _settings.FileVolume;
            _volumeVersion++;
            _configuration = task;
            _configurationVersion++;
            // Clears queued messages and blocks TrySend until the owner thread finishes rebuilding
            // with these settings.
            InvalidateLocked();
            _blocked = true;
            _status = "Initializing " + _settings.Mode;
        }
        Wake();
        return task.Task;
    }

    /// <summary>
    /// Must be called while holding _gate. It counts queued messages as dropped, empties the ring,
    /// bumps the epoch so messages the thread has already dequeued are dropped too, requests a
    /// panic pass, and clears the clock so TryGetScoreClock fails until the thread republishes it.
    /// </summary>
    private void InvalidateLocked()
    {
        _dropped += _count;
        _read = _write = _count = 0;
        _epoch++;
        _panicVersion++;
        Volatile.Write(ref _clock, null);
    }

    /// <summary>
    /// Every call invalidates the queue and panics, even when the values are unchanged; the owner
    /// thread then re-seeks and re-times any file player.
    /// </summary>
    internal void Transport(long scoreUs, bool playing, bool paused, double speed, double volume)
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _scoreUs = scoreUs; _playing = playing; _paused = paused; _speed = speed; _volume = volume;
            _transportVersion++;
            InvalidateLocked();
        }
        Wake();
    }

    internal void Panic()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            InvalidateLocked();
        }
        Wake();
    }

    /// <summary>
    /// Unlike Transport, this neither invalidates nor panics; the owner thread applies the new
    /// value times the transport volume on its next file poll.
    /// </summary>
    internal void SetFileVolume(double volume)
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _liveFileVolume = Math.Clamp(volume, 0, 1);
            _volumeVersion++;
        }
        Wake();
    }

    /// <summary>
    /// The current epoch is recorded with the request, and the predicate handed to the callback
    /// turns true once an invalidation, a newer restore, a reconfiguration or disposal happens, so
    /// the callback can stop early.
    /// </summary>
    internal void RestoreState(Action<ISynthesizerEngine, Func<bool>> restore)
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _restore = restore;
            _restoreVersion++;
            _restoreEpoch = _epoch;
            _restorePending = true;
        }
        Wake();
    }

    internal bool ReadyForMidi
    {
        get { lock (_gate) return !_restorePending; }
    }

    internal bool MidiQueueDrained
    {
        // _sending covers a message that has left the ring but is still being delivered.
        get { lock (_gate) return _count == 0 && _sending == 0 && !_restorePending; }
    }

    internal bool RetryMidiOnFullQueue
    {
        // True only for live MIDI modes under DoNothing, where a full queue makes TrySend return
        // false without clearing anything, so the caller can retry; other policies clear and block
        // instead.
        get
        {
            lock (_gate)
                return !_disposed && !_blocked && _settings.Mode is not MidiAudioMode.Silent
                    and not MidiAudioMode.AudioFile && _settings.OverloadPolicy == AudioOverloadPolicy.DoNothing;
        }
    }

    internal void ReportSchedulingLatency(double milliseconds)
    {
        lock (_gate) _schedulingLatency = milliseconds;
    }

    /// <summary>
    /// Ignored under DoNothing; otherwise it clears queued events and blocks until the resulting
    /// panic pass lifts the block, which does not happen under DisableAudio.
    /// </summary>
    internal void DiscardLateEvents(long count)
    {
        lock (_gate)
        {
            if (_disposed || _settings.OverloadPolicy == AudioOverloadPolicy.DoNothing)
                return;
            InvalidateLocked();
            _dropped += count;
            _blocked = true;
            _status = "MIDI scheduler fell behind: stale events cleared";
        }
        Wake();
    }

    private void Wake()
    {
        // The owner thread disposes _wake when it exits, so later calls would throw here.
        try { _wake.Set(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// When followingMessage is given, both messages are queued together or neither is; false means
    /// nothing was queued.
    /// </summary>
    internal bool TrySend(uint data, uint? followingMessage = null, int trackIndex = -1,
        bool suppressedAttack = false)
    {
        bool becameReady;
        int messageCount;
        long timestamp;
        lock (_gate)
        {
            if (_disposed || _settings.Mode is MidiAudioMode.Silent or MidiAudioMode.AudioFile)
                return false;
            messageCount = followingMessage != null ? 2 : 1;
            if (_blocked)
            {
                _dropped += messageCount;
                return false;
            }
            // Example: with 16,384 slots and 16,383 used, a pair needs 2 slots but only 1 is free,
            // so the overload path runs.
            if (_ring.Length - _count < messageCount)
            {
                if (_settings.OverloadPolicy == AudioOverloadPolicy.DoNothing)
                    return false;
                InvalidateLocked();
                _dropped += messageCount;
                _blocked = true;
                _status = "MIDI queue overloaded: voices cleared";
                Wake();
                return false;
            }
            // The thread is woken only on the empty-to-nonempty transition, because while messages
            // remain it keeps draining without waiting.
            becameReady = _count == 0;
            timestamp = Stopwatch.GetTimestamp();
            _ring[_write] = new Message(data, _epoch, timestamp, trackIndex, suppressedAttack);
            _write = (_write + 1) % _ring.Length;
            if (followingMessage is { } next)
            {
                // The second message shares the timestamp and track but is never a suppressed
                // attack.
                _ring[_write] = new Message(next, _epoch, timestamp, trackIndex, false);
                _write = (_write + 1) % _ring.Length;
            }
            _count += messageCount;
            _highWatermark = Math.Max(_highWatermark, _count);
        }
        if (becameReady)
            Wake();
        return true;
    }

    internal bool TryGetScoreClock(out long scoreUs)
    {
        var clock = Volatile.Read(ref _clock);
        if (clock == null)
        {
            scoreUs = 0;
            return false;
        }
        // Converts elapsed Stopwatch ticks to microseconds.
        long elapsedUs = (long)((Stopwatch.GetTimestamp() - clock.Timestamp) * 1_000_000.0 / Stopwatch.Frequency);
        // Extrapolation is capped at 30 ms. Example: at speed 1.5, 10 ms elapsed adds 15,000 µs,
        // while 100 ms elapsed adds only 45,000 µs.
        scoreUs = clock.ScoreUs + (clock.Running ? (long)(Math.Min(elapsedUs, 30_000L) * clock.Speed) : 0);
        return true;
    }

    /// <summary>
    /// The clock is dropped if an invalidation happened after the pass took its epoch snapshot, so
    /// an older transport's clock never overwrites the null set by InvalidateLocked.
    /// </summary>
    private void PublishClock(Clock? clock, int epoch)
    {
        lock (_gate)
            if (!_disposed && _epoch == epoch)
                Volatile.Write(ref _clock, clock);
    }

    private static void DisposeSynth(ISynthesizerEngine? synth)
    {
        // Panic runs before disposal so sounding notes are silenced; failures in either step are
        // swallowed.
        try { synth?.Panic(); }
        catch { }
        try { synth?.Dispose(); }
        catch { }
    }

    private void Run()
    {
        ISynthesizerEngine? synth = null;
        IAudioFilePlayer? filePlayer = null;
        // Starting at -1 makes the first pass treat every counter as changed.
        int configSeen = -1, panicSeen = -1, epochSeen = -1, transportSeen = -1, restoreSeen = -1, volumeSeen = -1;
        bool filePlaying = false; long fileBaseTimestamp = 0, fileBase = 0; bool waitingForFileStart = false, transportRunning = false; double transportSpeed = 1;
        MidiAudioSettings settings = new();
        MidiAudioNoteLimiter limiter = new(0);
        try
        {
            for (; ; )
            {
                int configVersion, transportVersion, panicVersion, epoch, volumeVersion;
                bool disposed, playing, paused;
                long scoreUs;
                double speed, volume, fileVolume;
                TaskCompletionSource? configuration;
                lock (_gate)
                {
                    // The rest of the pass works from these copies, not from the shared fields.
                    disposed = _disposed; configVersion = _configurationVersion; transportVersion = _transportVersion;
                    panicVersion = _panicVersion; epoch = _epoch; playing = _playing; paused = _paused;
                    scoreUs = _scoreUs; speed = _speed; volume = _volume; configuration = _configuration;
                    settings = _settings; volumeVersion = _volumeVersion; fileVolume = _liveFileVolume;
                }
                if (disposed) break;
                try
                {
                if (configVersion != configSeen)
                {
                    configSeen = configVersion;
                    // Version 0 means ConfigureAsync has never run, so the thread only waits and
                    // retries.
                    if (configVersion == 0) { _wake.WaitOne(5); continue; }
                    try
                    {
                        // The old engine's rejected count is banked before disposal so the totals
                        // survive the rebuild.
                        _rejectedBase += synth?.RejectedNoteOns ?? 0;
                        if (synth != null)
                            synth.Panic();
                        synth?.Dispose();
                        synth = null;
                        filePlayer?.Dispose();
                        filePlayer = null;
                        if (settings.Mode == MidiAudioMode.AudioFile)
                        {
                            filePlayer = _fileFactory();
                            filePlayer.Load(MidiAudioSettings.ResolvePath(settings.AudioFilePath), settings);
                        }
                        else if (settings.Mode != MidiAudioMode.Silent)
                        {
                            synth = _synthFactory(settings);
                            synth.Initialize(settings);
                        }
                        limiter = new MidiAudioNoteLimiter(settings.AudioNoteThreshold);
                        lock (_gate)
                        {
                            // If a newer ConfigureAsync arrived during a slow build, nothing is
                            // published and the next pass rebuilds again; that superseded task was
                            // already canceled.
                            if (_disposed || configVersion != _configurationVersion)
                                continue;
                            // The queue is empty here because TrySend drops messages while
                            // blocked.
                            _ring = new Message[settings.QueueCapacity];
                            _read = _write = _count = 0;
                            _blocked = false;
                            _status = settings.Mode switch
                            {
                                MidiAudioMode.Silent => "Silent — zero MIDI output",
                                MidiAudioMode.MidiFile => "Midi File ready (" + (settings.MidiFileUseKdmapi ? "KDMAPI" : "MIDI device") + ")",
                                _ => settings.Mode + " ready"
                            };
                        }
                        // Forces a panic pass for the new engine, which also resets the limiter,
                        // and a transport pass, so the new engine gets the current volume and a
                        // new file player the current position even when no Transport follows.
                        panicSeen = -1;
                        transportSeen = -1;
                        configuration?.TrySetResult();
                    }
                    catch (Exception ex)
                    {
                        // A failed build disposes whatever was created, blocks only if this
                        // configuration is still current, and faults its task.
                        try { synth?.Dispose(); }
                        catch { }
                        synth = null;
                        try { filePlayer?.Dispose(); }
                        catch { }
                        filePlayer = null;
                        lock (_gate)
                            if (configVersion == _configurationVersion)
                            {
                                _blocked = true;
                                _status = ex.Message;
                            }
                        configuration?.TrySetException(ex);
                        continue;
                    }
                }
                // An overload block is lifted once voices are cleared, except under DisableAudio,
                // which stays blocked until Audio Settings are reapplied. A block set by a newer
                // ConfigureAsync is left for its rebuild to lift.
                if (panicVersion != panicSeen)
                {
                    panicSeen = panicVersion; synth?.Panic(); limiter.Reset();
                    lock (_gate)
                        if (_blocked && synth != null && configVersion == _configurationVersion
                            && settings.OverloadPolicy != AudioOverloadPolicy.DisableAudio)
                            _blocked = false;
                        else if (_blocked && synth != null && configVersion == _configurationVersion)
                            _status = "Audio disabled after overload; reapply Audio Settings to recover";
                }

                if (transportVersion != transportSeen)
                {
                    // The transport counts as running only when it is playing and not paused.
                    transportSeen = transportVersion; transportSpeed = speed; transportRunning = playing && !paused;
                    synth?.SetVolume(volume);
                    if (filePlayer != null)
                    {
                        filePlayer.Pause(); filePlaying = false; filePlayer.SetSpeed(speed);
                        filePlayer.SetVolume(fileVolume * volume);
                        // The audio offset shifts the file against the score. Example: score
                        // 2,000,000 µs with a 500 ms offset seeks to 1.5 s, while score 200,000 µs
                        // gives -300,000, so it seeks to 0 and waits if running.
                        long fileTarget = scoreUs - (long)(settings.AudioOffsetMs * 1000);
                        filePlayer.Seek(Math.Max(0, fileTarget) / 1_000_000.0);
                        waitingForFileStart = fileTarget < 0 && transportRunning;
                        fileBaseTimestamp = Stopwatch.GetTimestamp(); fileBase = scoreUs;
                        if (transportRunning && !waitingForFileStart) { filePlayer.Play(); filePlaying = true; }
                        // A stopped transport overrides the Play above and cancels any pending
                        // delayed start.
                        if (!playing) { filePlayer.Stop(); waitingForFileStart = false; }
                        // The clock runs only while waiting for a delayed start; once playback
                        // starts, the polled file position drives it.
                        PublishClock(new Clock(scoreUs, Stopwatch.GetTimestamp(), transportRunning && waitingForFileStart, speed), epoch);
                    }
                }
                if (filePlayer is not null)
                {
                    // The player is polled on every pass, which, with the 5 ms wait, sets the
                    // clock's refresh rate.
                    AudioFileClockSample filePoll = filePlayer.Poll();
                    lock (_gate)
                        _underruns = filePoll.Underruns;
                    if (volumeSeen != volumeVersion)
                    {
                        filePlayer.SetVolume(fileVolume * volume);
                        volumeSeen = volumeVersion;
                    }
                    if (waitingForFileStart)
                    {
                        // Score time extrapolated from the seek point by wall time and speed.
                        // Example: base 200,000 µs, speed 1 and a 500 ms offset starts playback
                        // after about 300 ms.
                        long scheduledUs = fileBase + (long)((Stopwatch.GetTimestamp() - fileBaseTimestamp) * 1_000_000.0 / Stopwatch.Frequency * transportSpeed);
                        if (scheduledUs >= (long)(settings.AudioOffsetMs * 1000))
                        {
                            waitingForFileStart = false;
                            filePlayer.Play();
                            filePlaying = true;
                        }
                        PublishClock(new Clock(scheduledUs, Stopwatch.GetTimestamp(), true, transportSpeed), epoch);
                    }
                    else if (filePlaying)
                    {
                        // At end of file the clock is cleared; otherwise the file position plus
                        // the offset maps back to score time, running only while both the player
                        // and the transport run.
                        if (filePoll.EndOfFile)
                        {
                            filePlaying = false;
                            PublishClock(null, epoch);
                        }
                        else
                            PublishClock(new Clock(filePoll.PositionUs + (long)(settings.AudioOffsetMs * 1000),
                                Stopwatch.GetTimestamp(), filePoll.IsPlaying && transportRunning, transportSpeed), epoch);
                    }
                }

                // The restore request is read in a separate lock because RestoreState may change
                // it at any time.
                int restoreVersion, restoreEpoch;
                Action<ISynthesizerEngine, Func<bool>>? restore;
                lock (_gate)
                {
                    restoreVersion = _restoreVersion;
                    restoreEpoch = _restoreEpoch;
                    restore = _restore;
                }
                if (restoreSeen != restoreVersion)
                {
                    restoreSeen = restoreVersion;
                    // The restore runs only when an engine exists, but the pending flag below is
                    // cleared either way.
                    if (synth != null && restore != null)
                        restore(synth, () => Volatile.Read(ref _disposed)
                            || Volatile.Read(ref _epoch) != restoreEpoch
                            || Volatile.Read(ref _restoreVersion) != restoreVersion
                            || Volatile.Read(ref _configurationVersion) != configSeen);
                    // The pending flag is kept if a newer restore arrived meanwhile, so the next
                    // pass runs that one.
                    lock (_gate)
                        if (restoreVersion == _restoreVersion)
                            _restorePending = false;
                }

                // Batches of at most 512 let the loop notice configuration, panic and transport
                // changes between batches.
                for (int i = 0; i < 512; i++)
                {
                    Message message;
                    lock (_gate)
                    {
                        // Draining stops on a configuration or panic change, so no message reaches
                        // an engine before it is rebuilt or panicked.
                        if (_disposed || _configurationVersion != configSeen || _panicVersion != panicSeen || _count == 0)
                            break;
                        message = _ring[_read];
                        _read = (_read + 1) % _ring.Length;
                        _count--;
                        // Messages queued before the last invalidation are counted as dropped and
                        // skipped.
                        if (message.Epoch != _epoch)
                        {
                            _dropped++;
                            continue;
                        }
                        _latency = (Stopwatch.GetTimestamp() - message.QueuedAt) * 1000.0 / Stopwatch.Frequency;
                        // Example: with MaxSchedulingLatencyMs of 50, a message queued 80 ms ago
                        // clears the queue and blocks output.
                        if (settings.OverloadPolicy != AudioOverloadPolicy.DoNothing
                            && _latency > settings.MaxSchedulingLatencyMs)
                        {
                            _dropped++;
                            InvalidateLocked();
                            _blocked = true;
                            _status = "Audio output fell behind: stale events cleared";
                            break;
                        }
                        // Set before releasing the lock so the message is never invisible to
                        // MidiQueueDrained.
                        _sending = 1;
                    }
                    try
                    {
                        // An invalidation can land between releasing the lock and sending, so the
                        // epoch is checked again.
                        if (message.Epoch != Volatile.Read(ref _epoch))
                        {
                            lock (_gate) _dropped++;
                            continue;
                        }
                        if (synth != null)
                        {
                            long rejectedBefore = limiter.RejectedNoteOns;
                            // The limiter also sees suppressed attacks, but those are never sent;
                            // only the change in its rejected count is added to _limitedNoteOns.
                            bool audible = limiter.ShouldSend(message.Data, message.TrackIndex,
                                message.SuppressedAttack) && !message.SuppressedAttack;
                            if (audible)
                                synth.SendShortMessage(message.Data);
                            lock (_gate)
                            {
                                if (audible)
                                    _sent++;
                                _limitedNoteOns += limiter.RejectedNoteOns - rejectedBefore;
                                // The current engine's count plus the banked counts of earlier
                                // engines.
                                _rejected = _rejectedBase + synth.RejectedNoteOns;
                            }
                        }
                    }
                    finally
                    {
                        // Runs even if the send throws, so _sending never stays stuck at 1.
                        lock (_gate) _sending = 0;
                    }
                }
                bool hasMore;
                lock (_gate) hasMore = _count != 0;
                // With messages left, the thread only yields; otherwise it sleeps until signaled
                // or 5 ms pass.
                if (hasMore)
                    Thread.Yield();
                else
                    _wake.WaitOne(5);
                }
                catch (Exception ex)
                {
                    // A failure anywhere in the pass tears down the backend, clears the queue and
                    // blocks; configSeen is unchanged, so output stays blocked until
                    // ConfigureAsync is called again.
                    DisposeSynth(synth);
                    synth = null;
                    try
                    {
                        filePlayer?.Dispose();
                    }
                    catch
                    {
                    }
                    filePlayer = null;
                    filePlaying = waitingForFileStart = false;
                    Volatile.Write(ref _clock, null);
                    lock (_gate)
                    {
                        InvalidateLocked();
                        _blocked = true;
                        _status = "Audio backend failed: " + ex.Message;
                        configuration?.TrySetException(ex);
                    }
                    _wake.WaitOne(5);
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures outside the per-pass handler; the thread then exits.
            lock (_gate)
            {
                _blocked = true;
                _status = "Audio backend failed: " + ex.Message;
                _configuration?.TrySetException(ex);
            }
        }
        finally { DisposeSynth(synth); try { filePlayer?.Dispose(); } catch { } _wake.Dispose(); }
    }

    /// <summary>
    /// Sets the flag, clears the queue, cancels a pending configure and wakes the thread, which
    /// exits at its next snapshot and disposes the backend; it does not wait for the thread.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            InvalidateLocked();
            _configuration?.TrySetCanceled();
            Wake();
        }
    }
}
