/*
 * Supplies a pair of colors for each track and MIDI channel from a grid of colors. Load turns a
 * name into a palette by trying a PNG embedded in the assembly, then one of the palettes generated
 * in code, and otherwise the "Random" palette, caching each result under its normalized name.
 * Names are normalized by trimming, dropping any directory and extension, and using "Random" for
 * blank input. GetGradient wraps the channel onto 16 columns and the track onto the rows. Every
 * construction path yields a width of 16 or 32, the two layouts GetGradient handles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace TORLARIA.Core.MidiX.Settings;

// Texture width determines the mapping: 16 wide is one color per channel, while
// 32 wide stores two colors per channel for the notes drawn in that lane.
internal sealed class MidiXPalette
{
    private const string DefaultPaletteName = "Random";
    private const string EmbeddedResourcePrefix = "TORLARIA.Palettes.";

    /// <summary>
    /// Keys are normalized names compared case-insensitively, so "ice" and " Ice.png" share one
    /// entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MidiXPalette> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// TryCreateBuiltIn returns the entry from this array and switches on it, so each spelling here
    /// needs a matching arm there.
    /// </summary>
    private static readonly string[] BuiltInPaletteNames =
        ["Oceanic", "Sunset", "Forest", "Aurora", "Ember", "Ice", "Gold"];
    private readonly MidiXPaletteColor[] _colors;

    /// <summary>
    /// Reads the static fields above during static initialization; this works because static
    /// initializers run in textual order and those fields are declared first.
    /// </summary>
    public static IReadOnlyList<string> AvailablePaletteNames { get; } = DiscoverPaletteNames();

    private MidiXPalette(int width, int height, MidiXPaletteColor[] colors)
    {
        Width = width;
        Height = height;
        _colors = colors;
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Gives a display label, for example "my_palette.png" becomes "my palette".
    /// </summary>
    public static string DescribePaletteName(string paletteName) =>
        NormalizeName(paletteName).Replace('_', ' ').Trim();

    public static bool IsBundled(string paletteName) =>
        FindEmbeddedResourceName(paletteName) != null;

    /// <summary>
    /// The caller owns any returned stream and must dispose it.
    /// </summary>
    public static Stream? OpenBundledPaletteImage(string paletteName)
    {
        string? resourceName = FindEmbeddedResourceName(paletteName);
        return resourceName == null
            ? null
            : typeof(MidiXPalette).Assembly.GetManifestResourceStream(resourceName);
    }

    /// <summary>
    /// True for a built-in name even when an embedded PNG of that name would be loaded first.
    /// </summary>
    public static bool IsBuiltIn(string paletteName) =>
        BuiltInPaletteNames.Contains(
            NormalizeName(paletteName),
            StringComparer.OrdinalIgnoreCase);

    public static MidiXPalette Load(string paletteName)
    {
        string normalized = NormalizeName(paletteName);
        // For an unknown name the factory calls Load("Random"), so the unknown name and "Random"
        // map to the same instance; the recursion stops because the default name never recurses.
        return Cache.GetOrAdd(normalized, name =>
        {
            if (TryLoadEmbedded(name) is { } embedded)
                return embedded;
            if (TryCreateBuiltIn(name) is { } builtIn)
                return builtIn;

            return name.Equals(DefaultPaletteName, StringComparison.OrdinalIgnoreCase)
                ? CreateRandomFallback()
                : Load(DefaultPaletteName);
        });
    }

    public MidiXPaletteGradient GetGradient(int trackIndex, int channel)
    {
        // Negative inputs wrap too: channel 17 gives column 1, and track -1 with 8 rows gives row
        // 7.
        int column = PositiveModulo(channel, 16);
        int row = PositiveModulo(trackIndex, Height);
        // In the 32-wide layout a channel owns two adjacent pixels, so row 2, column 3 reads
        // indices 70 and 71; the 16-wide layout uses one color for both ends.
        if (Width == 32)
        {
            int first = row * Width + column * 2;
            return new(_colors[first], _colors[first + 1]);
        }

        MidiXPaletteColor color = _colors[row * Width + column];
        return new(color, color);
    }

    /// <summary>
    /// Lists embedded PNG names under the prefix with case-insensitive duplicates dropped, putting
    /// "Random" first, then the other resources alphabetically, then any built-in name not already
    /// present.
    /// </summary>
    private static IReadOnlyList<string> DiscoverPaletteNames()
    {
        var names = new List<string>();
        foreach (string resource in typeof(MidiXPalette).Assembly.GetManifestResourceNames())
        {
            if (!resource.StartsWith(EmbeddedResourcePrefix, StringComparison.OrdinalIgnoreCase) ||
                !resource.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string name = Path.GetFileNameWithoutExtension(resource[EmbeddedResourcePrefix.Length..]);
            if (!string.IsNullOrWhiteSpace(name) &&
                !names.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                names.Add(name);
            }
        }
        var ordered = new List<string>();
        string? defaultName = names.FirstOrDefault(name =>
            name.Equals(DefaultPaletteName, StringComparison.OrdinalIgnoreCase));
        if (defaultName != null)
            ordered.Add(defaultName);
        ordered.AddRange(names
            .Where(name => !name.Equals(DefaultPaletteName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));
        ordered.AddRange(BuiltInPaletteNames
            .Where(name => !ordered.Contains(name, StringComparer.OrdinalIgnoreCase)));
        return ordered.Count > 0 ? ordered : [DefaultPaletteName];
    }

    /// <summary>
    /// Compares the whole resource name, prefix and ".png" included, ignoring case.
    /// </summary>
    private static string? FindEmbeddedResourceName(string paletteName)
    {
        string expected = EmbeddedResourcePrefix + NormalizeName(paletteName) + ".png";
        return typeof(MidiXPalette).Assembly.GetManifestResourceNames()
            .FirstOrDefault(name =>
                name.Equals(expected, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Load passes a name that is already normalized, so it is not normalized again here.
    /// </summary>
    private static MidiXPalette? TryLoadEmbedded(string paletteName)
    {
        System.Reflection.Assembly assembly = typeof(MidiXPalette).Assembly;
        string expectedName = EmbeddedResourcePrefix + paletteName + ".png";
        string? resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name =>
                name.Equals(expectedName, StringComparison.OrdinalIgnoreCase));
        if (resourceName == null)
            return null;

        try
        {
            using Stream? stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null) return null;
            using SKBitmap? bitmap = SKBitmap.Decode(stream);
            // Other widths are rejected because GetGradient only knows the 16 and 32 layouts;
            // returning null lets Load go on to the generated palettes and then the default.
            if (bitmap == null || bitmap.Width is not (16 or 32) || bitmap.Height < 1)
                return null;

            // The checked product throws OverflowException for oversized images, which the catch
            // below turns into null.
            var colors = new MidiXPaletteColor[checked(bitmap.Width * bitmap.Height)];
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    SKColor color = bitmap.GetPixel(x, y);
                    // Pixels are stored row-major at y * Width + x, the same indexing GetGradient
                    // reads.
                    colors[y * bitmap.Width + x] = new(
                        color.Red,
                        color.Green,
                        color.Blue,
                        color.Alpha);
                }
            }

            return new(bitmap.Width, bitmap.Height, colors);
        }
        catch
        {
            return null;
        }
    }

    private static MidiXPalette? TryCreateBuiltIn(string paletteName)
    {
        string? name = BuiltInPaletteNames.FirstOrDefault(builtIn =>
            builtIn.Equals(paletteName, StringComparison.OrdinalIgnoreCase));
        // Arguments are hue start and hue span in fractions of a full turn, then saturation, value
        // and a per-row hue shift.
        return name switch
        {
            "Oceanic" => CreateBuiltInPalette(0.54, 0.22, 0.92, 0.88, 0.012),
            "Sunset" => CreateBuiltInPalette(0.82, 0.22, 0.88, 0.94, -0.008),
            "Forest" => CreateBuiltInPalette(0.29, 0.18, 0.88, 0.82, 0.006),
            "Aurora" => CreateBuiltInPalette(0.46, 0.38, 0.78, 0.9, 0.01),
            "Ember" => CreateBuiltInPalette(0.98, 0.12, 0.94, 0.92, -0.004),
            "Ice" => CreateBuiltInPalette(0.57, 0.12, 0.36, 0.96, 0.004),
            "Gold" => CreateBuiltInPalette(0.105, 0.025, 0.9, 0.98, 0.001),
            _ => null
        };
    }

    private static MidiXPalette CreateBuiltInPalette(
        double hueStart,
        double hueSpan,
        double saturation,
        double value,
        double rowHueShift)
    {
        // Always 32 wide by 8 rows, two colors per channel.
        const int columns = 16;
        const int rows = 8;
        var colors = new MidiXPaletteColor[columns * rows * 2];

        for (int row = 0; row < rows; row++)
        {
            // Down the rows saturation drops by up to 0.08 and value rises by up to 0.11; for
            // Oceanic, row 0 has saturation 0.92 and value 0.77, and row 7 has 0.84 and 0.88.
            double rowRatio = row / (double)(rows - 1);
            double rowSaturation = Math.Clamp(saturation - rowRatio * 0.08, 0.12, 1.0);
            double rowValue = Math.Clamp(value - 0.11 + rowRatio * 0.11, 0.35, 1.0);

            for (int column = 0; column < columns; column++)
            {
                // Hue sweeps hueSpan across the 16 columns plus the row shift; FromHsv wraps hues
                // outside 0 to 1.
                double hue = hueStart + column / (double)(columns - 1) * hueSpan + row * rowHueShift;
                int index = row * columns * 2 + column * 2;
                // The first color of each pair is 0.1 darker; the second is shifted by hueSpan/48
                // in hue and is slightly less saturated.
                colors[index] = FromHsv(
                    hue,
                    rowSaturation,
                    Math.Clamp(rowValue - 0.1, 0.2, 1.0));
                colors[index + 1] = FromHsv(
                    hue + hueSpan / (columns * 3),
                    Math.Clamp(rowSaturation - 0.06, 0.08, 1.0),
                    rowValue);
            }
        }

        return new(columns * 2, rows, colors);
    }

    /// <summary>
    /// Uses the 16-wide, one-color-per-channel layout at full saturation and value, stepping the
    /// hue by a fixed fraction of a turn and wrapping at 1.
    /// </summary>
    private static MidiXPalette CreateRandomFallback()
    {
        const int columns = 16;
        const int rows = 8;
        var colors = new MidiXPaletteColor[columns * rows];
        for (int index = 0; index < colors.Length; index++)
        {
            double hue = (index * 0.12345) % 1.0;
            colors[index] = FromHsv(hue, 1.0, 1.0);
        }

        return new(columns, rows, colors);
    }

    private static MidiXPaletteColor FromHsv(double hue, double saturation, double value)
    {
        // Only the fractional part of the hue is kept, so -0.25 becomes 0.75, giving h = 4.5 and
        // sextant 4.
        double h = (hue - Math.Floor(hue)) * 6.0;
        int sextant = (int)Math.Floor(h);
        double f = h - sextant;
        double p = value * (1 - saturation);
        double q = value * (1 - saturation * f);
        double t = value * (1 - saturation * (1 - f));
        var (r, g, b) = sextant switch
        {
            0 => (value, t, p),
            1 => (q, value, p),
            2 => (p, value, t),
            3 => (p, q, value),
            4 => (t, p, value),
            _ => (value, p, q)
        };

        // Clamping keeps rounded channels inside 0 to 255; alpha is always opaque.
        return new(
            (byte)Math.Clamp((int)Math.Round(r * 255.0), 0, 255),
            (byte)Math.Clamp((int)Math.Round(g * 255.0), 0, 255),
            (byte)Math.Clamp((int)Math.Round(b * 255.0), 0, 255),
            255);
    }

    private static string NormalizeName(string paletteName)
    {
        if (string.IsNullOrWhiteSpace(paletteName))
            return DefaultPaletteName;

        // Path.GetFileNameWithoutExtension also drops directory parts, so "dir/Ice.png" becomes
        // "Ice".
        string trimmed = Path.GetFileNameWithoutExtension(paletteName.Trim());
        return string.IsNullOrWhiteSpace(trimmed) ? DefaultPaletteName : trimmed;
    }

    private static int PositiveModulo(int value, int modulus)
    {
        // C# % keeps the dividend's sign, so -1 % 16 is -1, which is corrected to 15.
        int remainder = value % modulus;
        return remainder < 0 ? remainder + modulus : remainder;
    }
}
