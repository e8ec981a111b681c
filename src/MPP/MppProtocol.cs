/*
 * Reads MPP message fields, turns note keys into MIDI pitches, cleans text for logs, and loads or
 * saves the list of servers. The protocol helpers return null or false on bad input instead of
 * throwing, so callers can skip fields they don't recognise. The catalog always starts from the
 * built-in servers. It then adds file entries that pass validation and have a new endpoint, up to
 * a total of 32. Saving writes only the entries whose endpoints are not built in, through a
 * temporary file that is then moved over the target.
 */
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TORLARIA.Core.Common;

namespace TORLARIA.Core.MidiX.MPP;

internal sealed record MppRoom(string Id, int? Count)
{
    /// <summary>
    /// Shows the participant count only when it is known, for example "lobby  —  5 participants";
    /// otherwise it shows the bare id.
    /// </summary>
    public override string ToString() => Count.HasValue ? $"{Id}  —  {Count} participants" : Id;
}

internal readonly record struct MppNote(string Participant, int Pitch, int Velocity, bool Release, long DueUs);

internal static class MppProtocol
{
    private static readonly LoggerService Logger = new();

    /// <summary>
    /// Returns null when the element is not an object, the key is missing, the value is not a
    /// string, or the value is longer than max characters.
    /// </summary>
    internal static string? String(JsonElement value, string key, int max = 256) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString() is { Length: var length } text && length <= max ? text : null
            : null;

    internal static double? Number(JsonElement value, string key)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(key, out var item)) return null;
        // Accepts a JSON number or a numeric string parsed with the invariant culture. Any
        // non-finite result is rejected, so "NaN" or "Infinity" yields null.
        if (!(item.ValueKind == JsonValueKind.Number ? item.TryGetDouble(out var number) :
            item.ValueKind == JsonValueKind.String && double.TryParse(
                item.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) ||
            !double.IsFinite(number))
            return null;
        return number;
    }

    internal static bool TryPitch(string? key, out int pitch)
    {
        pitch = 0;
        if (key is not { Length: >= 2 and <= 5 }) return false;
        // An unknown letter gives -1000, so the value stays negative even after the sharp
        // increment and is rejected by the check below.
        var semitone = key[0] switch { 'c' => 0, 'd' => 2, 'e' => 4, 'f' => 5, 'g' => 7, 'a' => 9, 'b' => 11, _ => -1000 };
        // An 's' in second position marks a sharp, so the octave digits start one character later.
        var digits = key[1] == 's' ? 2 : 1;
        if (digits == 2) semitone++;
        if (!int.TryParse(key.AsSpan(digits), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var octave) ||
            octave is < -2 or > 9 || semitone < 0) return false;
        // For example, "cs3" gives semitone 1 and octave 3, so (3+2)*12+1 = 61; "c-2" maps to 0.
        pitch = (octave + 2) * 12 + semitone;
        // High octaves can still fall outside 0–127: "b8" gives 10*12+11 = 131 and returns false.
        return pitch is >= 0 and < 128;
    }

    internal static string SafeText(string value, int max = 120)
    {
        // Truncates to max characters first and then replaces each character in place, so the
        // length is kept. Control characters and the U+202A–U+202E direction embedding and
        // override characters become spaces.
        var chars = value.AsSpan(0, Math.Min(value.Length, max)).ToArray();
        for (var i = 0; i < chars.Length; i++)
            if (char.IsControl(chars[i]) || (int)chars[i] is >= 0x202A and <= 0x202E) chars[i] = ' ';
        return new string(chars);
    }

    internal static void Log(string message)
    {
        // The lock on the shared static Logger stops concurrent callers from interleaving output.
        // Messages are cleaned and capped at 500 characters.
        lock (Logger) Logger.Log("MidiX/MPP", SafeText(message, 500), ConsoleColor.Magenta, ConsoleColor.White);
    }
}

internal static class MppServerCatalog
{
    /// <summary>
    /// The built-in servers come first in every loaded list, and their endpoints seed the duplicate
    /// checks in Load and SaveCustomServers.
    /// </summary>
    internal static IReadOnlyList<MppServer> BuiltInServers { get; } = Array.AsReadOnly(new[]
    {
        MppServer.Default,
        MppServer.Ctr,
        MppServer.Auto,
        MppServer.Net,
        MppServer.Dev,
        MppServer.Owop,
        MppServer.C30,
    });

    private const int MaximumCatalogBytes = 64 * 1024;
    private const int MaximumUriLength = 2_048;
    internal const int MaximumServers = 32;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TORLARIA", "MidiX", "mpp-servers.json");

    internal static bool TryCreateCustom(string? address, out MppServer? server, out string error)
    {
        server = null;
        address = address?.Trim();
        // The input is trimmed before the length and absolute-URI checks, so surrounding spaces
        // never cause a rejection.
        if (string.IsNullOrEmpty(address) || address.Length > MaximumUriLength ||
            !Uri.TryCreate(address, UriKind.Absolute, out var endpoint))
        {
            error = "Enter an absolute ws:// or wss:// server URI (up to 2,048 characters).";
            return false;
        }

        if (!TryValidateEndpoint(endpoint, out error)) return false;

        // Derives the site address from the endpoint: wss becomes https, anything else becomes
        // http. A default port is dropped so no explicit port appears, and the path, query and
        // fragment are cleared.
        var website = new UriBuilder(endpoint)
        {
            Scheme = endpoint.Scheme == "wss" ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
            Port = endpoint.IsDefaultPort ? -1 : endpoint.Port,
            Path = "/",
            Query = "",
            Fragment = ""
        }.Uri;
        // The display name is the cleaned host-and-port authority, capped at 100 characters, and
        // the room starts as "lobby".
        server = new MppServer(MppProtocol.SafeText(endpoint.Authority, 100), website, endpoint, "lobby");
        return true;
    }

    internal static bool TryValidateEndpoint(Uri? endpoint, out string error)
    {
        error = "";
        // The checks run in order and only the first failure sets the message; an empty message
        // means the endpoint is accepted.
        if (endpoint is not { IsAbsoluteUri: true } ||
            endpoint.Scheme is not ("ws" or "wss") ||
            string.IsNullOrEmpty(endpoint.Host) ||
            endpoint.AbsoluteUri.Length > MaximumUriLength ||
            endpoint.OriginalString.Length > MaximumUriLength)
            error = "Enter an absolute ws:// or wss:// server URI (up to 2,048 characters).";
        else if (ContainsControlCharacters(endpoint.OriginalString))
            error = "The server URI cannot contain control characters.";
        else if (!string.IsNullOrEmpty(endpoint.UserInfo))
            error = "Server URIs containing a username or password are not supported.";
        else if (!string.IsNullOrEmpty(endpoint.Query))
            error = "Server URIs containing query parameters are not supported.";
        else if (!string.IsNullOrEmpty(endpoint.Fragment))
            error = "Remove the fragment (#...) from the server URI.";
        return error.Length == 0;
    }

    private static bool ContainsControlCharacters(string text)
    {
        foreach (var ch in text)
            if (char.IsControl(ch)) return true;
        return false;
    }

    internal static IReadOnlyList<MppServer> Load(string? path = null)
    {
        // Problems with the file are logged rather than thrown. The caller still receives the
        // built-ins plus any entries accepted before the failure.
        var servers = new List<MppServer>(BuiltInServers);
        var endpoints = new HashSet<Uri>();
        foreach (var server in BuiltInServers) endpoints.Add(server.Endpoint);
        try
        {
            path ??= DefaultPath;
            if (!File.Exists(path)) return servers;
            using var stream = File.OpenRead(path);
            // The size is checked before parsing so an oversized file is never read into a
            // document.
            if (stream.Length > MaximumCatalogBytes)
                throw new InvalidDataException($"The configured server list exceeds 64 KiB.");
            using var doc = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 24 });
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                throw new JsonException("Expected a server array.");
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // The bound counts the built-in entries, so with seven built-ins at most 25 file
                // entries are added.
                if (servers.Count == MaximumServers) break; // built-in and file profiles share one bound
                try
                {
                    var server = JsonSerializer.Deserialize<MppServer>(item);
                    // An entry that fails validation or repeats an endpoint already listed is
                    // skipped without a message. The inner catch keeps one malformed entry from
                    // discarding the rest.
                    if (IsValidServer(server) && endpoints.Add(server.Endpoint)) servers.Add(server);
                }
                catch (Exception ex) when (ex is JsonException or ArgumentException or FormatException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException or ArgumentException)
        {
            MppProtocol.Log($"Could not read configured servers: {ex.Message}");
        }
        return servers;
    }

    /// <summary>Replaces the editable endpoints while preserving the fixed first-party entries.</summary>
    internal static void SaveCustomServers(IEnumerable<MppServer> servers, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(servers);
        var custom = new List<MppServer>();
        var endpoints = new HashSet<Uri>();
        foreach (var server in BuiltInServers) endpoints.Add(server.Endpoint);
        foreach (var server in servers)
        {
            if (!IsValidServer(server))
                throw new ArgumentException("The server list contains invalid server details.", nameof(servers));
            // A duplicate endpoint, including one that matches a built-in, is dropped silently.
            // Only new endpoints count toward the limit.
            if (endpoints.Add(server.Endpoint))
            {
                if (BuiltInServers.Count + custom.Count == MaximumServers)
                    throw new ArgumentException($"The server list supports up to {MaximumServers} servers.", nameof(servers));
                custom.Add(server);
            }
        }

        // The size is checked before anything touches the disk, so an oversized list leaves the
        // existing file unchanged.
        var data = JsonSerializer.SerializeToUtf8Bytes(custom, JsonOptions);
        if (data.Length > MaximumCatalogBytes)
            throw new InvalidDataException("The configured server list exceeds 64 KiB.");

        path = Path.GetFullPath(path ?? DefaultPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name next to the target lets File.Move replace the target in a single
        // step.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(temporary, data);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and File.Delete does
            // nothing for a missing file. This mainly removes leftovers from a failed write or
            // move.
            try { File.Delete(temporary); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MppProtocol.Log($"Could not remove temporary server list: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Applies the same endpoint rules as user input, plus a bounded name and room, a defined
    /// BinaryNotes value, and an absolute http or https site with a host.
    /// </summary>
    private static bool IsValidServer(MppServer? server) =>
        server is not null &&
        !string.IsNullOrWhiteSpace(server.Name) &&
        server.Name.Length <= 100 &&
        !string.IsNullOrWhiteSpace(server.DefaultRoom) &&
        server.DefaultRoom.Length <= 256 &&
        Enum.IsDefined(server.BinaryNotes) &&
        TryValidateEndpoint(server.Endpoint, out _) &&
        server.Website is { IsAbsoluteUri: true } website &&
        website.Scheme is "http" or "https" &&
        !string.IsNullOrEmpty(website.Host) &&
        website.AbsoluteUri.Length <= MaximumUriLength;
}
