/*
 * Keeps one live connection to an MPP server. It tracks the joined room, its participants and the
 * public room list from server messages, and turns incoming notes into timed events on a live note
 * source that feeds the MIDI engine. Mutable state is guarded by _gate, and every client event
 * handler first checks that its client is still the current one. Connection attempts are
 * serialized by a semaphore and invalidated by a generation counter that DisconnectAsync bumps.
 * Audio preview starts separately once a room is joined, and any disconnect or server-side end
 * stops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TORLARIA.Core.MidiX.Audio;
using TORLARIA.Core.MidiX.Engine;
namespace TORLARIA.Core.MidiX.MPP;

sealed class MppSession : IAsyncDisposable
{
    /// <summary>
    /// Guards every mutable field below; client callbacks run Process and ScheduleNote while
    /// holding it.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Lets at most one ConnectAsync run at a time, and DisposeAsync waits on it so Source and
    /// Engine are not disposed in the middle of a connect.
    /// </summary>
    readonly SemaphoreSlim _connectionGate = new(1);
    readonly Dictionary<string, MppRoom> _rooms = new(StringComparer.Ordinal);
    MppClient? _client;
    CancellationTokenSource? _connectCancellation, _previewCancellation;
    string _status = "Disconnected";
    string? _room;
    /// <summary>
    /// Estimated server clock minus local clock in milliseconds; it is used only once _clockSynced
    /// is set.
    /// </summary>
    double _serverOffsetMs;
    bool _clockSynced, _joining, _disposed;
    /// <summary>
    /// The generation is bumped by each DisconnectAsync so a waiting ConnectAsync can tell it was
    /// superseded; the invalid-timing count is reset per connection so the warning is logged once.
    /// </summary>
    int _connectionGeneration, _invalidTimingNotes;

    internal MppLiveNoteSource Source { get; } = new(true);
    internal MidiEngine Engine { get; } = new();
    internal MppServer? Server { get; private set; }
    internal event Action? Changed;
    internal string Status { get { lock (_gate) return _status; } }
    internal string? CurrentRoom { get { lock (_gate) return _room; } }
    /// <summary>
    /// Status becomes "Connected" only after ConnectAsync has seen a room snapshot, so all three
    /// conditions hold together only for a fully joined session.
    /// </summary>
    internal bool Connected { get { lock (_gate) return _client != null && _room != null && _status == "Connected"; } }
    internal bool Busy { get { lock (_gate) return _status == "Connecting..." || _joining; } }
    internal MppRoom[] Rooms { get { lock (_gate) return _rooms.Values.OrderBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToArray(); } }
    internal bool PreviewRunning { get; private set; }
    internal Func<bool>? CanConnect { get; set; }

    internal MppSession()
    {
        Engine.AttachLiveSource(Source);
        // A failing source logs and then disconnects without awaiting the result.
        Source.Failed += message => { MppProtocol.Log(message); _ = DisconnectAsync(message); };
    }

    internal async Task ConnectAsync(MppServer server)
    {
        // A null CanConnect, or one returning true, allows the attempt.
        if (CanConnect?.Invoke() == false) throw new InvalidOperationException("Wait for the current Studio operation to finish before connecting to MPP.");
        // A second concurrent call returns at once without error instead of queueing.
        if (!await _connectionGate.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            // DisconnectAsync runs synchronously up to its first await, so it bumps the generation
            // before it is read below; only a later disconnect during the await makes the check
            // after it fail.
            var disconnect = DisconnectAsync();
            int generation;
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                generation = _connectionGeneration;
                Server = server;
                _status = "Connecting...";
            }
            Changed?.Invoke();
            await disconnect.ConfigureAwait(false);
            MppClient client;
            CancellationTokenSource cancellation;
            lock (_gate)
            {
                // Disposal or a disconnect while the old client was being disposed abandons this
                // attempt.
                if (_disposed || generation != _connectionGeneration) throw new OperationCanceledException("MPP connection cancelled.");
                client = new MppClient();
                cancellation = new CancellationTokenSource();
                _client = client;
                _connectCancellation = cancellation;
                Server = server;
                _status = "Connecting...";
                _clockSynced = false;
                _invalidTimingNotes = 0;
            }
            // Each handler compares against the captured client, so events from a replaced or
            // disposed client are dropped.
            client.Message += message =>
            {
                lock (_gate) if (ReferenceEquals(_client, client)) Process(message);
            };
            client.BinaryNote += note =>
            {
                // Binary notes are scheduled only once a room is known, relative to the current
                // wall clock and the source's elapsed time.
                lock (_gate) if (ReferenceEquals(_client, client) && _room != null)
                    ScheduleNote(note, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Source.ElapsedUs);
            };
            // Handles the client ending by itself: state is cleared, the status shows the error
            // text or "Disconnected", and the client is disposed without awaiting.
            client.Ended += error =>
            {
                lock (_gate)
                {
                    if (!ReferenceEquals(_client, client)) return;
                    _room = null;
                    _rooms.Clear();
                    _status = error ?? "Disconnected";
                    Source.Reset();
                    StopPreview();
                }
                MppProtocol.Log(error ?? "Disconnected.");
                Changed?.Invoke();
                _ = client.DisposeAsync();
            };
            MppProtocol.Log("Selected server: " + MppProtocol.SafeText(server.Name, 120));
            Changed?.Invoke();
            try
            {
                await client.ConnectAsync(server, cancellation.Token).ConfigureAwait(false);
                lock (_gate)
                {
                    // A DisconnectAsync during the handshake cancels this token, so the catch
                    // below reports a cancellation rather than success.
                    cancellation.Token.ThrowIfCancellationRequested();
                    // The "ch" snapshot must have been processed while the client connected;
                    // otherwise the connection counts as failed.
                    if (_room == null) throw new IOException("The server did not supply a valid room snapshot.");
                    _status = "Connected";
                }
                Changed?.Invoke();
            }
            catch (Exception exception)
            {
                // Cancellation leaves status "Disconnected" and surfaces as
                // OperationCanceledException; any other error becomes the status text and is
                // rethrown.
                var cancelled = cancellation.IsCancellationRequested;
                await DisconnectAsync(cancelled ? "Disconnected" : exception.Message).ConfigureAwait(false);
                if (cancelled) throw new OperationCanceledException(cancellation.Token);
                throw;
            }
            finally
            {
                // The field is cleared only if it still refers to this attempt's source, and then
                // the source is disposed.
                lock (_gate) if (ReferenceEquals(_connectCancellation, cancellation)) _connectCancellation = null;
                cancellation.Dispose();
            }
        }
        finally { _connectionGate.Release(); }
    }

    internal async Task JoinRoomAsync(string room)
    {
        MppClient client;
        lock (_gate)
        {
            // Silently does nothing when not connected or while another join is in flight.
            if (!Connected || _joining) return;
            if (!_rooms.ContainsKey(room)) throw new InvalidOperationException("Select an available public room.");
            client = _client!;
            _joining = true;
        }
        Changed?.Invoke();
        // The finally clears _joining even when the join throws, so Busy does not stay set.
        try { await client.JoinRoomAsync(room).ConfigureAwait(false); }
        finally { lock (_gate) _joining = false; Changed?.Invoke(); }
    }

    internal async Task SubscribeRoomsAsync(bool subscribe)
    {
        MppClient? client;
        // A no-op when no room is joined.
        lock (_gate) client = Connected ? _client : null;
        if (client != null) await client.SetRoomSubscriptionAsync(subscribe).ConfigureAwait(false);
    }

    /// <summary>
    /// Called under _gate and dispatches on the "m" field.
    /// </summary>
    void Process(JsonElement message)
    {
        switch (MppProtocol.String(message, "m", 32))
        {
        case "hi": case "t":
            if (MppProtocol.Number(message, "t") is double t)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var sent = MppProtocol.Number(message, "e");
                // Lag is half the round trip from the echoed send time, clamped to 0–500 ms. For
                // example, now 9_000, e 8_800 and t 10_000 give a lag of 100 and an offset of
                // 1_100.
                var lag = sent is double value ? Math.Clamp((now - value) / 2, 0, 500) : 0;
                _serverOffsetMs = t - now + lag;
                _clockSynced = true;
            }
            break;
        case "ch" when message.TryGetProperty("ch", out var channel) && MppProtocol.String(channel, "_id", 256) is { } room && message.TryGetProperty("ppl", out var people) && people.ValueKind == JsonValueKind.Array:
            // A different room resets the source; the same room only prunes participants missing
            // from the new list before upserting the rest.
            if (_room != room) Source.Reset();
            else
            {
                var updatedIds = people.EnumerateArray().Select(x => MppProtocol.String(x, "id", 256)).ToHashSet(StringComparer.Ordinal);
                var existingParticipants = new List<MppParticipantView>();
                Source.CopyParticipants(existingParticipants);
                foreach (var participant in existingParticipants)
                    if (!updatedIds.Contains(participant.Id)) Source.RemoveParticipant(participant.Id);
            }
            _room = room;
            foreach (var person in people.EnumerateArray()) UpdateParticipant(person);
            Changed?.Invoke();
            break;
        case "p" when _room != null:
            UpdateParticipant(message);
            Changed?.Invoke();
            break;
        case "bye":
            if (MppProtocol.String(message, "p", 256) is { } id) { Source.RemoveParticipant(id); Changed?.Invoke(); }
            break;
        case "ls":
            // A "c" of true clears the list before updates are applied, and updates may be an
            // array or an object whose values are room entries.
            if (message.TryGetProperty("c", out var cleared) && cleared.ValueKind == JsonValueKind.True) _rooms.Clear();
            if (message.TryGetProperty("u", out var updates) && updates.ValueKind is JsonValueKind.Array or JsonValueKind.Object)
            {
                if (updates.ValueKind == JsonValueKind.Array) foreach (var update in updates.EnumerateArray()) UpdateRoom(update);
                else foreach (var update in updates.EnumerateObject()) UpdateRoom(update.Value);
                Changed?.Invoke();
            }
            break;
        case "n" when _room != null && MppProtocol.String(message, "p", 256) is { } participant && message.TryGetProperty("n", out var notes) && notes.ValueKind == JsonValueKind.Array:
            var receivedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Without a batch time, the receipt time converted to server time is used, which makes
            // the scheduling offset zero.
            var clientSentAt = MppProtocol.Number(message, "t") is double sentAt ? sentAt : receivedAt + _serverOffsetMs;
            // Captured once so every note in the batch shares one reference point.
            var elapsed = Source.ElapsedUs;
            foreach (var item in notes.EnumerateArray())
            {
                // Notes with unrecognized pitch names are skipped.
                if (!MppProtocol.TryPitch(MppProtocol.String(item, "n", 5), out var pitch)) continue;
                // The "s" flag counts as set when it is the number 1 or JSON true.
                var sustain = MppProtocol.Number(item, "s") == 1 || item.TryGetProperty("s", out var flag) && flag.ValueKind == JsonValueKind.True;
                // Velocity is clamped to 0–1 and scaled to 0–127; a missing value of .5 gives
                // 63.5, which Math.Round rounds to even as 64.
                var velocity = (int)Math.Round(Math.Clamp(MppProtocol.Number(item, "v") ?? .5, 0, 1) * 127);
                // The per-note "d" delay in milliseconds overrides the note's own offset.
                ScheduleNote(new(participant, pitch, velocity, sustain, clientSentAt, 0), receivedAt, elapsed, MppProtocol.Number(item, "d") ?? 0);
            }
            break;
        }
    }

    void ScheduleNote(MppWireNote note, double localNow, long elapsed, double? jsonOffset = null)
    {
        // Milliseconds from now until the note's server time in local terms; this is 0 before the
        // clock is synced.
        var offset = _clockSynced ? note.ServerTimeMs - _serverOffsetMs - localNow : 0;
        // A fixed 1_000 ms buffer is added. For example, a server time of 50_000 with an offset of
        // 1_100 at localNow 48_800 gives 100; a "d" of 20 then makes relative 1_120.
        var relative = offset + (jsonOffset ?? note.OffsetMs) + 1_000;
        // Anything outside ±10 s is dropped, and only the first drop per connection is logged.
        if (relative is < -10_000 or > 10_000)
        {
            if (++_invalidTimingNotes == 1) MppProtocol.Log("Ignored invalid note timing outside the 10-second scheduling window.");
            return;
        }
        // Late notes are clamped to play at the reference time, and milliseconds become
        // microseconds, so 1_120 becomes elapsed + 1_120_000.
        Source.Enqueue(new(note.Participant, note.Pitch, note.Velocity, note.Release, elapsed + (long)(Math.Max(0, relative) * 1_000)));
    }
    void UpdateParticipant(JsonElement person)
    {
        // An empty or missing id is ignored; name and color are read with length caps.
        if (MppProtocol.String(person, "id", 256) is { Length: > 0 } id)
            Source.UpdateParticipant(id, MppProtocol.String(person, "name", 4096), MppProtocol.String(person, "color", 32));
    }

    void UpdateRoom(JsonElement update)
    {
        if (MppProtocol.String(update, "_id", 256) is not { Length: > 0 } id) return;
        // A room leaves the list when marked removed or when its settings say it is not visible.
        if (update.TryGetProperty("removed", out var removed) && removed.ValueKind == JsonValueKind.True || update.TryGetProperty("settings", out var settings) && settings.ValueKind == JsonValueKind.Object && settings.TryGetProperty("visible", out var visible) && visible.ValueKind == JsonValueKind.False)
            _rooms.Remove(id);
        else
        {
            // At most 4_096 distinct rooms are kept; updates to rooms already listed are still
            // allowed.
            if (!_rooms.ContainsKey(id) && _rooms.Count >= 4_096) throw new InvalidDataException("MPP public room list exceeds 4096 entries.");
            // A count outside 0–1_000_000 is stored as null, and fractional counts are truncated.
            _rooms[id] = new(id, MppProtocol.Number(update, "count") is >= 0 and <= 1_000_000 and var count ? (int)count : null);
        }
    }

    internal async Task StartPreviewAsync(MidiAudioSettings settings)
    {
        if (!Connected) throw new InvalidOperationException("Join an MPP room first.");
        switch (settings.Mode)
        {
        // Only these modes are accepted; any other mode throws before any state changes.
        case MidiAudioMode.Kdmapi or MidiAudioMode.SystemMidi or MidiAudioMode.Silent:
            break;
        default:
            throw new InvalidOperationException("MPP Live supports Silent, KDMAPI or System MIDI Output. Choose an available output in Audio Settings.");
        }
        var cancellation = new CancellationTokenSource();
        lock (_gate)
        {
            // Any earlier preview that is still preparing is cancelled and superseded.
            _previewCancellation?.Cancel();
            _previewCancellation = cancellation;
        }
        try
        {
            // Audio setup is capped at 15 s and is also cancelled by StopPreview or a newer start.
            await Engine.ConfigureAudioAsync(settings).WaitAsync(TimeSpan.FromSeconds(15), cancellation.Token).ConfigureAwait(false);
            lock (_gate)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                // The connection can drop while audio is being prepared, so it is checked again
                // under the lock.
                if (!Connected)
                {
                    Engine.ReleaseLiveAudio();
                    throw new IOException("MPP disconnected while preparing audio.");
                }
                // Silent mode still marks the preview as running but leaves audio off.
                Source.EnableAudio(settings.Mode != MidiAudioMode.Silent);
                PreviewRunning = true;
            }
            MppProtocol.Log("Selected MIDI output: " + settings.Mode + (settings.Mode == MidiAudioMode.SystemMidi ? " / " + settings.MidiOutputName : ""));
            MppProtocol.Log("Live preview started.");
        }
        catch
        {
            // Any failure, including a timeout or cancellation, turns audio back off and releases
            // it.
            Source.EnableAudio(false);
            Engine.ReleaseLiveAudio();
            throw;
        }
        finally
        {
            lock (_gate) if (ReferenceEquals(_previewCancellation, cancellation)) _previewCancellation = null;
            cancellation.Dispose();
        }
    }

    internal void StopPreview()
    {
        lock (_gate)
        {
            // Cancels a StartPreviewAsync that is still preparing audio.
            _previewCancellation?.Cancel();
        }
        Source.EnableAudio(false);
        Engine.ReleaseLiveAudio();
        if (PreviewRunning) MppProtocol.Log("Live preview stopped.");
        PreviewRunning = false;
    }

    internal async Task DisconnectAsync(string? status = null)
    {
        MppClient? client;
        lock (_gate)
        {
            // The bump invalidates any ConnectAsync that is waiting on the old client's disposal.
            _connectionGeneration++;
            // Cancels a handshake that is still in progress.
            _connectCancellation?.Cancel();
            client = _client;
            _client = null;
            _room = null;
            _rooms.Clear();
            _joining = false;
            _status = status ?? "Disconnected";
            StopPreview();
            Source.Reset();
        }
        Changed?.Invoke();
        // A log entry is written only when a client was actually torn down.
        if (client != null)
        {
            await client.DisposeAsync().ConfigureAwait(false);
            MppProtocol.Log(status ?? "Disconnected.");
        }
    }

    /// <summary>
    /// Idempotent: it disconnects, then waits for any running ConnectAsync to leave before
    /// disposing Source and Engine; later connects fail on the disposed check.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        await DisconnectAsync().ConfigureAwait(false);
        await _connectionGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await Source.DisposeAsync().ConfigureAwait(false);
            Engine.Dispose();
        }
        finally { _connectionGate.Release(); }
    }
}
