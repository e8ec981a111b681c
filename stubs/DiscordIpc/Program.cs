// Stand-in for the Discord desktop client (not present here). It replaces the client's local IPC
// endpoint so that MidiX's Discord presence (src/Integrations/DiscordRpcManager.cs, DiscordRichPresence
// 1.6.1.70) can connect on Linux, and prints every presence it is sent to stdout.
// The socket is discord-ipc-0 in the first of $XDG_RUNTIME_DIR, $TMPDIR, $TMP, $TEMP that is set,
// else in /temp: the rule the library uses. Frames are a little-endian opcode and length, then UTF-8 JSON.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TORLARIA.Core.MidiX.Stubs.DiscordIpc;

internal static class Program
{
    private const int OpHandshake = 0, OpFrame = 1, OpClose = 2, OpPing = 3, OpPong = 4;

    private static async Task<int> Main()
    {
        string dir = new[] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" }
            .Select(Environment.GetEnvironmentVariable).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "/temp";
        string path = Path.Combine(dir, "discord-ipc-0");
        if (!Directory.Exists(dir))
        {
            Console.Error.WriteLine($"[discord-ipc] {dir} does not exist; set XDG_RUNTIME_DIR or TMPDIR for both programs.");
            return 1;
        }

        using var stop = new CancellationTokenSource();
        void OnSignal(PosixSignalContext context)
        {
            context.Cancel = true;
            stop.Cancel();
        }
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);

        File.Delete(path);
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        // Clients are served one after another: a second client waits in the backlog until the
        // first disconnects. The real client serves several applications at once.
        listener.Listen(1);
        Console.WriteLine($"[discord-ipc] listening on {path}");
        try
        {
            while (true)
            {
                using var connection = await listener.AcceptAsync(stop.Token);
                Console.WriteLine("[discord-ipc] client connected");
                try
                {
                    await ServeAsync(new NetworkStream(connection, ownsSocket: false), stop.Token);
                }
                catch (Exception ex) when (ex is IOException or SocketException or JsonException)
                {
                    Console.WriteLine($"[discord-ipc] connection dropped: {ex.Message}");
                }
                Console.WriteLine("[discord-ipc] client disconnected");
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            File.Delete(path);
            Console.WriteLine("[discord-ipc] stopped");
        }
        return 0;
    }

    private static async Task ServeAsync(Stream stream, CancellationToken token)
    {
        var header = new byte[8];
        while (true)
        {
            try
            {
                await stream.ReadExactlyAsync(header, token);
            }
            catch (EndOfStreamException)
            {
                return;
            }
            int opcode = BinaryPrimitives.ReadInt32LittleEndian(header);
            var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
            await stream.ReadExactlyAsync(body, token);
            var message = JsonNode.Parse(body);
            switch (opcode)
            {
                case OpHandshake:
                    // The client_id is printed but never checked, and READY always carries the
                    // same fixed user. The real client rejects an unknown application id and
                    // reports the signed-in user.
                    Console.WriteLine($"[discord-ipc] handshake v={message?["v"]} client_id={message?["client_id"]}");
                    await WriteAsync(stream, OpFrame, new JsonObject
                    {
                        ["cmd"] = "DISPATCH",
                        ["evt"] = "READY",
                        ["nonce"] = null,
                        ["data"] = JsonNode.Parse("""
                            {"v":1,"config":{"cdn_host":"cdn.discordapp.com","api_endpoint":"//discord.com/api","environment":"production"},
                             "user":{"id":"1","username":"standin","discriminator":"0","global_name":"Stand-in","avatar":null,"bot":false}}
                            """)
                    }, token);
                    break;
                case OpFrame:
                    // No command is ever refused here, whatever its name or arguments. The real
                    // client answers a command it cannot carry out with an ERROR event instead of
                    // echoing it back.
                    var activity = message?["args"]?["activity"];
                    if (message?["cmd"]?.GetValue<string>() == "SET_ACTIVITY")
                    {
                        Console.WriteLine(Describe(activity));
                    }
                    // Answers every command with its own cmd and nonce; SET_ACTIVITY data is the activity.
                    await WriteAsync(stream, OpFrame, new JsonObject
                    {
                        ["cmd"] = message?["cmd"]?.DeepClone(),
                        ["evt"] = null,
                        ["nonce"] = message?["nonce"]?.DeepClone(),
                        ["data"] = activity?.DeepClone()
                    }, token);
                    break;
                case OpPing:
                    await WriteAsync(stream, OpPong, message, token);
                    break;
                case OpClose:
                    return;
            }
        }
    }

    private static string Describe(JsonNode? activity)
    {
        if (activity == null)
            return "[presence] cleared";
        var line = new StringBuilder("[presence]");
        foreach (var (label, node) in new[]
        {
            ("details", activity["details"]), ("state", activity["state"]),
            ("start", activity["timestamps"]?["start"]), ("end", activity["timestamps"]?["end"]),
            ("large_text", activity["assets"]?["large_text"]), ("small_text", activity["assets"]?["small_text"])
        })
        {
            if (node == null)
                continue;
            string text = node.GetValueKind() == JsonValueKind.String ? $"\"{node.GetValue<string>()}\"" : node.ToJsonString();
            // Timestamps are Unix milliseconds; ones inside DateTime's range are shown as UTC times.
            if (label is "start" or "end" && ulong.TryParse(text, out ulong ms) && ms <= 253_402_300_799_999UL)
                text = DateTime.UnixEpoch.AddMilliseconds(ms).ToString("yyyy-MM-ddTHH:mm:ssZ");
            line.Append($" {label}={text}");
        }
        return line.ToString();
    }

    private static async Task WriteAsync(Stream stream, int opcode, JsonNode? payload, CancellationToken token)
    {
        byte[] body = Encoding.UTF8.GetBytes(payload?.ToJsonString() ?? "null");
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        await stream.WriteAsync(frame, token);
    }
}
