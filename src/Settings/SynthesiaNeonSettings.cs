/*
 * Holds the renderer's style choices and numeric tuning as a System.Text.Json settings object.
 * Normalize repairs the instance in place and returns it for chaining. Style strings snap to the
 * canonical spelling of an allowed choice or to a default, the background color is validated and
 * upper-cased, intensities and keyboard height are clamped, and non-finite numbers are replaced by
 * their defaults. Clone produces a copy that shares no mutable state with the original, extension
 * data included.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace TORLARIA.Core.MidiX.Settings;

public sealed class SynthesiaNeonSettings
{
    private static readonly string[] NoteStyleChoices = ["Synthesia 9", "Synthesia 10", "Glow"];
    private static readonly string[] KeyboardStyleChoices =
        ["Synthesia 7", "Synthesia 8", "Synthesia 9", "Synthesia 9 Alt", "Glow", "Glow Alt"];
    private static readonly string[] SparkleStyleChoices = ["Normal", "Rounded", "Flame"];

    public string NoteStyle { get; set; } = "Glow";
    public string KeyboardStyle { get; set; } = "Glow";
    public string SparkleStyle { get; set; } = "Normal";
    public string BackgroundColor { get; set; } = "#080808";
    public bool GlowEnabled { get; set; } = true;
    public double GlowIntensity { get; set; } = 0.22;
    public bool NoteOutlines { get; set; } = true;
    public static IReadOnlyList<string> AvailableNoteStyles => NoteStyleChoices;
    public static IReadOnlyList<string> AvailableKeyboardStyles => KeyboardStyleChoices;
    public static IReadOnlyList<string> AvailableSparkleStyles => SparkleStyleChoices;
    public bool KeyboardLighting { get; set; } = true;
    public bool KeyboardGlowEnabled { get; set; } = true;
    public double KeyboardGlowIntensity { get; set; } = 0.5;
    public bool ShowGrid { get; set; } = true;
    public bool ShowParticles { get; set; } = true;
    public double KeyboardHeight { get; set; } = 0.16;
    public bool AntiAliasing { get; set; } = true;

    /// <summary>
    /// Left out of written JSON while false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool VisualizePitchBends { get; set; }

    /// <summary>
    /// Unknown JSON properties are collected here on read and written back out, so settings this
    /// class does not model survive a load and save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? AdditionalSettings { get; set; }

    public SynthesiaNeonSettings Clone()
    {
        // MemberwiseClone shares the dictionary reference, so the dictionary is rebuilt and each
        // JsonElement is cloned to detach it from the original's parsed document.
        var clone = (SynthesiaNeonSettings)MemberwiseClone();
        clone.AdditionalSettings = AdditionalSettings?.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Clone());

        return clone;
    }

    public SynthesiaNeonSettings Normalize()
    {
        NoteStyle = NormalizeChoice(NoteStyle, NoteStyleChoices, "Glow");
        KeyboardStyle = NormalizeChoice(KeyboardStyle, KeyboardStyleChoices, "Glow");
        SparkleStyle = NormalizeChoice(SparkleStyle, SparkleStyleChoices, "Normal");
        BackgroundColor = NormalizeColor(BackgroundColor, "#080808");
        GlowIntensity = double.IsFinite(GlowIntensity) ? Math.Clamp(GlowIntensity, 0, 1) : 0.22;
        KeyboardGlowIntensity = double.IsFinite(KeyboardGlowIntensity)
            ? Math.Clamp(KeyboardGlowIntensity, 0, 1) : 0.5;
        KeyboardHeight = double.IsFinite(KeyboardHeight)
            ? Math.Clamp(KeyboardHeight, 0.08, 0.30) : 0.16;
        return this;
    }

    /// <summary>
    /// Needs '#' followed by 6 or 8 hex digits; 8 digits still fit in a uint, and signs or spaces
    /// fail the parse.
    /// </summary>
    public static bool IsValidColor(string? value) =>
        value is { Length: 7 or 9 } &&
        value[0] == '#' &&
        uint.TryParse(value.AsSpan(1), NumberStyles.AllowHexSpecifier,
            CultureInfo.InvariantCulture, out _);

    /// <summary>
    /// Null becomes empty and fails validation; " #1a2b3c" becomes "#1A2B3C".
    /// </summary>
    private static string NormalizeColor(string? value, string fallback)
    {
        string color = value?.Trim() ?? "";
        return IsValidColor(color) ? color.ToUpperInvariant() : fallback;
    }

    /// <summary>
    /// Matching trims and ignores case but returns the array's spelling, so "glow " becomes "Glow";
    /// null or unmatched input gives the fallback.
    /// </summary>
    private static string NormalizeChoice(string? value, string[] choices, string fallback) =>
        choices.FirstOrDefault(choice =>
            choice.Equals(value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? fallback;
}
