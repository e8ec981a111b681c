using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TORLARIA.Core.MidiX.MPP;

namespace TORLARIA.Core.MidiX.Tests;

public class MppLiveTests
{
    /// <summary>Starts the stand-in (stubs/MppServer, copied beside the tests) with the given arguments.</summary>
    private static Process StartStandIn(params string[] arguments)
    {
        // Redirecting input and output requires UseShellExecute off. Status lines are read from
        // stdout and notes are written to stdin.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "MppServer"), arguments)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        return Process.Start(start)!;
    }

    private static async Task WaitForAsync(Func<bool> condition, string what)
    {
        // Polls every 50 ms and gives up once more than 15 s have passed.
        for (var waited = 0; !condition(); waited += 50)
        {
            if (waited > 15_000) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(50, TestContext.Current.CancellationToken);
        }
    }

    [Fact]
    public async Task SessionListsRoomsJoinsOneAndReceivesAnotherPlayersNote()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = StartStandIn("serve", port.ToString());
        Process? player = null;
        await using var session = new MppSession();
        try
        {
            // Waiting for the listening line keeps the clients from connecting before the server
            // is bound.
            Assert.StartsWith("[mpp] listening", await server.StandardOutput.ReadLineAsync(TestContext.Current.CancellationToken));
            player = StartStandIn("play", $"ws://127.0.0.1:{port}/", "jam", "Alice");
            // Alice joins jam before the rooms are listed, so jam shows one participant.
            Assert.StartsWith("[play] joined jam", await player.StandardOutput.ReadLineAsync(TestContext.Current.CancellationToken));

            Assert.True(MppServerCatalog.TryCreateCustom($"ws://127.0.0.1:{port}/", out var custom, out _));
            await session.ConnectAsync(custom!);
            Assert.True(session.Connected);
            // A custom server's default room is lobby, so the session lands there on connect.
            Assert.Equal("lobby", session.CurrentRoom);

            await session.SubscribeRoomsAsync(true);
            await WaitForAsync(() => session.Rooms.Length == 2, "the room list");
            Assert.Equal(["jam  —  1 participants", "lobby  —  1 participants"], session.Rooms.Select(x => x.ToString()));

            await session.JoinRoomAsync("jam");
            Assert.Equal("jam", session.CurrentRoom);
            var people = new List<MppParticipantView>();
            session.Source.CopyParticipants(people);
            Assert.Contains(people, x => x.Name == "Alice");

            // The stand-in player sends "n" with its server time; the session plays it about a second
            // later. MPP names middle C "c3", so "c4" is pitch 72.
            await player.StandardInput.WriteLineAsync("c4 0.8");
            await player.StandardInput.FlushAsync(TestContext.Current.CancellationToken);
            await WaitForAsync(() => session.Source.Statistics.Received == 1, "the relayed note");
            session.Source.CopyParticipants(people);
            Assert.Equal(1, people.Single(x => x.Name == "Alice").ActiveNotes);
            // A velocity of 0.8 × 127 = 101.6, which rounds to 102.
            Assert.Contains(session.Source.GetRenderNotes(0, long.MaxValue), x => x.Note == 72 && x.Velocity == 102);
        }
        finally
        {
            // Killing the processes in finally keeps them from outliving a failed test.
            player?.Kill();
            player?.Dispose();
            server.Kill();
        }
    }

    [Theory]
    [InlineData("a3", 69)]
    [InlineData("cs-1", 13)]
    [InlineData("g8", 127)]
    [InlineData("b9", -1)]
    [InlineData("h4", -1)]
    [InlineData("c10", -1)]
    public void NoteNamesMapToMidiPitches(string name, int expected)
    {
        // With c3 = 60, a3 is 69, cs-1 is 12 + 1 = 13 and g8 is 127. b9 and c10 lie above 127, and
        // h is not a note letter.
        Assert.Equal(expected >= 0, MppProtocol.TryPitch(name, out var pitch));
        if (expected >= 0) Assert.Equal(expected, pitch);
    }

    [Fact]
    public void CustomServerUriBecomesALobbyServerAndBadOnesAreRefused()
    {
        // Surrounding spaces are trimmed. The name becomes host and port, and the website is the
        // same address over http.
        Assert.True(MppServerCatalog.TryCreateCustom(" ws://127.0.0.1:8765/ ", out var server, out _));
        Assert.Equal("127.0.0.1:8765", server!.Name);
        Assert.Equal(new Uri("http://127.0.0.1:8765/"), server.Website);
        Assert.Equal("lobby", server.DefaultRoom);
        // These are refused: a non-ws scheme, user info, a query, and a missing scheme.
        foreach (var bad in new[] { "http://127.0.0.1:8765/", "ws://user:pw@127.0.0.1/", "ws://127.0.0.1/?room=x", "127.0.0.1:8765" })
            Assert.False(MppServerCatalog.TryCreateCustom(bad, out _, out _), bad);
    }

    [Fact]
    public void SavedServersLoadAfterTheBuiltInOnesWithoutDuplicates()
    {
        var path = Path.Combine(Path.GetTempPath(), "midix-mpp-" + Guid.NewGuid().ToString("N"), "mpp-servers.json");
        MppServerCatalog.TryCreateCustom("ws://127.0.0.1:8765/", out var server, out _);
        // The built-in default and the repeated entry are dropped, so exactly one custom server
        // loads after the built-ins. The folder does not exist yet, so saving must create it.
        MppServerCatalog.SaveCustomServers([MppServer.Default, server!, server!], path);
        var loaded = MppServerCatalog.Load(path);
        Assert.Equal(MppServerCatalog.BuiltInServers.Count + 1, loaded.Count);
        Assert.Equal(server, loaded[^1]);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void OwopBinaryNotesDecodeAndTruncatedFramesAreRejected()
    {
        // Header: type 1, sender id 7, time 1000 ms; records: key, velocity 0..255, delta ms.
        var frame = new byte[17 + 9];
        // A 17-byte header (type at 0, sender in bytes 1 to 8, time at 9) is followed by three
        // 3-byte records.
        frame[0] = 1;
        frame[1] = 7;
        BitConverter.TryWriteBytes(frame.AsSpan(9), 1000UL);
        // Key 39 decodes as pitch 60 and velocity 255 as 127. Velocity 0 is a release, 40 ms
        // later. The third record yields no note.
        new byte[] { 39, 255, 0, 39, 0, 40, 100, 255, 5 }.CopyTo(frame, 17);
        var notes = new List<MppWireNote>();
        Assert.True(MppBinaryProtocol.Decode(frame, MppBinaryFormat.Owop, notes.Add));
        Assert.Equal([new("7", 60, 127, false, 1000, 0), new("7", 60, 0, true, 1000, 40)], notes);
        // One byte short leaves 8 record bytes, which is not a whole number of 3-byte records.
        Assert.False(MppBinaryProtocol.Decode(frame.AsSpan(0, frame.Length - 1), MppBinaryFormat.Owop, notes.Add));
    }
}
