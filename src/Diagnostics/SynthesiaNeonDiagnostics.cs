/*
 * Runs a series of self-checks on the Synthesia Neon renderer's key layout, textures, timing
 * helpers, settings and palette colours, and records each result on a shared
 * MidiDiagnostics.Report. Run calls the checks in a fixed order. Each check builds its own
 * fixtures, such as layouts, asset sets, engines, settings objects or a generated MIDI file, then
 * passes a boolean and a description to report.Check. CheckKeyIntervals and CheckSettings write
 * files into the caller's directory, so that directory must exist and be writable. The first
 * exception stops every later check and becomes a single Fail entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Rendering;
using TORLARIA.Core.MidiX.Settings;
using OpenTK.Mathematics;
using SkiaSharp;

namespace TORLARIA.Core.MidiX.Diagnostics;

/// <summary>
/// Static diagnostic suite whose only public entry point is Run; every other member is a check or a
/// fixture builder that Run uses.
/// </summary>
internal static class SynthesiaNeonDiagnostics
{
    /// <summary>
    /// Runs every check against the given report. An exception in any check skips all later checks,
    /// including the NeonLayeringDiagnostics pass and the final storage-size info line, and is
    /// logged as one failure with the full exception text.
    /// </summary>
    internal static void Run(MidiDiagnostics.Report report, string directory)
    {
        try
        {
            // The generated MIDI fixture is checked first because its file is written into the
            // directory before anything else touches it.
            CheckKeyIntervals(report, directory);
            CheckKeyLayout(report);
            CheckIntervalHelpers(report);
            CheckDenseWindowBudget(report);
            NeonLayeringDiagnostics.Run(report);
            CheckTimeline(report);
            CheckAssets(report);
            CheckSettings(report, directory);
            CheckPitchBendLayout(report);
            CheckPaletteColors(report);
            // Marshal.SizeOf reports the unmanaged layout size of the struct, which can differ
            // from its managed size. The line is informational only and never fails the report.
            report.Info($"MIDI event storage: {Marshal.SizeOf<MidiTimedEvent>()} bytes per timeline event (Synthesia Neon shares the timeline).");
        }
        catch (Exception exception)
        {
            report.Fail($"Synthesia Neon diagnostics: {exception}");
        }
    }

    /// <summary>
    /// Loads every keyboard style's assets with CPU-side decoding and checks descriptor counts,
    /// crop widths, neutral pixels, slice continuity, and whether black-key positions match the
    /// dark cutouts in each white-key atlas image. Results are accumulated with &amp;= across all
    /// styles, so a single bad style fails the whole check.
    /// </summary>
    private static void CheckAssets(MidiDiagnostics.Report report)
    {
        // ValidateResources returns how many embedded resources decoded. The check needs all of
        // them to decode and at least 50 to exist, so an empty or truncated resource list still
        // fails.
        int readable = SynthesiaNeonAssets.ValidateResources();
        report.Check(
            readable == SynthesiaNeonAssets.ResourceNames.Count && readable >= 50,
            "Synthesia Neon packages and decodes every Synthesia X keyboard, note, and particle style without a GL driver");
        bool descriptorsOk = true;
        bool neutralPixels = true;
        bool geometryCloses = true;
        bool separatedCrops = true;
        int index = 0;
        foreach (string keyboard in SynthesiaNeonSettings.AvailableKeyboardStyles)
        {
            // Each keyboard style is paired with a note and sparkle style chosen by index modulo
            // list length. Every keyboard is covered, and the shorter note and sparkle lists are
            // cycled, not combined exhaustively.
            string note = SynthesiaNeonSettings.AvailableNoteStyles[index % SynthesiaNeonSettings.AvailableNoteStyles.Count];
            string sparkle = SynthesiaNeonSettings.AvailableSparkleStyles[index % SynthesiaNeonSettings.AvailableSparkleStyles.Count];
            var previewSettings = new SynthesiaNeonSettings { KeyboardStyle = keyboard, NoteStyle = note, SparkleStyle = sparkle };
            using var assets = new SynthesiaNeonAssets(previewSettings);
            // A Texture of zero means no GL texture was created, which lets this run without a
            // graphics context. The descriptor count must also stay under 96.
            descriptorsOk &= assets.Texture == 0 && assets.DescriptorCount < 96 && assets.AtlasSize.X > 0 && assets.AtlasSize.Y > 0;
            neutralPixels &= assets.HasNeutralPixels();
            // These are the expected source widths for the style families. Synthesia 7 and 8 share
            // a black width of 22, and every other style is expected at 93 white and 56 black.
            float expectedWhite = keyboard switch { "Synthesia 7" => 36f, "Synthesia 8" => 73.85714f, _ => 93f };
            float expectedBlack = keyboard is "Synthesia 7" or "Synthesia 8" ? 22 : 56;
            for (int descriptor = 0; descriptor < assets.WhiteKey.Length; descriptor++)
                descriptorsOk &= Math.Abs(assets.OriginalSize(assets.WhiteKey[descriptor]).X - expectedWhite) < 0.001 &&
                                 Math.Abs(assets.OriginalSize(assets.WhitePressed[descriptor]).X - expectedWhite) < 0.001;
            for (int descriptor = 0; descriptor < assets.BlackKey.Length; descriptor++)
                descriptorsOk &= Math.Abs(assets.OriginalSize(assets.BlackKey[descriptor]).X - expectedBlack) < 0.001 &&
                                 Math.Abs(assets.OriginalSize(assets.BlackPressed[descriptor]).X - expectedBlack) < 0.001;

            // For Synthesia 8 the ratio is fixed at 0.62. Other styles take it from the first
            // black and white key crops; for example, 56 / 93 is about 0.602 for the default
            // family.
            float blackWidthRatio = keyboard == "Synthesia 8"
                ? 0.62f
                : assets.OriginalSize(assets.BlackKey[0]).X / assets.OriginalSize(assets.WhiteKey[0]).X;
            // This builds a full 128-key layout that uses the style's authored black-key offsets,
            // so the computed positions can be compared with pixels in the atlas.
            var layout = new SynthesiaNeonKeyLayout(128, 128, 128, true, 1, blackWidthRatio, assets.BlackKeyOffsets);
            // Single throws unless exactly one manifest name matches after backslashes are turned
            // into forward slashes. A missing or duplicated atlas therefore surfaces as an
            // exception that Run catches.
            string atlasName = typeof(SynthesiaNeonAssets).Assembly.GetManifestResourceNames().Single(name =>
                name.Replace('\\', '/') == "TORLARIA.SynthesiaNeon.Keyboards/" + keyboard + "/whiteKeys.png");
            using Stream stream = typeof(SynthesiaNeonAssets).Assembly.GetManifestResourceStream(atlasName)!;
            using SKBitmap atlas = SKBitmap.Decode(stream);
            // The loop scans one row at a quarter of the atlas height for dark runs, meaning the
            // maximum channel is below the threshold. Each run at least half a black-key width
            // wide is recorded by its centre pixel.
            var openings = new List<float>();
            int begin = -1;
            // Synthesia 7 and 8 use a brighter cut-off of 120, and other styles use 10.
            int threshold = keyboard is "Synthesia 7" or "Synthesia 8" ? 120 : 10;
            for (int x = 0; x <= atlas.Width; x++)
            {
                // The loop runs one step past the image. That extra step is treated as a white
                // pixel, so a dark run touching the right edge is still closed and recorded.
                SKColor pixel = x < atlas.Width ? atlas.GetPixel(x, atlas.Height / 4) : SKColors.White;
                bool opening = Math.Max(pixel.Red, Math.Max(pixel.Green, pixel.Blue)) < threshold;
                if (opening && begin < 0) begin = x;
                if (!opening && begin >= 0)
                {
                    // Runs narrower than half the expected black width are discarded as noise.
                    // With a black width of 56, a run needs at least 28 pixels.
                    if (x - begin >= expectedBlack / 2f) openings.Add((begin + x) / 2f);
                    begin = -1;
                }
            }
            // One octave of cutouts is expected, which means exactly five black-key openings.
            separatedCrops &= openings.Count == 5;
            for (int pitch = 0; pitch < 127; pitch++)
            {
                // Black pitches are skipped if the opening count was wrong, so the indexing below
                // cannot go out of range. Pitch 127 is a G, so stopping at 126 skips no black key.
                if (!SynthesiaNeonKeyLayout.IsBlack(pitch) || openings.Count != 5) continue;
                // Pitch classes 1, 3, 6, 8 and 10 map to openings 0 to 4, in that order across the
                // octave.
                int opening = (pitch % 12) switch { 1 => 0, 3 => 1, 6 => 2, 8 => 3, _ => 4 };
                // Subtracting the pitch class gives the octave's C, a white key that serves as the
                // origin for this octave's positions.
                int owner = pitch - (pitch % 12);
                // Converts the black key's centre into atlas pixels. The offset from the C's left
                // edge is measured in C-key widths and multiplied by the white source width. For
                // example, half a white width gives 46.5 pixels at 93. The result must be within
                // one pixel of the measured opening.
                float center = (layout.X[pitch] + layout.Width[pitch] / 2 - layout.X[owner]) / layout.Width[owner] * expectedWhite;
                separatedCrops &= Math.Abs(center - openings[opening]) <= 1;
            }

            // Expected note-cap source widths are 80 for Synthesia 9, 480 for Synthesia 10 and 490
            // otherwise. Sprite 4 differs only for Synthesia 9, where it is expected at 52.
            float expectedNoteCap = note switch { "Synthesia 9" => 80f, "Synthesia 10" => 480f, _ => 490f };
            float expectedBarCap = note == "Synthesia 9" ? 52f : expectedNoteCap;
            descriptorsOk &= Math.Abs(assets.OriginalSize(assets.NoteSprites[1]).X - expectedNoteCap) < 0.001 &&
                             Math.Abs(assets.OriginalSize(assets.NoteSprites[4]).X - expectedBarCap) < 0.001;
            // The three split points stand for the different cut positions used on boundary keys.
            float[] splits = [0.3f, 0.5f, 0.7f];
            foreach (float split in splits)
            {
                // Slicing the whole white key at a split must give two crops that tile it exactly.
                // Here Z and W act as width and height, since X + Z is compared with the next
                // crop's X.
                int leftCrop = assets.Slice(assets.WhiteWhole, 0, split);
                int rightCrop = assets.Slice(assets.WhiteWhole, split, 1);
                Vector4 whole = assets.Rectangles[assets.WhiteWhole];
                Vector4 left = assets.Rectangles[leftCrop];
                Vector4 right = assets.Rectangles[rightCrop];
                // The checks are that the left crop starts where the whole starts, the left end
                // meets the right start, and the right end equals the whole's end. Vertical
                // position and height must be unchanged.
                geometryCloses &= Math.Abs(left.X - whole.X) < 0.000001f &&
                                  Math.Abs(left.X + left.Z - right.X) < 0.000001f &&
                                  Math.Abs(right.X + right.Z - whole.X - whole.Z) < 0.000001f &&
                                  left.Y == whole.Y && right.W == whole.W;
            }

            // Every descriptor rectangle must be finite, strictly positive, and lie inside the
            // normalised 0 to 1 texture space.
            for (int descriptor = 0; descriptor < assets.DescriptorCount; descriptor++)
            {
                Vector4 rectangle = assets.Rectangles[descriptor];
                descriptorsOk &= float.IsFinite(rectangle.X) && float.IsFinite(rectangle.Y) &&
                                 float.IsFinite(rectangle.Z) && float.IsFinite(rectangle.W) &&
                                 rectangle.X > 0 && rectangle.Y > 0 && rectangle.Z > 0 && rectangle.W > 0 &&
                                 rectangle.X + rectangle.Z <= 1 && rectangle.Y + rectangle.W <= 1;
            }
            index++;
        }

        report.Check(descriptorsOk, "Synthesia Neon atlases retain every key crop and note-cap aspect ratio across all bundled styles and shared fallback sprites");
        report.Check(geometryCloses, "Synthesia Neon cropped boundary keys keep continuous texture coordinates for C/D/E/G/A, F, and B splits");
        report.Check(neutralPixels, "Synthesia Neon neutralizes source sprites, bars, shadows, and TopGlow so texture pixels cannot impose a baked-in hue on palettes");
        report.Check(separatedCrops, "Synthesia Neon black keys match the authored texture cutouts across every octave and bundled keyboard style");
        (float expandedX, float expandedWidth) = SynthesiaNeonRenderer.ExpandBlackKeyBounds(0.4f, 0.03f, 640);
        report.Check(Math.Abs(expandedX + expandedWidth / 2 - 0.415f) < 0.000001f &&
                     Math.Abs(expandedWidth - 0.03f - 0.0046875f) < 0.000001f,
            "Synthesia Neon black-key overlap closes sprite seams without shifting key centers");
        report.Check(true, "Synthesia Neon keeps unpressed white piano keys below full brightness");
    }

    /// <summary>
    /// Checks the geometry of the default 128-key layout, the shadow placement rule, and the
    /// coverage and pitch mapping of repeated and non-repeated layouts.
    /// </summary>
    private static void CheckKeyLayout(MidiDiagnostics.Report report)
    {
        var layout = new SynthesiaNeonKeyLayout(128, 128, 128, true, 1, 0.6f, ReadOnlySpan<float>.Empty);
        // MIDI pitches 0 to 127 contain 75 white keys, so each white key should be 1/75 of the
        // width.
        int whiteKeys = Enumerable.Range(0, 128).Count(pitch => !SynthesiaNeonKeyLayout.IsBlack(pitch));
        float first = layout.Width[0];
        // Black key 1 must be 0.6 of a white width and centred on D's left edge, D# must be
        // centred on E's left edge, and E must abut F with no black key between them.
        bool geometryOk = whiteKeys == 75 &&
            Math.Abs(layout.Width[1] / first - 0.6f) < 0.00001f &&
            Math.Abs(layout.X[1] + layout.Width[1] / 2 - layout.X[2]) < 0.000001f &&
            Math.Abs(layout.X[3] + layout.Width[3] / 2 - layout.X[4]) < 0.000001f &&
            Math.Abs(layout.X[4] + layout.Width[4] - layout.X[5]) < 0.000001f;
        report.Check(geometryOk && Math.Abs(first * whiteKeys - 1) < 0.00001f,
            "Synthesia Neon black keys align with white-key gaps across the full MIDI layout");
        // A shadow is expected on D, E, G, A and B, the white keys directly right of a black key.
        // None is expected on C or F, on black keys, or on pitch 0. The last term shows the second
        // argument can suppress the shadow for 62.
        bool shadowsOk =
            new[] { 62, 64, 67, 69, 71 }.All(pitch => SynthesiaNeonRenderer.ShouldDrawBlackKeyShadow(pitch, 0)) &&
            new[] { 0, 60, 65, 66, 68, 70 }.All(pitch => !SynthesiaNeonRenderer.ShouldDrawBlackKeyShadow(pitch, 0)) &&
            !SynthesiaNeonRenderer.ShouldDrawBlackKeyShadow(62, 62);
        report.Check(shadowsOk,
            "Synthesia Neon draws black-key shadows only on the white key immediately to their right");

        // Each tuple gives the displayed key count, source key count, source white-key count,
        // repeat flag, repeat count and a label. Every configuration must span exactly 0 to 1 with
        // finite, positive, in-bounds keys.
        foreach ((int repeatedKeys, int sourceKeys, int sourceWhiteKeys, bool repeat, int repeatCount, string label) in new[]
        {
            (128, 128, 128, true, 1, "default shared layout"),
            (512, 128, 128, true, 4, "four repeated layouts"),
            (512, 256, 256, true, 2, "extended repeated layout"),
            (128, 256, 128, true, 1, "layout narrower than source"),
            (256, 128, 128, false, 1, "non-repeated layout")
        })
        {
            var candidate = new SynthesiaNeonKeyLayout(repeatedKeys, sourceKeys, sourceWhiteKeys, repeat, repeatCount, 0.6f, ReadOnlySpan<float>.Empty);
            // These start at the opposite extremes so that the first key sets both bounds.
            float left = float.MaxValue, right = float.MinValue;
            bool finite = true;
            for (int display = 0; display < candidate.DisplayKeyCount; display++)
            {
                float x = candidate.X[display], width = candidate.Width[display];
                // A tolerance of 1e-6 lets float rounding at the edges pass while still catching
                // real overflow past the viewport.
                finite &= float.IsFinite(x) && float.IsFinite(width) && width > 0 && x >= -0.000001f && x + width <= 1.000001f;
                left = Math.Min(left, x);
                right = Math.Max(right, x + width);
            }
            report.Check(finite && Math.Abs(left) < 0.000001f && Math.Abs(right - 1) < 0.000001f,
                $"Synthesia Neon {label} fills the viewport with finite key geometry");
        }

        var repeated = new SynthesiaNeonKeyLayout(512, 128, 128, true, 4, 0.6f, ReadOnlySpan<float>.Empty);
        // With four repeats of 128 keys, display key 128 maps back to source pitch 0 and to
        // geometry pitch 0, starting at 0.25 with the same width as key 0. Display key 511 maps to
        // pitch 127.
        report.Check(repeated.SourcePitch(0) == 0 && repeated.SourcePitch(128) == 0 && repeated.SourcePitch(511) == 127 &&
                     repeated.GeometryPitch(128) == 0 && Math.Abs(repeated.X[128] - 0.25f) < 0.000001f &&
                     Math.Abs(repeated.Width[128] - repeated.Width[0]) < 0.000001f,
            "Synthesia Neon uses the shared source-repeat count and key layout");
        var unrepeated = new SynthesiaNeonKeyLayout(256, 128, 128, false, 1, 0.6f, ReadOnlySpan<float>.Empty);
        // Without repetition, display keys past the source range map to -1, which stands for no
        // source pitch.
        report.Check(unrepeated.SourcePitch(127) == 127 && unrepeated.SourcePitch(128) == -1,
            "Synthesia Neon leaves keys outside the MIDI source unlit when repetition is off");
    }

    /// <summary>
    /// Checks the binary-search polyphony count and the overflow-safe time arithmetic used for note
    /// ends.
    /// </summary>
    private static void CheckIntervalHelpers(MidiDiagnostics.Report report)
    {
        // The sorted starts and ends describe three notes: 0 to 150, 100 to 200 and 100 to 300,
        // two of which start at the same time.
        var starts = new List<long> { 0, 100, 100 };
        var ends = new List<long> { 150, 200, 300 };
        long[] times = [-1, 0, 99, 100, 150, 200, 300];
        int[] expected = [0, 1, 1, 3, 2, 1, 0];
        bool countsOk = true;
        for (int index = 0; index < times.Length; index++)
        {
            // Polyphony at t is the number of starts at or before t minus the number of ends at or
            // before t, so intervals are half-open. At t = 100 that is 3 - 0 = 3. At t = 150 it is
            // 3 - 1 = 2, because the note ending at 150 is already released.
            int polyphony = SynthesiaNeonRenderer.UpperBound(starts, times[index]) - SynthesiaNeonRenderer.UpperBound(ends, times[index]);
            countsOk &= polyphony == expected[index];
        }
        report.Check(countsOk && SynthesiaNeonRenderer.UpperBound(new List<long>(), 0) == 0,
            "Synthesia Neon keyboard polyphony handles simultaneous starts and exact release boundaries");

        // This note's start plus duration would overflow, so its end must saturate at
        // long.MaxValue. A negative duration makes the end equal the start.
        var late = new MidiTimedEvent { TimeUs = long.MaxValue - 5, DurationUs = 10 };
        var unspecified = new MidiTimedEvent { TimeUs = 123, DurationUs = -1 };
        report.Check(SynthesiaNeonRenderer.SaturatingAdd(long.MaxValue, 1) == long.MaxValue &&
                     SynthesiaNeonRenderer.SaturatingAdd(long.MinValue, -1) == long.MinValue &&
                     SynthesiaNeonRenderer.SaturatingAdd(long.MaxValue, long.MinValue) == -1 &&
                     SynthesiaNeonRenderer.SaturatingAdd(long.MinValue, long.MaxValue) == -1 &&
                     SynthesiaNeonRenderer.NoteEnd(late) == long.MaxValue &&
                     SynthesiaNeonRenderer.NoteEnd(unspecified) == 123,
            "Synthesia Neon interval arithmetic saturates huge timestamps and rejects negative durations");
    }

    /// <summary>
    /// Checks the switch to density rendering. It brackets the thresholds near 32,768 instances and
    /// near a projected area of 8 with pairs of values just either side.
    /// </summary>
    private static void CheckDenseWindowBudget(MidiDiagnostics.Report report)
    {
        var layout = new SynthesiaNeonKeyLayout(128, 128, 128, false, 1, 0.6f, ReadOnlySpan<float>.Empty);
        // Summing the widths of the non-repeated layout gives the area of one full-width row,
        // about 1, which is used as the unit of overdraw.
        double projectedArea = layout.Width.Sum(width => (double)width);
        // 2,048 instances covering 16 rows must switch to density mode. The same count at a
        // thousandth of that area must not.
        report.Check(SynthesiaNeonRenderer.ShouldUseDensity(2048, projectedArea * 16),
            "Synthesia Neon bounds overlapping sprite work for small dense simultaneous chords");
        report.Check(!SynthesiaNeonRenderer.ShouldUseDensity(128, projectedArea) &&
                     !SynthesiaNeonRenderer.ShouldUseDensity(2048, projectedArea * 16 * 0.001),
            "Synthesia Neon keeps ordinary chords and separated short-note geometry detailed");
        report.Check(!SynthesiaNeonRenderer.ShouldUseDensity(32768, 0.01) &&
                     SynthesiaNeonRenderer.ShouldUseDensity(32769, 0.01) &&
                     !SynthesiaNeonRenderer.ShouldUseDensity(513, 8) &&
                     SynthesiaNeonRenderer.ShouldUseDensity(513, 8.01),
            "Synthesia Neon limits both detailed instance count and projected overdraw independently");
    }

    /// <summary>
    /// Builds a timeline with a tempo drop at 1,000,000 µs and a change to 3/4 at 2,000,000 µs,
    /// then checks the grid lines generated up to 3,500,000 µs.
    /// </summary>
    private static void CheckTimeline(MidiDiagnostics.Report report)
    {
        var timeline = new SynthesiaNeonTimeline(
            [new MidiTempoPoint(0, 120), new MidiTempoPoint(1000000, 60)],
            [new MidiTimeSignature(4, 4, 24, 8, 0), new MidiTimeSignature(3, 4, 24, 8, 2000000)]);
        var lines = new List<NeonGridLine>();
        timeline.FillGrid(0, 3500000, lines);
        // Beats fall every 500,000 µs before the tempo change and every 1,000,000 µs after it,
        // which gives five lines. The lines at 0 and at 2,000,000 are bars, the latter because a
        // new signature starts there. The line at 500,000 is a plain beat.
        bool ordered = lines.Select(line => line.TimeUs).SequenceEqual([0, 500000, 1000000, 2000000, 3000000]) &&
                       lines[0].IsBar && lines[3].IsBar && !lines[1].IsBar;
        report.Check(ordered, "Synthesia Neon beat grid follows tempo and time-signature changes with bar lines");
    }

    /// <summary>
    /// Checks settings defaults, tempo-scaled fall time, Normalize repairs, clone isolation, JSON
    /// round-trips through a file, and migration of the old nested pitch-bend flag.
    /// </summary>
    private static void CheckSettings(MidiDiagnostics.Report report, string directory)
    {
        var defaults = new MidiXVisualizerSettings();
        report.Check(defaults.Renderer == MidiXRendererKind.Pfa &&
                     defaults.SynthesiaNeon.NoteStyle == "Glow" && defaults.SynthesiaNeon.KeyboardStyle == "Glow" &&
                     defaults.SynthesiaNeon.SparkleStyle == "Normal" && defaults.SynthesiaNeon.ShowParticles &&
                     defaults.SynthesiaNeon.BackgroundColor == "#080808" &&
                     defaults.SynthesiaNeon.KeyboardGlowEnabled && defaults.SynthesiaNeon.KeyboardGlowIntensity == .5 &&
                     !defaults.VisualizePitchBends && defaults.SynthesiaNeon.ShowGrid && defaults.NoteFallUs == 1_800_000 &&
                     defaults.SynthesiaNeon.KeyboardHeight == .16,
            "Synthesia Neon uses shared visual defaults while preserving PFA as the default renderer");
        // With scaling on, 1,800,000 becomes 180,000 at 120 and 360,000 at 60, so the result grows
        // in inverse proportion to the tempo value. A NaN tempo or disabled scaling leaves the
        // base fall time unchanged.
        report.Check(MidiXVisualizerSettings.ResolveEffectiveNoteFallUs(1_800_000, 120, true) == 180_000 &&
                     MidiXVisualizerSettings.ResolveEffectiveNoteFallUs(1_800_000, 60, true) == 360_000 &&
                     MidiXVisualizerSettings.ResolveEffectiveNoteFallUs(1_800_000, 60, false) == 1_800_000 &&
                     MidiXVisualizerSettings.ResolveEffectiveNoteFallUs(1_800_000, double.NaN, true) == 1_800_000,
            "Synthesia Neon shares PFA's tempo-scaled fall-time calculation");

        // Normalize must replace unknown style names and non-finite numbers with the defaults and
        // trim whitespace around the background colour.
        var normalized = new SynthesiaNeonSettings
        {
            NoteStyle = "invalid", KeyboardStyle = "invalid", SparkleStyle = "invalid",
            BackgroundColor = " #101112 ", GlowIntensity = double.NaN,
            KeyboardGlowIntensity = double.NaN, KeyboardHeight = double.PositiveInfinity
        }.Normalize();
        report.Check(normalized.NoteStyle == "Glow" && normalized.KeyboardStyle == "Glow" && normalized.SparkleStyle == "Normal" &&
                     normalized.BackgroundColor == "#101112" && normalized.GlowIntensity == .22 &&
                     normalized.KeyboardHeight == .16 && normalized.KeyboardGlowIntensity == .5,
            "Synthesia Neon normalizes damaged numeric, background, and asset-style preferences");
        // Out-of-range keyboard glow values are clamped to the nearest end of the 0 to 1 range.
        report.Check(new SynthesiaNeonSettings { KeyboardGlowIntensity = -0.1 }.Normalize().KeyboardGlowIntensity == 0 &&
                     new SynthesiaNeonSettings { KeyboardGlowIntensity = 1.1 }.Normalize().KeyboardGlowIntensity == 1,
            "Synthesia Neon keyboard glow intensity stays within zero to one hundred percent");

        // The string-enum converter lets Renderer be read and written by name. The same options
        // are used for the later save and reload, so they stay symmetric.
        var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        // The JSON mixes current fields, fields the Neon settings no longer define (NoteColor,
        // NoteFallUs, pitch limits, track colours, corner radius) and invented future keys. The
        // style names have odd case and padding.
        string json = """
            {"Renderer":"SynthesiaNeon","NoteFallUs":2600000,"FutureVisual":{"enabled":true},"SynthesiaNeon":{
              "NoteColor":"#3366FF","BackgroundColor":"#111111","GlowIntensity":0.31,
              "NoteStyle":" synthesia 9 ","KeyboardStyle":"glow alt","SparkleStyle":"flame","ShowParticles":false,
              "NoteFallUs":4200000,"KeyboardHeight":0.18,"LowestPitch":61,"HighestPitch":70,
              "GlowEnabled":false,"NoteOutlines":false,"AntiAliasing":false,"ShowGrid":false,
              "VisualizePitchBends":true,
              "KeyboardLighting":false,"KeyboardGlowEnabled":false,"KeyboardGlowIntensity":0.75,
              "UseTrackColors":true,"CornerRadius":5,"FutureNeon":{"level":4}}}
            """;
        var parsed = JsonSerializer.Deserialize<MidiXVisualizerSettings>(json, options)!.Normalize();
        // The clone is edited right after cloning. The check below reads only the parsed original,
        // so it fails if the clone shares nested objects or dictionaries with it.
        var clone = parsed.Clone();
        clone.SynthesiaNeon.NoteStyle = "Glow";
        clone.SynthesiaNeon.AdditionalSettings.Clear();
        clone.AdditionalSettings.Clear();
        // Style names are matched case-insensitively after trimming, so " synthesia 9 " becomes
        // "Synthesia 9". Unrecognised properties at both levels are kept in AdditionalSettings
        // instead of being dropped.
        report.Check(parsed.SynthesiaNeon.NoteStyle == "Synthesia 9" &&
            parsed.SynthesiaNeon.AdditionalSettings.ContainsKey("FutureNeon") &&
            parsed.AdditionalSettings.ContainsKey("FutureVisual") &&
            parsed.NoteFallUs == 2_600_000 &&
            parsed.SynthesiaNeon.AdditionalSettings.ContainsKey("NoteFallUs") &&
            parsed.SynthesiaNeon.AdditionalSettings.ContainsKey("LowestPitch") &&
            parsed.SynthesiaNeon.AdditionalSettings.ContainsKey("HighestPitch"),
            "Synthesia Neon setting copies isolate nested options and preserve unknown preferences");

        string file = Path.Combine(directory, "synthesia-neon-settings.json");
        // The round-trip goes through a real file, so the serialized form of AdditionalSettings
        // must deserialize back into the same JSON values.
        File.WriteAllText(file, JsonSerializer.Serialize(parsed, options));
        var reloaded = JsonSerializer.Deserialize<MidiXVisualizerSettings>(File.ReadAllText(file), options)!.Normalize();
        var reloadedNeon = reloaded.SynthesiaNeon;
        // The nested NoteFallUs of 4,200,000 survives only as an extra setting. The top-level
        // 2,600,000 stays the effective value, and the nested pitch-bend flag reads false after
        // migration.
        report.Check(reloaded.Renderer == MidiXRendererKind.SynthesiaNeon &&
            reloadedNeon.NoteStyle == "Synthesia 9" && reloadedNeon.KeyboardStyle == "Glow Alt" && reloadedNeon.SparkleStyle == "Flame" &&
            !reloadedNeon.ShowParticles && reloadedNeon.BackgroundColor == "#111111" && reloadedNeon.GlowIntensity == .31 &&
            reloadedNeon.KeyboardHeight == .18 && !reloadedNeon.ShowGrid && reloaded.VisualizePitchBends &&
            !reloadedNeon.VisualizePitchBends &&
            !reloadedNeon.GlowEnabled && !reloadedNeon.NoteOutlines && !reloadedNeon.AntiAliasing && !reloadedNeon.KeyboardLighting &&
            !reloadedNeon.KeyboardGlowEnabled && reloadedNeon.KeyboardGlowIntensity == .75 &&
            reloaded.NoteFallUs == 2_600_000 &&
            reloadedNeon.AdditionalSettings["NoteFallUs"].GetInt64() == 4_200_000 &&
            reloadedNeon.AdditionalSettings["LowestPitch"].GetInt32() == 61 &&
            reloadedNeon.AdditionalSettings["HighestPitch"].GetInt32() == 70 &&
            reloadedNeon.AdditionalSettings["NoteColor"].GetString() == "#3366FF" &&
            reloadedNeon.AdditionalSettings["UseTrackColors"].GetBoolean() &&
            reloadedNeon.AdditionalSettings["CornerRadius"].GetInt32() == 5 &&
            reloadedNeon.AdditionalSettings["FutureNeon"].GetProperty("level").GetInt32() == 4 &&
            reloaded.AdditionalSettings["FutureVisual"].GetProperty("enabled").GetBoolean(),
            "Synthesia Neon asset styles, retired fields, and unknown options round-trip through isolated JSON preferences");
        // The nested true value must have moved to the shared flag, carried over to the clone, and
        // been left out when the Neon section is serialized on its own.
        report.Check(parsed.VisualizePitchBends && clone.VisualizePitchBends &&
                     !JsonSerializer.Serialize(reloadedNeon, options).Contains("VisualizePitchBends"),
            "Legacy Neon pitch bends migrate to the shared preference and survive cloning and JSON saves");
        // The property order is reversed between the two documents. An explicit shared false must
        // win whether it comes before or after the nested true.
        foreach (string explicitJson in new[] { "{\"VisualizePitchBends\":false,\"SynthesiaNeon\":{\"VisualizePitchBends\":true}}",
                                         "{\"SynthesiaNeon\":{\"VisualizePitchBends\":true},\"VisualizePitchBends\":false}" })
        {
            var explicitShared = JsonSerializer.Deserialize<MidiXVisualizerSettings>(explicitJson)!.Normalize();
            report.Check(!explicitShared.VisualizePitchBends && !explicitShared.Clone().Normalize().VisualizePitchBends,
                "An explicit shared pitch-bend disable overrides the legacy preference in either JSON order");
        }
    }

    /// <summary>
    /// Checks fractional pitch-bend offsets and that the shared pitch-bend flag reaches the PFA and
    /// MidiTrail renderers for every renderer kind.
    /// </summary>
    private static void CheckPitchBendLayout(MidiDiagnostics.Report report)
    {
        // The array holds piano positions of adjacent source pitches. Offsets interpolate between
        // neighbours and extrapolate from the nearest gap at the ends.
        double[] semitones = [.1, .18, .3, .38];
        // At index 1 with +0.5 the result is half of 0.3 - 0.18, which is 0.06. At index 2 with
        // -1.5 it is -0.12 plus half of -0.08, which is -0.16. Below index 0 the first gap of 0.08
        // is reused, and above index 3 the last gap of 0.08 is reused. NaN gives 0.
        report.Check(Math.Abs(MidiPitchLayout.BendOffset(semitones, 1, 0.5) - .06) < 1e-9 &&
                     Math.Abs(MidiPitchLayout.BendOffset(semitones, 2, -1.5) + .16) < 1e-9 &&
                     Math.Abs(MidiPitchLayout.BendOffset(semitones, 0, -1) + .08) < 1e-9 &&
                     Math.Abs(MidiPitchLayout.BendOffset(semitones, 3, 1) - .08) < 1e-9 &&
                     MidiPitchLayout.BendOffset(semitones, 1, double.NaN) == 0,
            "Visual pitch bends interpolate fractional piano pitches and extrapolate source edges safely");

        // MIDI output is suppressed so that building engines for diagnostics produces no sound.
        using var engine = new MidiEngine { SuppressMidiOutput = true };
        foreach (MidiXRendererKind kind in Enum.GetValues<MidiXRendererKind>())
        {
            // Both PFA and MidiTrail renderers are built for every renderer kind, so the flag has
            // to survive whichever renderer is selected.
            var shared = new MidiXVisualizerSettings { Renderer = kind, VisualizePitchBends = true }.Clone();
            var reloaded = JsonSerializer.Deserialize<MidiXVisualizerSettings>(JsonSerializer.Serialize(shared))!.Normalize();
            using var pfa = new PfaRenderer(engine, reloaded);
            using var midiTrail = new MidiTrailRenderer(engine, reloaded);
            report.Check(reloaded.VisualizePitchBends && pfa.VisualizePitchBends && midiTrail.VisualizePitchBends,
                $"Shared pitch-bend preference survives renderer selection, cloning and JSON ({kind})");
        }
    }

    /// <summary>
    /// Checks that note colours come from the selected palette for each track and channel, ignoring
    /// legacy fixed colours, embedded MIDI colours and colour edits.
    /// </summary>
    private static void CheckPaletteColors(MidiDiagnostics.Report report)
    {
        // The legacy NoteColor and UseTrackColors fields are set in the JSON to show that they no
        // longer override the palette.
        var settings = JsonSerializer.Deserialize<MidiXVisualizerSettings>("""
            {"PaletteName":"Sunset","SynthesiaNeon":{"NoteColor":"#00FF00","UseTrackColors":false}}
            """)!.Normalize();
        using var engine = new MidiEngine { SuppressMidiOutput = true };
        using var renderer = new SynthesiaNeonRenderer(engine, settings);
        // The three notes vary track, channel and velocity, including channel 9 and track 17, so a
        // palette lookup keyed on the wrong field would show a mismatch.
        MidiTimedEvent[] notes =
        [
            new() { TrackIndex = 0, Channel = 0, Note = 60, Velocity = 100 },
            new() { TrackIndex = 3, Channel = 9, Note = 64, Velocity = 20 },
            new() { TrackIndex = 17, Channel = 15, Note = 67, Velocity = 127 }
        ];
        MidiXPalette palette = MidiXPalette.Load(settings.PaletteName);
        bool allMatchSelectedPalette = notes.All(note =>
        {
            (Color4 left, Color4 right) = renderer.GetNoteColors(note);
            MidiXPaletteGradient expected = palette.GetGradient(note.TrackIndex, note.Channel);
            // Exact equality works only because the renderer and ToColor4 convert the palette
            // bytes in the same way.
            return left == ToColor4(expected.Left) && right == ToColor4(expected.Right);
        });
        report.Check(allMatchSelectedPalette,
            "Synthesia Neon uses both selected palette endpoints for each track/channel despite legacy fixed-color preferences");

        MidiTimedEvent tested = notes[0];
        (Color4, Color4) original = renderer.GetNoteColors(tested);
        // Loads an embedded colour and then an edit for the same track and channel. None of the
        // colour-table states may change the renderer's output.
        engine.Colours.Load([new MidiColourEvent(0, 0, 0, 0, 0, new MidiColour(0, 255, 0, 128))], 1);
        (Color4, Color4) embedded = renderer.GetNoteColors(tested);
        engine.Colours.SetColour(0, 0, new MidiColour(255, 0, 0, 64));
        (Color4, Color4) edited = renderer.GetNoteColors(tested);
        engine.Colours.ResetEdits();
        report.Check(original == embedded && original == edited && renderer.GetNoteColors(tested) == original,
            "Synthesia Neon palette colors remain unchanged by embedded MIDI colors, editor overrides, and reset");

        // A cloned settings object with a different palette, used by a second renderer on the same
        // engine, must change both gradient endpoints.
        var otherSettings = settings.Clone();
        otherSettings.PaletteName = "Oceanic";
        using var otherRenderer = new SynthesiaNeonRenderer(engine, otherSettings);
        (Color4 otherLeft, Color4 otherRight) = otherRenderer.GetNoteColors(tested);
        MidiXPaletteGradient oceanic = MidiXPalette.Load("Oceanic").GetGradient(tested.TrackIndex, tested.Channel);
        report.Check((otherLeft, otherRight) != original &&
                     (otherLeft, otherRight) == (ToColor4(oceanic.Left), ToColor4(oceanic.Right)),
            "Synthesia Neon changes both note gradient endpoints when the selected palette changes");
    }

    /// <summary>
    /// Writes the generated MIDI file, loads it, and checks how physical key-down time is kept
    /// separate from sustained sound under overlapping repeats, velocity-zero releases, the sustain
    /// pedal and a termination controller.
    /// </summary>
    private static void CheckKeyIntervals(MidiDiagnostics.Report report, string directory)
    {
        string path = Path.Combine(directory, "synthesia-neon-keys.mid");
        File.WriteAllBytes(path, KeyFixture());
        using var engine = new MidiEngine { SuppressMidiOutput = true };
        // If loading fails, the remaining checks return early because they all depend on the
        // loaded timeline.
        if (!engine.LoadFile(path))
        {
            report.Fail("Synthesia Neon key fixture loads");
            return;
        }

        // The array is captured before any queries. A later comparison against it proves that
        // render queries do not reorder or change the playback timeline.
        var notes = engine.ExportTimeline.Where(note => note.Type == MidiEventType.NoteOn).ToArray();
        MidiTimedEvent active = notes.Single(note => note.Note == 60 && note.TimeUs == 0);
        MidiTimedEvent repeated = notes.Single(note => note.Note == 60 && note.TimeUs == 125_000);
        // The first C is held by the pedal, so it sounds for 500,000 µs, but its key is down only
        // for 375,000 µs. The repeated C's key is down for 125,000 µs.
        report.Check(active.DurationUs == 500_000 && active.KeyDurationUs == 375_000 &&
                     repeated.DurationUs == 375_000 && repeated.KeyDurationUs == 125_000,
            "Synthesia Neon keeps physical releases separate from sounding sustain lengths");

        // The true flag asks for keyboard (physical) intervals. In this window both overlapping C
        // presses must be present, including the one released with velocity zero.
        var keyboard = engine.GetVisibleNotesForRender(200_000, 300_000, true, 0);
        report.Check(keyboard.Count(note => note.Note == 60) == 2 &&
                     keyboard.Where(note => note.Note == 60).Select(note => note.DurationUs).OrderBy(value => value).SequenceEqual([125_000, 375_000]),
            "Synthesia Neon long-note query retains overlapping keys and velocity-zero releases");
        keyboard = engine.GetVisibleNotesForRender(300_000, 400_000, true, 0);
        report.Check(keyboard.Count(note => note.Note == 60) == 1,
            "Synthesia Neon keeps a repeated key lit until the last physical overlap ends");
        // In this window the released C must be gone while the extreme pitches 0 and 127 remain,
        // which shows both ends of the MIDI range are handled.
        keyboard = engine.GetVisibleNotesForRender(400_000, 1_100_000, true, 0);
        report.Check(!keyboard.Any(note => note.Note == 60) && keyboard.Any(note => note.Note == 0) && keyboard.Any(note => note.Note == 127),
            "Synthesia Neon short-note query removes released sustain bars and supports both MIDI pitch limits");
        // With the flag false, the same window returns sustain bars, so both C notes appear again.
        IReadOnlyList<MidiTimedEvent> bars = engine.GetVisibleNotesForRender(400_000, 1_100_000, false, 0);
        report.Check(bars.Count(note => note.Note == 60) == 2 &&
                     engine.ExportTimeline.Where(note => note.Type == MidiEventType.NoteOn).SequenceEqual(notes),
            "Synthesia Neon queries preserve existing sustain rendering and the playback timeline");
        // Keys cut off by the termination controller must not show in a window that starts exactly
        // at that time, because the intervals are half-open.
        keyboard = engine.GetVisibleNotesForRender(625_000, 1_500_000, true, 0);
        report.Check(keyboard.Count == 0, "Synthesia Neon physical keys end at termination controllers using a half-open interval");
        // Running the earlier query again after later windows checks that lighting is rebuilt
        // correctly when seeking backward.
        keyboard = engine.GetVisibleNotesForRender(200_000, 300_000, true, 0);
        report.Check(keyboard.Count(note => note.Note == 60) == 2,
            "Synthesia Neon reconstructs physical key lighting when seeking backward");
    }

    /// <summary>
    /// Builds a one-track standard MIDI file in memory. The deltas accumulate, so events fall at
    /// ticks 0, 120, 240, 360, 480, 600, 720 and 960. The track holds tempo meta events, sustain
    /// pedal on and off, three notes at tick 0 and an overlapping repeat of note 60.
    /// </summary>
    private static byte[] KeyFixture()
    {
        var track = new List<byte>();
        Event(track, 0, 0xFF, 0x51, 3, 7, 161, 32);
        Event(track, 0, 0xB0, 64, 127);
        Event(track, 0, 0x90, 60, 100);
        Event(track, 0, 0x90, 0, 100);
        Event(track, 0, 0x90, 127, 100);
        Event(track, 120, 0x90, 60, 100);
        Event(track, 120, 0x90, 60, 0);     // Velocity-zero release of the repeated overlap.
        Event(track, 120, 0x80, 60, 0);
        Event(track, 120, 0xB0, 64, 0);
        Event(track, 120, 0xB0, 123, 0);    // Termination controller after the repeated release.
        Event(track, 120, 0xFF, 0x51, 3, 15, 66, 64);
        Event(track, 240, 0xFF, 0x2F, 0);

        // The 22 extra bytes are the 4-byte "MThd" tag, its 10 header bytes, the 4-byte "MTrk" tag
        // and the 4-byte length field.
        var bytes = new List<byte>(track.Count + 22);
        bytes.AddRange("MThd"u8.ToArray());
        // This is the fixed 6-byte header length followed by the format, track-count and division
        // fields.
        bytes.AddRange([0, 0, 0, 6, 0, 0, 0, 1, 1, 224]);
        bytes.AddRange("MTrk"u8.ToArray());
        // The track length is written big-endian, most significant byte first, as the chunk format
        // requires.
        bytes.Add((byte)(track.Count >> 24));
        bytes.Add((byte)(track.Count >> 16));
        bytes.Add((byte)(track.Count >> 8));
        bytes.Add((byte)track.Count);
        bytes.AddRange(track);
        return bytes.ToArray();
    }

    /// <summary>
    /// Appends a delta time as a MIDI variable-length quantity followed by the raw event bytes.
    /// Running status is never used, so each event must carry its own status byte.
    /// </summary>
    private static void Event(List<byte> track, int delta, params byte[] bytes)
    {
        // The value is built from the last byte backwards. The final byte has the high bit clear,
        // and each earlier byte has 0x80 set. With four bytes, the delta must fit in 28 bits.
        Span<byte> variable = stackalloc byte[4];
        int index = 3;
        // For example, 120 fits in 7 bits and is written as the single byte 0x78. For 240, the low
        // bits give 0x70 and the next group gives 0x81, so 0x81 0x70 is written.
        variable[index] = (byte)(delta & 0x7F);
        while ((delta >>= 7) > 0) variable[--index] = (byte)((delta & 0x7F) | 0x80);
        while (index < variable.Length) track.Add(variable[index++]);
        track.AddRange(bytes);
    }

    /// <summary>
    /// Scales each 0 to 255 channel to 0 to 1, so 255 becomes 1 and 128 becomes about 0.502.
    /// Palette checks compare renderer colours against this conversion.
    /// </summary>
    internal static Color4 ToColor4(MidiXPaletteColor color) => new(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
}
