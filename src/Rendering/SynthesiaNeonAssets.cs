/*
 * Builds one RGBA sprite atlas from embedded PNGs chosen by the normalized settings. The
 * constructor loads each distinct file once and turns it to gray with its alpha kept. It
 * shelf-packs the images, tallest first, into a 2048-wide buffer with an edge-repeating border,
 * and stores every sprite (a whole image or a horizontal part of one) as a normalized rectangle in
 * Rectangles, indexed by sprite ID. Initialize must then run with a current GL context to upload
 * the buffer and drop the CPU copy. Slice can add further sub-rectangles later, up to
 * DescriptorCapacity.
 */
using System.Runtime.InteropServices;
using TORLARIA.Core.MidiX.Settings;
using OpenTK.Graphics.OpenGL;
using OpenTK.Mathematics;
using SkiaSharp;

namespace TORLARIA.Core.MidiX.Rendering;

/// <summary>The Synthesia Neon note, keyboard and particle sprite atlas.</summary>
internal sealed class SynthesiaNeonAssets : IDisposable
{
    /// <summary>
    /// Fixed length of Rectangles; sprite IDs from the constructor and from later Slice calls must
    /// all fit below it.
    /// </summary>
    internal const int DescriptorCapacity = 96;
    private const string ResourcePrefix = "TORLARIA.SynthesiaNeon.";
    private const int AtlasWidth = 2048;
    /// <summary>
    /// Packing reserves this many pixels around every image; CopyWithPadding fills that border.
    /// </summary>
    private const int Padding = 1;

    /// <summary>
    /// Atlas bytes, row-major, 4 per pixel; emptied after upload or Dispose, which Initialize and
    /// HasNeutralPixels treat as "no CPU copy".
    /// </summary>
    private byte[] _pixels;
    private int _texture;
    /// <summary>
    /// Caches runtime slices by exact (sprite, left, right) so repeated requests reuse one
    /// descriptor.
    /// </summary>
    private readonly Dictionary<(int, float, float), int> _slices = new();

    /// <summary>Zero until Initialize has uploaded the atlas.</summary>
    internal int Texture => _texture;
    internal Vector2 AtlasSize { get; }
    internal int DescriptorCount { get; private set; }
    internal int WhiteWhole { get; }
    internal int WhiteWholePressed { get; }
    /// <summary>
    /// One entry per black key: its offset from the white key at the same index in blackLogical,
    /// measured in white-key widths.
    /// </summary>
    internal float[] BlackKeyOffsets { get; }
    internal int Bar { get; }
    internal int ShadowUnpressed { get; }
    internal int ShadowPressed { get; }
    internal int ShadowLarge { get; }
    internal int Spark { get; }
    /// <summary>
    /// Per sprite ID, (x, y, width, height) as fractions of the atlas; only the first
    /// DescriptorCount entries are filled.
    /// </summary>
    internal Vector4[] Rectangles { get; } = new Vector4[DescriptorCapacity];
    /// <summary>
    /// Entries 0–2 are body, top and bottom for white notes, and 3–5 are the same for black notes.
    /// </summary>
    internal int[] NoteSprites { get; } = new int[6];
    internal int[] WhiteKey { get; } = new int[7];
    internal int[] WhitePressed { get; } = new int[7];
    internal int[] BlackKey { get; } = new int[5];
    internal int[] BlackPressed { get; } = new int[5];
    internal static IReadOnlyList<string> ResourceNames { get; } = BuildResourceNames();

    internal SynthesiaNeonAssets(SynthesiaNeonSettings settings)
    {
        settings = settings.Clone().Normalize();
        // images holds one ImageData per distinct path, and fullSprites maps that path to its
        // whole-image sprite ID so Full never loads a file twice.
        var images = new Dictionary<string, ImageData>(StringComparer.Ordinal);
        var fullSprites = new Dictionary<string, int>(StringComparer.Ordinal);
        // A sprite's index in this list is its ID and its later index in Rectangles.
        var sprites = new List<Sprite>();
        if (settings.NoteStyle == "Synthesia 9")
        {
            Notes(settings.NoteStyle, "White", 0);
            Notes(settings.NoteStyle, "Black", 3);
        }
        else
        {
            Notes(settings.NoteStyle, string.Empty, 0);
            // Styles with a single note set reuse IDs 0–2 for black notes.
            Array.Copy(NoteSprites, 0, NoteSprites, 3, 3);
        }

        string keyStyle = settings.KeyboardStyle;
        // " Alt" styles keep their own key images but take bar, black keys and offsets from the
        // base style, e.g. "Glow Alt" becomes "Glow".
        string source = keyStyle.EndsWith(" Alt", StringComparison.Ordinal) ? keyStyle[..^4] : keyStyle;
        int white = Full($"Keyboards/{keyStyle}/whiteKeys.png");
        // Pixel positions in the whiteKeys strip, one per black key; the default arm serves every
        // other base style.
        float[] whiteOffsets = source switch
        {
            "Synthesia 7" => [33, 75.5f, 138.5f, 180, 222],
            "Synthesia 8" => [68, 155, 284.5f, 370, 455.5f],
            _ => [84.5f, 193.5f, 357.5f, 464, 571.5f]
        };
        Sprite whiteSource = sprites[white];
        // Pixel width of one white key, since the strip holds seven.
        float noteWidth = whiteSource.Image.Width / 7f;
        ReadOnlySpan<int> blackLogical = [1, 2, 4, 5, 6];
        BlackKeyOffsets = new float[5];
        for (int index = 0; index < BlackKeyOffsets.Length; index++)
            BlackKeyOffsets[index] = whiteOffsets[index] / noteWidth - blackLogical[index];
        int whitePressed = Full($"Keyboards/{keyStyle}/whiteKeysPressed.png");
        WhiteWhole = Full($"Keyboards/{keyStyle}/whiteKeyWhole.png");
        // Synthesia 9 Alt has no pressed whole-key image of its own, so it uses Synthesia 9's.
        WhiteWholePressed = Full($"Keyboards/{(keyStyle == "Synthesia 9 Alt" ? source : keyStyle)}/whiteKeyWholePressed.png");
        for (int index = 0; index < 7; index++)
        {
            // The local Slice cuts equal parts, so part 2 of 7 spans 2/7 to 3/7 of the strip's
            // width.
            WhiteKey[index] = Slice(white, index, 7);
            WhitePressed[index] = Slice(whitePressed, index, 7);
        }

        // Synthesia 8 borrows Synthesia 7's black keys; Synthesia 7 has one black-key image shared
        // by all five keys, while other styles have a strip cut into fifths.
        string blackStyle = source == "Synthesia 8" ? "Synthesia 7" : source;
        bool splitBlack = blackStyle != "Synthesia 7";
        int blackSource = Full($"Keyboards/{blackStyle}/{(splitBlack ? "blackKeys" : "blackKey")}.png");
        int blackPressedSource = Full($"Keyboards/{blackStyle}/{(splitBlack ? "blackKeysPressed" : "blackKeyPressed")}.png");
        for (int index = 0; index < 5; index++)
        {
            BlackKey[index] = splitBlack ? Slice(blackSource, index, 5) : blackSource;
            BlackPressed[index] = splitBlack ? Slice(blackPressedSource, index, 5) : blackPressedSource;
        }
        Bar = Full($"Keyboards/{source}/bar.png");
        ShadowUnpressed = Full("Keyboards/Synthesia 9/shadowUnpressed.png");
        ShadowPressed = Full("Keyboards/Synthesia 9/shadowPressed.png");
        ShadowLarge = Full("Keyboards/Synthesia 9/shadowLarge.png");
        // Unknown sparkle styles fall back to the stock Synthesia spark.
        Spark = settings.SparkleStyle switch
        {
            "Rounded" => Full("Particles/Custom/keySpark.png"),
            "Flame" => Full("Particles/Custom/flame.png"),
            _ => Full("Particles/Synthesia/keySpark.png")
        };

        // Shelf packing: each image takes its width plus a border on both sides, and a row is as
        // tall as its tallest image.
        int x = Padding, y = Padding, rowHeight = 0;
        foreach (ImageData image in images.Values.OrderByDescending(image => image.Height).ThenByDescending(image => image.Width))
        {
            if (image.Width + Padding * 2 > AtlasWidth)
                throw new InvalidDataException($"Synthesia X sprite is too wide: {image.Path}");
            // Wraps when the image and its right border would pass the edge. Example: after a
            // 2000-wide image x is 2003, so a 100-wide image (2003 + 100 + 1 > 2048) opens a new
            // row at y + rowHeight + 2.
            if (x + image.Width + Padding > AtlasWidth)
            {
                x = Padding;
                y += rowHeight + Padding * 2;
                rowHeight = 0;
            }
            image.X = x;
            image.Y = y;
            x += image.Width + Padding * 2;
            rowHeight = Math.Max(rowHeight, image.Height);
        }
        // Bottom of the last row plus its lower border; checked arithmetic throws rather than
        // wrapping on overflow.
        int height = checked(y + rowHeight + Padding);
        AtlasSize = new Vector2(AtlasWidth, height);
        _pixels = new byte[checked(AtlasWidth * height * 4)];
        foreach (ImageData image in images.Values)
        {
            CopyWithPadding(image);
            // Each image's pixels are released once copied; its size and packed position stay for
            // the rectangles below.
            image.Pixels = [];
        }
        if (sprites.Count > DescriptorCapacity)
            throw new InvalidDataException("Synthesia X atlas exceeds the sprite descriptor limit.");
        DescriptorCount = sprites.Count;
        for (int spriteIndex = 0; spriteIndex < sprites.Count; spriteIndex++)
        {
            Sprite sprite = sprites[spriteIndex];
            ImageData image = sprite.Image;
            // Rectangles cover the image without its border. Example: a 294-wide strip at X = 1,
            // slice 2 of 7, gives x = (1 + 84) / 2048 and width = 42 / 2048.
            Rectangles[spriteIndex] = new Vector4(
                (image.X + sprite.Left * image.Width) / AtlasWidth,
                image.Y / (float)height,
                (sprite.Right - sprite.Left) * image.Width / AtlasWidth,
                image.Height / (float)height);
        }

        void Notes(string folder, string suffix, int offset)
        {
            NoteSprites[offset] = Full($"Notes/{folder}/note{suffix}.png");
            NoteSprites[offset + 1] = Full($"Notes/{folder}/noteTop{suffix}.png");
            NoteSprites[offset + 2] = Full($"Notes/{folder}/noteBottom{suffix}.png");
        }

        // Returns the existing ID for a known path; otherwise loads the file and registers a 0–1
        // sprite for the whole image.
        int Full(string path)
        {
            if (fullSprites.TryGetValue(path, out int existing)) return existing;
            ImageData image = LoadImage(path);
            images.Add(path, image);
            int spriteId = sprites.Count;
            sprites.Add(new Sprite(image, 0, 1));
            fullSprites.Add(path, spriteId);
            return spriteId;
        }

        // Adds a new sprite on every call, with no caching, sharing the source image.
        int Slice(int source, int part, int count)
        {
            Sprite sourceSprite = sprites[source];
            int spriteId = sprites.Count;
            sprites.Add(new Sprite(sourceSprite.Image, (float)part / count, (float)(part + 1) / count));
            return spriteId;
        }
    }

    /// <summary>
    /// Carves a part of an existing sprite, which may itself be a slice, with left and right as
    /// fractions of that sprite's width; the result is usable after construction.
    /// </summary>
    internal int Slice(int spriteId, float left, float right)
    {
        // The unsigned cast also rejects negative IDs.
        if ((uint)spriteId >= DescriptorCount) throw new ArgumentOutOfRangeException(nameof(spriteId), $"Sprite ID {spriteId} is out of range (descriptor count: {DescriptorCount}).");
        if (!float.IsFinite(left) || !float.IsFinite(right) || left < 0 || right > 1 || left >= right)
            throw new ArgumentOutOfRangeException(nameof(spriteId), "Sprite slices must have a positive width inside their source.");
        // The full range needs no new descriptor.
        if (left == 0 && right == 1) return spriteId;
        if (_slices.TryGetValue((spriteId, left, right), out int existing)) return existing;
        // Throws InvalidOperationException, which TrySlice does not catch.
        if (DescriptorCount == DescriptorCapacity)
            throw new InvalidOperationException("Synthesia X atlas exceeds the sprite descriptor limit.");
        var source = Rectangles[spriteId];
        int sliceId = DescriptorCount++;
        // Example: source x 0.1 and width 0.2 with left 0.25 and right 0.75 give x 0.15 and width
        // 0.1.
        Rectangles[sliceId] = new Vector4(source.X + source.Z * left, source.Y, source.Z * (right - left), source.W);
        _slices.Add((spriteId, left, right), sliceId);
        return sliceId;
    }

    internal int TrySlice(int spriteId, float left, float right)
    {
        // Bad IDs or bounds return the unsliced sprite; running out of descriptors still throws.
        try { return Slice(spriteId, left, right); } catch (ArgumentOutOfRangeException) { return spriteId; }
    }

    /// <summary>
    /// Converts the normalized rectangle back to atlas pixels, so a slice reports its own width.
    /// </summary>
    internal Vector2 OriginalSize(int spriteId)
    {
        if ((uint)spriteId >= DescriptorCount) throw new ArgumentOutOfRangeException(nameof(spriteId));
        var rectangle = Rectangles[spriteId];
        return new Vector2(rectangle.Z * AtlasSize.X, rectangle.W * AtlasSize.Y);
    }

    internal float AspectRatio(int spriteId)
    {
        Vector2 size = OriginalSize(spriteId);
        // Height is at least one atlas pixel, because every image is at least one pixel tall.
        return size.X / size.Y;
    }

    internal void Initialize()
    {
        // A second call after a successful upload does nothing.
        if (_texture != 0) return;
        // With no texture, an empty buffer means Dispose has already run.
        if (_pixels.Length == 0) throw new ObjectDisposedException(nameof(SynthesiaNeonAssets));
        GL.GetInteger(GetPName.MaxTextureSize, out int maximum);
        if (AtlasSize.X > maximum || AtlasSize.Y > maximum)
            throw new InvalidOperationException($"Synthesia X sprite atlas exceeds this graphics driver's {maximum}-pixel texture limit.");
        // The caller's texture binding and unpack alignment are saved so the finally block can
        // restore them.
        GL.GetInteger(GetPName.TextureBinding2D, out int previousTexture);
        GL.GetInteger(GetPName.UnpackAlignment, out int previousAlignment);
        GL.GenTextures(1, out _texture);
        try
        {
            GL.BindTexture(TextureTarget.Texture2D, _texture);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            // The buffer has no row padding, so GL must read it byte-tight.
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
            // Pinning keeps the array in place while GL reads from its address.
            GCHandle pinned = GCHandle.Alloc(_pixels, GCHandleType.Pinned);
            try { GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, (int)AtlasSize.X, (int)AtlasSize.Y, 0, PixelFormat.Rgba, PixelType.UnsignedByte, pinned.AddrOfPinnedObject()); }
            finally { pinned.Free(); }
            _pixels = [];
        }
        catch { GL.DeleteTexture(_texture); _texture = 0; throw; }
        finally
        {
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, previousAlignment);
            GL.BindTexture(TextureTarget.Texture2D, previousTexture);
        }
    }

    public void Dispose()
    {
        if (_texture != 0) { GL.DeleteTexture(_texture); _texture = 0; }
        // After this, Initialize throws ObjectDisposedException if no upload happened first.
        _pixels = [];
    }

    // Copies the image with a one-pixel border that repeats its edge pixels.
    private void CopyWithPadding(ImageData image)
    {
        // Rows run from −1 to Height, and clamping repeats the top and bottom rows into the
        // border. Example: row −1 copies source row 0.
        for (int row = -Padding; row < image.Height + Padding; row++)
        {
            int sourceRow = Math.Clamp(row, 0, image.Height - 1);
            // Starts one pixel left of image.X, where the left border pixel goes.
            int destination = ((image.Y + row) * AtlasWidth + image.X - Padding) * 4;
            int source = sourceRow * image.Width * 4;
            Array.Copy(image.Pixels, source, _pixels, destination, 4);
            Array.Copy(image.Pixels, source, _pixels, destination + 4, image.Width * 4);
            // Repeats the row's last pixel into the right border.
            Array.Copy(image.Pixels, source + (image.Width - 1) * 4, _pixels, destination + (image.Width + Padding) * 4, 4);
        }
    }

    private static ImageData LoadImage(string path)
    {
        using Stream resource = OpenResource(path);
        using SKBitmap bitmap = SKBitmap.Decode(resource);
        if (bitmap is null || bitmap.Width < 1 || bitmap.Height < 1) throw new InvalidDataException($"Synthesia X sprite cannot be decoded: {path}");
        var pixels = new byte[checked(bitmap.Width * bitmap.Height * 4)];
        int offset = 0;
        for (int y = 0; y < bitmap.Height; y++)
            for (int x = 0; x < bitmap.Width; x++)
            {
                SKColor color = bitmap.GetPixel(x, y);
                // Integer Rec. 709 luma weights scaled by 256 (54 + 183 + 19 = 256), with +128 for
                // rounding; pure white gives (256 × 255 + 128) >> 8 = 255.
                byte luma = (byte)((54 * color.Red + 183 * color.Green + 19 * color.Blue + 128) >> 8);
                pixels[offset++] = luma;
                pixels[offset++] = luma;
                pixels[offset++] = luma;
                pixels[offset++] = color.Alpha;
            }
        return new ImageData(path, bitmap.Width, bitmap.Height, pixels);
    }

    private static Stream OpenResource(string path)
    {
        // Comparing with '/' on both sides matches manifest names whichever separator they use.
        string normalized = path.Replace('\\', '/');
        System.Reflection.Assembly assembly = typeof(SynthesiaNeonAssets).Assembly;
        string expected = ResourcePrefix + normalized;
        string? resource = assembly.GetManifestResourceNames().FirstOrDefault(candidate => candidate.Replace('\\', '/').Equals(expected, StringComparison.Ordinal));
        // An unmatched name and a null stream both become FileNotFoundException.
        return (resource is null ? null : assembly.GetManifestResourceStream(resource))
            ?? throw new FileNotFoundException($"Bundled Synthesia X sprite is missing: {path}");
    }

    /// <summary>
    /// Lists bundled paths per style, skipping what styles lack: Alt styles have no bar or black
    /// keys, Synthesia 8 has no black keys, and Synthesia 9 Alt has no pressed whole key.
    /// </summary>
    private static string[] BuildResourceNames()
    {
        var paths = new List<string>();
        foreach (string style in new[] { "Synthesia 7", "Synthesia 8", "Synthesia 9", "Synthesia 9 Alt", "Glow", "Glow Alt" })
        {
            paths.Add($"Keyboards/{style}/whiteKeys.png");
            paths.Add($"Keyboards/{style}/whiteKeysPressed.png");
            paths.Add($"Keyboards/{style}/whiteKeyWhole.png");
            if (style != "Synthesia 9 Alt") paths.Add($"Keyboards/{style}/whiteKeyWholePressed.png");
            if (!style.EndsWith(" Alt", StringComparison.Ordinal))
            {
                paths.Add($"Keyboards/{style}/bar.png");
                if (style != "Synthesia 8")
                {
                    string name = style == "Synthesia 7" ? "blackKey" : "blackKeys";
                    paths.Add($"Keyboards/{style}/{name}.png");
                    paths.Add($"Keyboards/{style}/{name}Pressed.png");
                }
            }
        }
        foreach (string shadow in new[] { "shadowUnpressed", "shadowPressed", "shadowLarge" })
            paths.Add($"Keyboards/Synthesia 9/{shadow}.png");
        foreach (string style in new[] { "Synthesia 10", "Glow" })
            foreach (string note in new[] { "note", "noteTop", "noteBottom" })
                paths.Add($"Notes/{style}/{note}.png");
        foreach (string suffix in new[] { "White", "Black" })
            foreach (string note in new[] { "note", "noteTop", "noteBottom" })
                paths.Add($"Notes/Synthesia 9/{note}{suffix}.png");
        foreach (string particle in new[] { "keyHaze", "keySpark", "keyDebris", "keyDebrisCentered", "noteFlare", "TopGlow", "circle", "square" })
            paths.Add($"Particles/Synthesia/{particle}.png");
        paths.Add("Particles/Custom/keySpark.png");
        paths.Add("Particles/Custom/flame.png");
        return paths.ToArray();
    }

    /// <summary>
    /// Decodes each listed resource, stops at the first that is missing or undecodable, and returns
    /// the count checked.
    /// </summary>
    internal static int ValidateResources()
    {
        foreach (string path in ResourceNames)
        {
            using Stream resource = OpenResource(path);
            using SKBitmap bitmap = SKBitmap.Decode(resource);
            if (bitmap is null || bitmap.Width < 1 || bitmap.Height < 1) throw new InvalidDataException($"Synthesia X sprite cannot be decoded: {path}");
        }
        return ResourceNames.Count;
    }

    internal bool HasNeutralPixels()
    {
        // After upload or Dispose there is no buffer to inspect, so the answer is false.
        if (_pixels.Length == 0) return false;
        for (int index = 0; index < _pixels.Length; index += 4)
            if (_pixels[index] != _pixels[index + 1] || _pixels[index] != _pixels[index + 2]) return false;
        return true;
    }

    /// <summary>
    /// Mutable holder: packing sets X and Y, and Pixels is emptied after the atlas copy.
    /// </summary>
    private sealed class ImageData(string path, int width, int height, byte[] pixels)
    {
        internal readonly string Path = path;
        internal readonly int Width = width;
        internal readonly int Height = height;
        internal byte[] Pixels = pixels;
        internal int X;
        internal int Y;
    }

    /// <summary>
    /// Left and Right are fractions of the image width, with 0 and 1 meaning the whole image.
    /// </summary>
    private readonly record struct Sprite(ImageData Image, float Left, float Right);
}
