// Stand-in for the public multiplayer-piano (MPP) servers that MidiX's live client connects to
// (multiplayerpiano.com and the others in MppServer's catalog, unreachable here). Written from
// MidiX's client code (src/MPP/MppClient.cs, MppSession.cs, MppProtocol.cs), not from any server's source.
// Frames are text WebSocket messages holding a JSON array of objects, each with "m" naming the
// message. Served: "hi", "t", "ch", "+ls"/"-ls", "n" and "userset" (used only by play mode to set
// its name). Binary note formats (OWOP, C30) are only read for those built-in servers, so JSON only.
//   MppServer serve PORT                    listens on ws://127.0.0.1:PORT/
//   MppServer play URI ROOM NAME            joins ROOM as NAME and plays lines from stdin:
//                                           "c4 0.8" press, "-c4" release, "wait 500" (ms)
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace TORLARIA.Core.MidiX.Stubs.MppServer;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "serve" && int.TryParse(args[1], out var port) && port is > 0 and < 65536)
            return await Server.RunAsync(port);
        if (args.Length == 4 && args[0] == "play" && Uri.TryCreate(args[1], UriKind.Absolute, out var uri))
            return await Player.RunAsync(uri, args[2], args[3]);
        Console.Error.WriteLine("usage: MppServer serve PORT | MppServer play ws://127.0.0.1:PORT/ ROOM NAME");
        return 2;
    }

    internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    internal static byte[] Frame(params JsonObject[] messages) => Encoding.UTF8.GetBytes(new JsonArray(messages).ToJsonString());

    internal static string? Text(JsonNode? node, string key) =>
        node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>Reads one whole message; null when the peer closes.</summary>
    internal static async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync(WebSocket socket, CancellationToken token)
    {
        var buffer = new byte[16 * 1024];
        using var output = new MemoryStream();
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer.AsMemory(), token);
            if (received.MessageType == WebSocketMessageType.Close) return null;
            output.Write(buffer, 0, received.Count);
            if (output.Length > 1024 * 1024) throw new InvalidDataException("Message too large.");
            if (received.EndOfMessage) return (received.MessageType, output.ToArray());
        }
    }
}

/// <summary>
/// Rooms live only in memory, are created by the first join and vanish when the last member leaves.
/// Unlike the public servers, they have no owner, no crown and no way to change their settings.
/// </summary>
internal static class Server
{
    private sealed class Connection(WebSocket socket, string id)
    {
        internal readonly WebSocket Socket = socket;
        internal readonly string Id = id;
        internal readonly Channel<byte[]> Outbox = Channel.CreateUnbounded<byte[]>(new() { SingleReader = true });
        internal string Name = "Anonymous";
        internal string Color = "#" + id[..6];
        internal string? Room;
        internal bool ListSubscriber;
        internal JsonObject Participant() => new() { ["_id"] = Id, ["id"] = Id, ["name"] = Name, ["color"] = Color };
        internal void Send(params JsonObject[] messages) => Outbox.Writer.TryWrite(Program.Frame(messages));
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<string, List<Connection>> Rooms = new(StringComparer.Ordinal);
    private static readonly List<Connection> Connections = [];

    internal static async Task<int> RunAsync(int port)
    {
        using var listener = new HttpListener();
        // Only plain ws on the loopback address is offered, with no TLS, so a client that insists
        // on wss cannot connect the way it does to a public server.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"[mpp] listening on ws://127.0.0.1:{port}/");
        while (true)
        {
            var context = await listener.GetContextAsync();
            if (!context.Request.IsWebSocketRequest || context.Request.Url?.AbsolutePath != "/")
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                continue;
            }
            _ = ServeAsync(context);
        }
    }

    private static async Task ServeAsync(HttpListenerContext context)
    {
        WebSocket socket;
        try { socket = (await context.AcceptWebSocketAsync(null)).WebSocket; }
        catch (Exception ex) { Console.WriteLine($"[mpp] handshake failed: {ex.Message}"); return; }
        var connection = new Connection(socket, Convert.ToHexString(Guid.NewGuid().ToByteArray())[..24].ToLowerInvariant());
        lock (Gate) Connections.Add(connection);
        Console.WriteLine($"[mpp] {connection.Id} connected");
        var sender = SendLoopAsync(connection);
        try
        {
            while (await Program.ReceiveAsync(socket, CancellationToken.None) is { } message)
            {
                if (message.Type != WebSocketMessageType.Text) continue;
                JsonNode? root;
                try { root = JsonNode.Parse(message.Data); }
                catch (JsonException) { continue; }
                if (root is not JsonArray items) continue;
                foreach (var item in items) lock (Gate) Handle(connection, item as JsonObject);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or InvalidDataException or HttpListenerException or IOException) { }
        finally
        {
            lock (Gate) { Leave(connection); Connections.Remove(connection); }
            // The send loop finishes first, so the close never overlaps a send.
            connection.Outbox.Writer.TryComplete();
            await sender;
            if (socket.State == WebSocketState.CloseReceived)
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); }
                catch (WebSocketException) { }
            socket.Dispose();
            Console.WriteLine($"[mpp] {connection.Id} disconnected");
        }
    }

    private static async Task SendLoopAsync(Connection connection)
    {
        try
        {
            await foreach (var frame in connection.Outbox.Reader.ReadAllAsync())
                await connection.Socket.SendAsync(frame.AsMemory(), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or IOException or HttpListenerException) { }
    }

    /// <summary>Always called under Gate; replies are queued in order on each connection's outbox.</summary>
    private static void Handle(Connection connection, JsonObject? message)
    {
        // Messages not named in the cases below, such as chat, are dropped without a reply. The
        // public servers relay chat to everyone in the room.
        switch (Program.Text(message, "m"))
        {
        case "hi":
            connection.Send(new JsonObject
            {
                ["m"] = "hi", ["t"] = Program.Now, ["u"] = connection.Participant(), ["permissions"] = new JsonObject(), ["motd"] = "MidiX local MPP stand-in",
            });
            break;
        case "t":
            // The client takes "e" as its own send time echoed back and "t" as the server's clock.
            var reply = new JsonObject { ["m"] = "t", ["t"] = Program.Now };
            if (message!["e"] is JsonValue e) reply["e"] = e.DeepClone();
            connection.Send(reply);
            break;
        case "userset" when message!["set"] is JsonObject set:
            if (Program.Text(set, "name") is { Length: > 0 and <= 40 } name) connection.Name = name;
            if (Program.Text(set, "color") is { Length: 7 } color && color[0] == '#') connection.Color = color;
            if (connection.Room is { } current) Broadcast(current, Participant(connection), null);
            break;
        case "ch" when Program.Text(message, "_id") is { Length: > 0 and <= 256 } room:
            if (connection.Room != room)
            {
                Leave(connection);
                if (!Rooms.TryGetValue(room, out var members)) Rooms[room] = members = [];
                members.Add(connection);
                connection.Room = room;
                Broadcast(room, Participant(connection), connection);
                PublishRoom(room);
            }
            Console.WriteLine($"[mpp] {connection.Id} ({connection.Name}) in room {room}");
            connection.Send(new JsonObject
            {
                ["m"] = "ch", ["ch"] = RoomInfo(room), ["p"] = connection.Id,
                ["ppl"] = new JsonArray(Rooms[room].Select(x => (JsonNode)x.Participant()).ToArray()),
            });
            break;
        case "+ls":
            connection.ListSubscriber = true;
            connection.Send(new JsonObject
            {
                ["m"] = "ls", ["c"] = true, ["u"] = new JsonArray(Rooms.Keys.Select(x => (JsonNode)RoomInfo(x)).ToArray()),
            });
            break;
        case "-ls":
            connection.ListSubscriber = false;
            break;
        // Notes are relayed as fast as they arrive, with no note quota. The public servers cap how
        // many notes a participant may send.
        case "n" when connection.Room is { } noteRoom && message!["n"] is JsonArray notes:
            var relay = new JsonObject { ["m"] = "n", ["n"] = notes.DeepClone(), ["p"] = connection.Id };
            relay["t"] = message["t"] is JsonValue t ? t.DeepClone() : Program.Now;
            Broadcast(noteRoom, relay, connection);
            break;
        }
    }

    private static JsonObject Participant(Connection connection)
    {
        var message = connection.Participant();
        message["m"] = "p";
        return message;
    }

    /// <summary>
    /// Every room is reported as visible, with chat on and the same color, whatever its first
    /// member asked for. The public servers keep per-room settings.
    /// </summary>
    private static JsonObject RoomInfo(string room) => new()
    {
        ["_id"] = room, ["id"] = room, ["count"] = Rooms.TryGetValue(room, out var members) ? members.Count : 0,
        ["settings"] = new JsonObject { ["visible"] = true, ["chat"] = true, ["color"] = "#3b5054" },
    };

    private static void Leave(Connection connection)
    {
        if (connection.Room is not { } room) return;
        connection.Room = null;
        var members = Rooms[room];
        members.Remove(connection);
        Broadcast(room, new JsonObject { ["m"] = "bye", ["p"] = connection.Id }, null);
        if (members.Count == 0) Rooms.Remove(room);
        PublishRoom(room);
    }

    /// <summary>Tells room-list subscribers the room's new count, or that it is gone once empty.</summary>
    private static void PublishRoom(string room)
    {
        var info = RoomInfo(room);
        if (!Rooms.ContainsKey(room)) info["removed"] = true;
        var frame = Program.Frame(new JsonObject { ["m"] = "ls", ["c"] = false, ["u"] = new JsonArray(info) });
        foreach (var connection in Connections)
            if (connection.ListSubscriber) connection.Outbox.Writer.TryWrite(frame);
    }

    private static void Broadcast(string room, JsonObject message, Connection? except)
    {
        if (!Rooms.TryGetValue(room, out var members)) return;
        var frame = Program.Frame(message);
        foreach (var member in members)
            if (member != except) member.Outbox.Writer.TryWrite(frame);
    }
}

internal static class Player
{
    internal static async Task<int> RunAsync(Uri uri, string room, string name)
    {
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(uri, CancellationToken.None);
        async Task Send(JsonObject message) =>
            await socket.SendAsync(Program.Frame(message).AsMemory(), WebSocketMessageType.Text, true, CancellationToken.None);
        async Task<JsonObject> Expect(string type)
        {
            while (await Program.ReceiveAsync(socket, CancellationToken.None) is { } frame)
                if (JsonNode.Parse(frame.Data) is JsonArray items)
                    foreach (var item in items)
                        if (Program.Text(item, "m") == type) return (JsonObject)item!;
            throw new IOException($"The server closed the connection before sending \"{type}\".");
        }

        await Send(new JsonObject { ["m"] = "hi", ["version"] = 1, ["protocol"] = 1 });
        var hi = await Expect("hi");
        // Server clock minus local clock; both run on this machine, so it is near zero.
        var offset = hi["t"]!.GetValue<long>() - Program.Now;
        await Send(new JsonObject { ["m"] = "userset", ["set"] = new JsonObject { ["name"] = name } });
        await Send(new JsonObject { ["m"] = "ch", ["_id"] = room });
        var ch = await Expect("ch");
        Console.WriteLine($"[play] joined {Program.Text(ch["ch"], "_id")} as {Program.Text(ch, "p")} with {(ch["ppl"] as JsonArray)?.Count} participant(s)");
        // Drains the server's later messages (joins, notes, heartbeats) so the socket keeps flowing.
        var drain = Task.Run(async () => { try { while (await Program.ReceiveAsync(socket, CancellationToken.None) is not null) { } } catch (WebSocketException) { } });

        while (Console.ReadLine() is { } line)
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith('#')) continue;
            if (parts[0] == "wait" && parts.Length == 2 && int.TryParse(parts[1], out var ms))
            {
                await Task.Delay(ms);
                continue;
            }
            var note = parts[0].StartsWith('-')
                ? new JsonObject { ["n"] = parts[0][1..], ["s"] = 1 }
                : new JsonObject { ["n"] = parts[0], ["v"] = parts.Length > 1 && double.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0.5 };
            await Send(new JsonObject { ["m"] = "n", ["t"] = Program.Now + offset, ["n"] = new JsonArray(note) });
        }
        // Lets the last notes leave before closing.
        await Task.Delay(200);
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
        await drain.WaitAsync(TimeSpan.FromSeconds(2)).ContinueWith(_ => { });
        Console.WriteLine("[play] done");
        return 0;
    }
}
