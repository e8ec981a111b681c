/*
 * Keeps one WebSocket session with an MPP server. ConnectAsync checks the endpoint, connects,
 * starts the receive and heartbeat loops, sends "hi", waits for the server's "hi", then joins the
 * default room. Outgoing messages go out one at a time behind a semaphore. Incoming frames are
 * reassembled, and each text array element is raised through Message, while binary frames go to a
 * decoder when a format is set. A failure in either loop cancels the shared lifetime token, faults
 * pending waits and raises Ended.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Text.Json;

namespace TORLARIA.Core.MidiX.MPP;

internal sealed class MppClient : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SemaphoreSlim _sendGate = new(1);
    private readonly SemaphoreSlim _roomGate = new(1);
    /// <summary>
    /// The receive loop completes this on "hi", and either loop faults it on failure; asynchronous
    /// continuations keep awaiting code off the receive loop.
    /// </summary>
    private readonly TaskCompletionSource _hello = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Guards the four room fields, which JoinRoomAsync and the receive loop both touch.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Tick count of the last complete inbound message, written by the receive loop and read by the
    /// heartbeat through Interlocked.
    /// </summary>
    private long _lastMessage = Environment.TickCount64;
    private TaskCompletionSource<string>? _roomAck;
    private string? _requestedRoom;
    private string? _currentRoom;
    private string? _lastJoinedRequest;
    private Task? _receiver, _heartbeat;
    /// <summary>
    /// Becomes 1 on the first DisposeAsync, so teardown runs only once.
    /// </summary>
    private int _stopped;
    /// <summary>
    /// Set by the heartbeat before it aborts the socket, so the receive loop reports this reason
    /// rather than the abort's exception.
    /// </summary>
    private string? _transportFailure;
    private MppBinaryFormat _binaryFormat;
    private Action<MppWireNote>? _binaryReceiver;
    internal event Action<JsonElement>? Message;
    internal event Action<MppWireNote>? BinaryNote;
    internal event Action<string>? Ended;
    internal TimeSpan OperationTimeout { get; init; } = TimeSpan.FromSeconds(15);
    internal TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(20);
    internal const int MaximumMessageBytes = 16 * 1024 * 1024;
    /// <summary>
    /// After a message, the reassembly stream is shrunk back to the chunk size if its capacity grew
    /// past this.
    /// </summary>
    private const int RetainedMessageBytes = 1024 * 1024;
    internal bool HandshakeComplete => _hello.Task.IsCompletedSuccessfully;

    internal async Task ConnectAsync(MppServer server, CancellationToken cancellationToken)
    {
        if (!MppServerCatalog.TryValidateEndpoint(server.Endpoint, out string? endpointError))
            throw new ArgumentException(endpointError, nameof(server));
        _binaryFormat = server.BinaryNotes;
        if (_binaryFormat != MppBinaryFormat.None)
            _binaryReceiver = note => BinaryNote?.Invoke(note);
        // One timeout covers the connect, the handshake and the room join together, because the
        // join's own deadline is linked to this token.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        attempt.CancelAfter(OperationTimeout);
        // Caller cancellation during connect also cancels the lifetime, which stops both loops;
        // disposing the registration afterwards stops later caller cancellation from affecting the
        // client.
        var registration = cancellationToken.Register(_lifetime.Cancel);
        try
        {
            MppProtocol.Log("Connecting...");
            try
            {
                await _socket.ConnectAsync(server.Endpoint, attempt.Token).ConfigureAwait(false);
                MppProtocol.Log("WebSocket connection established.");
                // The receive loop must be running before "hi" is sent, or the reply could never
                // complete _hello.
                _receiver = ReceiveAsync();
                _heartbeat = HeartbeatAsync();
                MppProtocol.Log("Performing server handshake...");
                await SendAsync(new { m = "hi", version = 1, protocol = 1 }, attempt.Token).ConfigureAwait(false);
                await _hello.Task.WaitAsync(attempt.Token).ConfigureAwait(false);
                MppProtocol.Log("Server handshake complete.");
                await JoinRoomAsync(server.DefaultRoom, attempt.Token).ConfigureAwait(false);
                MppProtocol.Log("Connection ready.");
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !_lifetime.IsCancellationRequested)
            {
                // The filter leaves only the CancelAfter deadline, so the caller's own
                // cancellation or a lost connection still surfaces as cancellation.
                throw new TimeoutException("The server did not complete the connection, handshake and room entry in time.");
            }
        }
        finally { registration.Dispose(); }
    }

    internal async Task JoinRoomAsync(string room, CancellationToken cancellationToken = default)
    {
        if (!HandshakeComplete) throw new InvalidOperationException("The server handshake is incomplete.");
        if (string.IsNullOrWhiteSpace(room) || room.Length > 256) throw new ArgumentException("Invalid room name.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        deadline.CancelAfter(OperationTimeout);
        // Only one join runs at a time, since the receive loop tracks a single pending request and
        // acknowledgement.
        await _roomGate.WaitAsync(deadline.Token).ConfigureAwait(false);
        try
        {
            var ack = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The pending request is published before "ch" is sent, so a fast reply cannot arrive
            // unmatched.
            lock (_gate) { _requestedRoom = room; _roomAck = ack; }
            MppProtocol.Log($"Joining room: {MppProtocol.SafeText(room, 120)}");
            await SendAsync(new { m = "ch", _id = room }, deadline.Token).ConfigureAwait(false);
            // The result is the room the server reports, which may differ from the one requested.
            var actualRoom = await ack.Task.WaitAsync(deadline.Token).ConfigureAwait(false);
            MppProtocol.Log($"Joined room: {MppProtocol.SafeText(actualRoom, 120)}" + (actualRoom != room ? $" (server redirected from {MppProtocol.SafeText(room, 120)})" : ""));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !_lifetime.IsCancellationRequested)
        {
            throw new TimeoutException("The server did not acknowledge entry into the requested room.");
        }
        finally { lock (_gate) { _requestedRoom = null; _roomAck = null; } _roomGate.Release(); }
    }

    /// <summary>
    /// Uses the lifetime token, so it fails once the client has shut down.
    /// </summary>
    internal Task SetRoomSubscriptionAsync(bool enabled)
        => SendAsync(new { m = enabled ? "+ls" : "-ls" }, _lifetime.Token);

    private async Task SendAsync<T>(T message, CancellationToken cancellationToken)
    {
        // Every outgoing message is wrapped in a one-element JSON array, the same shape the
        // receive loop requires.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new[] { message });
        // ClientWebSocket allows one send at a time; this gate serializes the heartbeat, joins and
        // other senders.
        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await _socket.SendAsync(bytes.AsMemory(), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false); }
        finally { _sendGate.Release(); }
    }

    private async Task HeartbeatAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(HeartbeatInterval);
            while (await timer.WaitForNextTickAsync(_lifetime.Token).ConfigureAwait(false))
            {
                // Age is in milliseconds. With the default 20 s interval, the 65 s limit trips
                // after about three ticks with no inbound message.
                var age = Environment.TickCount64 - Interlocked.Read(ref _lastMessage);
                if (age > 65_000) throw new TimeoutException("The server stopped responding to heartbeats.");
                // Each tick sends "t" with the current Unix time in milliseconds.
                await SendAsync(new { m = "t", e = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, _lifetime.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _transportFailure = ex.Message; _hello.TrySetException(ex); _socket.Abort(); }
    }

    private async Task ReceiveAsync()
    {
        string? error = null;
        // Frames arrive in 16 KiB chunks and are gathered in output until EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var output = new MemoryStream();
        var malformedMessages = 0;
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                var received = await _socket.ReceiveAsync(buffer.AsMemory(), _lifetime.Token).ConfigureAwait(false);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    error = "The server closed the connection" + (_socket.CloseStatus is { } status ? $" ({_socket.CloseStatus})." : ".");
                    break;
                }
                // Binary frames are refused only when no binary format was configured.
                if (received.MessageType != WebSocketMessageType.Text && _binaryFormat == MppBinaryFormat.None)
                    throw new InvalidDataException("This server uses an unsupported binary MPP format.");
                // The size is checked before writing. A 16 MiB message is accepted, but one more
                // byte ends the connection.
                if (output.Length + received.Count > MaximumMessageBytes)
                    throw new InvalidDataException($"MPP message exceeds MidiX's {MaximumMessageBytes / 1024 / 1024} MiB receive limit. The connection was stopped to keep memory bounded.");
                output.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage) continue;
                // Any complete message, including a malformed one, counts as life for the
                // heartbeat.
                Interlocked.Exchange(ref _lastMessage, Environment.TickCount64);
                try
                {
                    if (received.MessageType == WebSocketMessageType.Binary)
                    {
                        // GetBuffer avoids a copy; the span is cut to Length because the backing
                        // array can be larger.
                        if (!MppBinaryProtocol.Decode(output.GetBuffer().AsSpan(0, (int)output.Length), _binaryFormat, _binaryReceiver))
                            throw new JsonException("Malformed binary note message.");
                        continue;
                    }
                    using var document = JsonDocument.Parse(output.GetBuffer().AsMemory(0, (int)output.Length), new() { MaxDepth = 24 });
                    // A root that is not an array counts as malformed.
                    if (document.RootElement.ValueKind != JsonValueKind.Array) throw new JsonException();
                    foreach (var element in document.RootElement.EnumerateArray())
                    {
                        var type = MppProtocol.String(element, "m", 32);
                        // A "b" element carrying a "code" property is treated as a challenge and
                        // ends the connection.
                        if (type is "auth" or "captcha" || (type == "b" && element.TryGetProperty("code", out _)))
                            throw new NotSupportedException("This server requires authentication or a browser challenge. MidiX cannot complete it; use a permitted compatible server.");
                        if (type == "hi") _hello.TrySetResult();
                        // Message is raised for every element, including "hi" and "ch", before
                        // room bookkeeping.
                        Message?.Invoke(element);
                        if (type == "ch" && element.TryGetProperty("ch", out var channel))
                        {
                            var roomId = MppProtocol.String(channel, "_id", 256);
                            if (roomId is { Length: > 0 } && element.TryGetProperty("ppl", out var participants) && participants.ValueKind == JsonValueKind.Array) lock (_gate)
                            {
                                // A pending join is acknowledged when the reported room is the one
                                // requested, or differs from the current room (a redirect), or
                                // repeats the request already joined. For example, with current
                                // "lobby" and request "x", a "lobby" update is ignored as stale,
                                // but "y" completes the join with "y".
                                if (_requestedRoom is { } wanted && (roomId == wanted || roomId != _currentRoom || _requestedRoom == _lastJoinedRequest) && (_roomAck?.TrySetResult(roomId) ?? false))
                                    _lastJoinedRequest = _requestedRoom;
                                // The current room updates on every well-formed "ch", even with no
                                // pending join.
                                _currentRoom = roomId;
                            }
                        }
                    }
                }
                catch (JsonException)
                {
                    // The count never resets, so eight malformed messages over the connection's
                    // life, binary ones included, end it; only the first is logged.
                    if (++malformedMessages == 1) MppProtocol.Log("Ignored malformed MPP message from server.");
                    if (malformedMessages >= 8) throw new InvalidDataException("The server repeatedly sent malformed MPP messages.");
                }
                finally
                {
                    // Drop an occasional oversized message's backing store before the next receive loop iteration.
                    output.SetLength(0);
                    // Example: after a 3 MiB message, capacity drops back to 16 KiB instead of
                    // keeping 3 MiB.
                    if (output.Capacity > RetainedMessageBytes) output.Capacity = buffer.Length;
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex) { error = ex.Message; }
        finally
        {
            // A heartbeat failure outranks the receive error, which is often just the result of
            // the abort.
            error = _transportFailure ?? error;
            var failure = new IOException(error ?? "MPP connection cancelled.");
            // Faulting _hello and any pending acknowledgement releases awaits in ConnectAsync and
            // JoinRoomAsync right away instead of at their timeouts.
            _hello.TrySetException(failure);
            lock (_gate) _roomAck?.TrySetException(failure);
            // Cancelling the lifetime stops the heartbeat and fails any later send or join.
            _lifetime.Cancel();
            // A null argument means the loop ended by cancellation with no recorded error.
            Ended?.Invoke(error);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A repeated or concurrent call returns at once.
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
        _lifetime.Cancel();
        try
        {
            // The close handshake is tried only while the socket can still send a close.
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var close = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "MidiX disconnecting", close.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            MppProtocol.Log($"Close failed: {ex.GetType().Name}: {MppProtocol.SafeText(ex.Message)}");
            // If closing fails or exceeds 2 s, Abort drops the connection so the receive loop can
            // end.
            _socket.Abort();
        }
        // Each loop gets up to 2 s to finish; its errors are already reported through Ended or
        // swallowed here.
        if (_receiver is not null) try { await _receiver.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { }
        if (_heartbeat is not null) try { await _heartbeat.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { }
        // Disposal comes last, after both loops have stopped using these objects.
        _socket.Dispose(); _lifetime.Dispose(); _sendGate.Dispose(); _roomGate.Dispose();
    }
}
