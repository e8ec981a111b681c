/*
 * Persists, as indented JSON in the local application-data folder, whether the OpenGL visualiser
 * is blocked and when a GPU probe last passed. RecordDriverFault and RecordProbePass each load the
 * current record, change a few fields and save it back, so fields they do not touch survive. Save
 * stamps UpdatedUtc on every write. Load, Save and Clear swallow I/O and JSON errors, so a missing
 * or corrupt file reads as a default record with OpenGL enabled and no fresh pass.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace TORLARIA.Core.MidiX.Diagnostics;

/// <summary>
/// Sticky record of whether MidiX's OpenGL visualiser is blocked on this machine.
/// Lives in the TORLARIA local application-data folder.
/// </summary>
internal sealed class MidiXGpuState
{
    /// <summary>Maximum age of a recorded probe pass before it is no longer trusted.</summary>
    internal static readonly TimeSpan ProbeFreshness = TimeSpan.FromDays(7);

    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    public bool DisableOpenGl { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string Driver { get; set; } = string.Empty;
    public string UpdatedUtc { get; set; } = string.Empty;
    public string ProbePassedUtc { get; set; } = string.Empty;

    /// <summary>True when a successful probe was recorded recently enough to trust.</summary>
    internal bool HasFreshProbePass
    {
        get
        {
            // A blocked machine never counts as freshly passed, whatever timestamp the file holds.
            if (DisableOpenGl || string.IsNullOrWhiteSpace(ProbePassedUtc))
            {
                return false;
            }

            // A timestamp without an offset is read as UTC. Example: a pass recorded 8 days ago
            // falls outside the 7-day window and returns false, as does an unparsable string.
            return DateTime.TryParse(
                       ProbePassedUtc,
                       CultureInfo.InvariantCulture,
                       DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                       out DateTime passed)
                   && DateTime.UtcNow - passed < ProbeFreshness;
        }
    }

    /// <summary>
    /// SpecialFolderOption.Create makes the base folder exist when the path is resolved, and Save
    /// creates the TORLARIA subfolder.
    /// </summary>
    internal static string DirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TORLARIA");

    internal static string FilePath => Path.Combine(DirectoryPath, "midix-gpu.json");

    internal static MidiXGpuState Load()
    {
        try
        {
            // A JSON null deserialises to null and is replaced with a default record.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<MidiXGpuState>(File.ReadAllText(FilePath)) ?? new MidiXGpuState()
                : new MidiXGpuState();
        }
        catch
        {
            return new MidiXGpuState();
        }
    }

    internal void Save()
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            // The round-trip "o" format in UTC is the same form HasFreshProbePass parses.
            UpdatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, SerializerOptions));
        }
        catch
        {
            // Best effort only.
        }
    }

    internal static void Clear()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }
        catch
        {
            // Best effort only.
        }
    }

    /// <summary>Blocks the OpenGL visualiser after a driver fault.</summary>
    internal static void RecordDriverFault(string reason, string detail, string driver = "")
    {
        MidiXGpuState state = Load();
        state.DisableOpenGl = true;
        state.Reason = reason;
        state.Detail = detail;
        // An empty or whitespace driver keeps the previously recorded one.
        if (!string.IsNullOrWhiteSpace(driver))
        {
            state.Driver = driver;
        }

        // The previous pass timestamp is dropped together with blocking OpenGL.
        state.ProbePassedUtc = string.Empty;
        state.Save();
    }

    /// <summary>Records a successful probe.</summary>
    internal static void RecordProbePass(string driver)
    {
        MidiXGpuState state = Load();
        // This unblocks OpenGL but leaves the Reason and Detail from any earlier fault in the
        // file.
        state.DisableOpenGl = false;
        state.Driver = driver;
        state.ProbePassedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        state.Save();
    }
}
