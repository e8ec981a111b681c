namespace TORLARIA.Core.MidiX.Engine;

/// <summary>
/// Writes a copy of a MIDI file with the colour edits applied as FF 0A events. The source is
/// streamed chunk by chunk: the header, unknown chunks, trailing bytes and every track without an
/// edit are copied byte for byte. An edited track gets one tick-0 colour event per edited lane at
/// its start, and that lane's timed colour events are taken out without moving any other event.
/// </summary>
public static class MidiColourFileWriter
{
    /// <summary>The largest delta a four-byte variable-length quantity holds.</summary>
    private const long MaxDelta = 0x0FFFFFFF;

    public static void Write(string sourcePath, string outputPath, IReadOnlyList<MidiColourEdit> edits, CancellationToken cancellationToken)
    {
        string source = Path.GetFullPath(sourcePath);
        string output = Path.GetFullPath(outputPath);
        // Ignoring case matches the colour editor's own check, so a differently written path to
        // the source is refused too.
        if (string.Equals(source, output, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The coloured copy cannot replace its source MIDI file. Choose a different filename.");
        if (File.Exists(output))
            throw new IOException($"{output} already exists. MIDI colour export only creates new files.");
        cancellationToken.ThrowIfCancellationRequested();

        Dictionary<int, TrackEdit> tracks = CollectEdits(edits);
        string temporary = Path.Combine(Path.GetDirectoryName(output)!, $".torlaria-colours-{Guid.NewGuid():N}.tmp");
        try
        {
            using (FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            using (FileStream copy = new(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 16))
                CopyFile(input, copy, tracks, cancellationToken);
            // Without overwrite, a file that appeared at the output meanwhile is not replaced.
            File.Move(temporary, output, false);
        }
        catch
        {
            File.Delete(temporary);
            throw;
        }
    }

    /// <summary>Edited lanes per track. A channel-127 edit covers all 16 lanes; later edits win.</summary>
    private sealed class TrackEdit
    {
        public readonly bool[] Edited = new bool[16];
        public readonly MidiColour?[] Colours = new MidiColour?[16];

        public bool AllEdited => Array.TrueForAll(Edited, edited => edited);
    }

    private static Dictionary<int, TrackEdit> CollectEdits(IReadOnlyList<MidiColourEdit> edits)
    {
        var tracks = new Dictionary<int, TrackEdit>();
        foreach (MidiColourEdit edit in edits)
        {
            if (!tracks.TryGetValue(edit.TrackIndex, out TrackEdit? track)) tracks[edit.TrackIndex] = track = new TrackEdit();
            for (int lane = 0; lane < 16; lane++)
            {
                if (edit.Channel != MidiColourEventFormat.AllChannels && edit.Channel != lane) continue;
                track.Edited[lane] = true;
                track.Colours[lane] = edit.Colour;
            }
        }
        return tracks;
    }

    private static void CopyFile(Stream input, Stream output, Dictionary<int, TrackEdit> edits, CancellationToken cancellationToken)
    {
        byte[] chunk = new byte[8];
        if (!ReadChunkHeader(input, chunk) || !chunk.AsSpan(0, 4).SequenceEqual("MThd"u8))
            throw new InvalidDataException("The source is not a Standard MIDI File (no MThd header).");
        long headerLength = ChunkLength(chunk);
        if (headerLength < 6) throw new InvalidDataException("The MIDI header chunk is shorter than six bytes.");
        byte[] header = new byte[6];
        ReadExactly(input, header);
        output.Write(chunk);
        output.Write(header);
        // An extended header keeps its extra bytes unchanged.
        CopyBytes(input, output, headerLength - 6, cancellationToken);

        int trackCount = (header[2] << 8) | header[3];
        int track = 0;
        // Chunks are parsed only until the declared tracks are found. Whatever follows is copied
        // as it stands, so trailing bytes of any length survive.
        while (track < trackCount)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReadChunkHeader(input, chunk)) break;
            long length = ChunkLength(chunk);
            bool isTrack = chunk.AsSpan(0, 4).SequenceEqual("MTrk"u8);
            if (isTrack && edits.TryGetValue(track, out TrackEdit? edit))
                WriteEditedTrack(input, output, chunk, length, edit, cancellationToken);
            else
            {
                output.Write(chunk);
                CopyBytes(input, output, length, cancellationToken);
            }
            if (isTrack) track++;
        }
        input.CopyTo(output);
    }

    private static void WriteEditedTrack(Stream input, Stream output, byte[] chunk, long length, TrackEdit edit, CancellationToken cancellationToken)
    {
        long lengthPosition = output.Position + 4;
        output.Write(chunk);
        long start = output.Position;
        WriteInitialColours(output, edit);

        var reader = new TrackReader(input, length);
        Span<byte> delta = stackalloc byte[4];
        Span<byte> lengthBytes = stackalloc byte[4];
        Span<byte> payload = stackalloc byte[MidiColourEventFormat.PayloadLength];
        long pending = 0;
        int runningStatus = 0;
        int events = 0;
        while (reader.Remaining > 0)
        {
            if ((++events & 0xFFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            int deltaLength = reader.ReadVariable(delta, out long ticks);
            int first = reader.ReadByte();
            // As in the loader, a data byte needs a running status to continue.
            if (first < 0x80 && runningStatus == 0)
                throw new InvalidDataException("MIDI running status has no preceding channel status.");
            if (first < 0x80)
            {
                // Running status: the byte read is already the first data byte.
                WriteDelta(output, delta[..deltaLength], ticks, ref pending);
                output.WriteByte((byte)first);
                if (!HasOneDataByte(runningStatus)) output.WriteByte(reader.ReadByte());
            }
            else if (first < 0xF0)
            {
                runningStatus = first;
                WriteDelta(output, delta[..deltaLength], ticks, ref pending);
                output.WriteByte((byte)first);
                output.WriteByte(reader.ReadByte());
                if (!HasOneDataByte(first)) output.WriteByte(reader.ReadByte());
            }
            else if (first == 0xFF)
            {
                // Meta events leave running status unchanged.
                int type = reader.ReadByte();
                int lengthLength = reader.ReadVariable(lengthBytes, out long dataLength);
                if (type == MidiColourEventFormat.MetaType && dataLength == MidiColourEventFormat.PayloadLength)
                {
                    reader.Read(payload);
                    if (MidiColourEventFormat.TryDecodePayload(payload, out int channel, out MidiColour colour))
                    {
                        WriteSourceColour(output, delta[..deltaLength], ticks, ref pending, channel, payload, edit);
                        continue;
                    }
                    WriteDelta(output, delta[..deltaLength], ticks, ref pending);
                    output.WriteByte(0xFF);
                    output.WriteByte((byte)type);
                    output.Write(lengthBytes[..lengthLength]);
                    output.Write(payload);
                    continue;
                }
                WriteDelta(output, delta[..deltaLength], ticks, ref pending);
                output.WriteByte(0xFF);
                output.WriteByte((byte)type);
                output.Write(lengthBytes[..lengthLength]);
                reader.CopyTo(output, dataLength, cancellationToken);
            }
            else if (first is 0xF0 or 0xF7)
            {
                runningStatus = 0;
                int lengthLength = reader.ReadVariable(lengthBytes, out long dataLength);
                WriteDelta(output, delta[..deltaLength], ticks, ref pending);
                output.WriteByte((byte)first);
                output.Write(lengthBytes[..lengthLength]);
                reader.CopyTo(output, dataLength, cancellationToken);
            }
            else
            {
                // System common messages clear running status; real-time messages (F8 and above)
                // leave it. F1 and F3 carry one data byte, F2 two.
                if (first < 0xF8) runningStatus = 0;
                WriteDelta(output, delta[..deltaLength], ticks, ref pending);
                output.WriteByte((byte)first);
                if (first is 0xF1 or 0xF2 or 0xF3) output.WriteByte(reader.ReadByte());
                if (first == 0xF2) output.WriteByte(reader.ReadByte());
            }
        }

        long written = output.Position - start;
        if (written > uint.MaxValue) throw new InvalidDataException("The coloured track would exceed the largest MIDI chunk length.");
        long end = output.Position;
        output.Position = lengthPosition;
        WriteUInt32(output, (uint)written);
        output.Position = end;
    }

    /// <summary>
    /// One tick-0 event per edited lane with a colour, or a single all-channels event when every
    /// lane carries the same colour. Removals write nothing.
    /// </summary>
    private static void WriteInitialColours(Stream output, TrackEdit edit)
    {
        if (edit.AllEdited && edit.Colours[0] is { } shared && Array.TrueForAll(edit.Colours, colour => colour == shared))
        {
            WriteColourEvent(output, MidiColourEventFormat.AllChannels, shared);
            return;
        }
        for (int channel = 0; channel < 16; channel++)
            if (edit.Edited[channel] && edit.Colours[channel] is { } colour)
                WriteColourEvent(output, channel, colour);
    }

    private static void WriteColourEvent(Stream output, int channel, MidiColour colour)
    {
        output.WriteByte(0);
        WriteColourMeta(output, [0x00, 0x0F, (byte)channel, 0x00, colour.R, colour.G, colour.B, colour.A]);
    }

    private static void WriteColourMeta(Stream output, ReadOnlySpan<byte> payload)
    {
        output.WriteByte(0xFF);
        output.WriteByte(MidiColourEventFormat.MetaType);
        output.WriteByte(MidiColourEventFormat.PayloadLength);
        output.Write(payload);
    }

    /// <summary>
    /// A colour event on an edited lane is dropped and its delta carried to the next event. An
    /// all-channels event on a partly edited track is split into one event per unedited lane, so
    /// those lanes keep their colour.
    /// </summary>
    private static void WriteSourceColour(Stream output, ReadOnlySpan<byte> delta, long ticks, ref long pending,
        int channel, Span<byte> payload, TrackEdit edit)
    {
        if (channel == MidiColourEventFormat.AllChannels ? edit.AllEdited : edit.Edited[channel])
        {
            pending += ticks;
            return;
        }
        if (channel != MidiColourEventFormat.AllChannels)
        {
            WriteDelta(output, delta, ticks, ref pending);
            WriteColourMeta(output, payload);
            return;
        }
        bool first = true;
        for (int lane = 0; lane < 16; lane++)
        {
            if (edit.Edited[lane]) continue;
            if (first) WriteDelta(output, delta, ticks, ref pending);
            else output.WriteByte(0);
            first = false;
            payload[2] = (byte)lane;
            WriteColourMeta(output, payload);
        }
    }

    /// <summary>
    /// Writes the original delta bytes when nothing was removed before the event. Otherwise the
    /// removed deltas are added in, and empty FF 7F 00 events carry whatever exceeds a four-byte
    /// quantity.
    /// </summary>
    private static void WriteDelta(Stream output, ReadOnlySpan<byte> original, long ticks, ref long pending)
    {
        if (pending == 0)
            output.Write(original);
        else
        {
            long total = pending + ticks;
            pending = 0;
            Span<byte> scratch = stackalloc byte[5];
            while (total > MaxDelta)
            {
                output.Write(MidiFileWriter.VariableLength(MaxDelta, scratch));
                output.Write([0xFF, 0x7F, 0x00]);
                total -= MaxDelta;
            }
            output.Write(MidiFileWriter.VariableLength(total, scratch));
        }
    }

    private static bool HasOneDataByte(int status) => (status & 0xF0) is 0xC0 or 0xD0;

    private static bool ReadChunkHeader(Stream input, byte[] chunk)
    {
        int read = input.ReadAtLeast(chunk, chunk.Length, false);
        if (read == 0) return false;
        if (read < chunk.Length) throw new InvalidDataException("The MIDI file ends inside a chunk header.");
        return true;
    }

    private static long ChunkLength(byte[] chunk) =>
        ((long)chunk[4] << 24) | ((long)chunk[5] << 16) | ((long)chunk[6] << 8) | chunk[7];

    private static void ReadExactly(Stream input, byte[] buffer)
    {
        if (input.ReadAtLeast(buffer, buffer.Length, false) < buffer.Length)
            throw new InvalidDataException("The MIDI file ends inside a chunk.");
    }

    private static void CopyBytes(Stream input, Stream output, long count, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[(int)Math.Min(count, 1 << 16)];
        while (count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int read = input.Read(buffer, 0, (int)Math.Min(count, buffer.Length));
            if (read == 0) throw new InvalidDataException("The MIDI file ends inside a chunk.");
            output.Write(buffer, 0, read);
            count -= read;
        }
    }

    private static void WriteUInt32(Stream output, uint value)
    {
        output.Write([(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value]);
    }

    /// <summary>Reads one track chunk, refusing to run past its declared length or the file's end.</summary>
    private sealed class TrackReader(Stream input, long length)
    {
        public long Remaining { get; private set; } = length;

        public byte ReadByte()
        {
            if (Remaining == 0) throw new InvalidDataException("A MIDI event runs past the end of its track chunk.");
            int value = input.ReadByte();
            if (value < 0) throw new InvalidDataException("The MIDI file ends inside a track chunk.");
            Remaining--;
            return (byte)value;
        }

        public void Read(Span<byte> buffer)
        {
            for (int i = 0; i < buffer.Length; i++) buffer[i] = ReadByte();
        }

        /// <summary>Reads a variable-length quantity of at most four bytes, keeping its raw bytes.</summary>
        public int ReadVariable(Span<byte> raw, out long value)
        {
            value = 0;
            for (int used = 0; used < 4; used++)
            {
                byte data = ReadByte();
                raw[used] = data;
                value = (value << 7) | (long)(data & 0x7F);
                if ((data & 0x80) == 0) return used + 1;
            }
            throw new InvalidDataException("A MIDI variable-length quantity is longer than four bytes.");
        }

        public void CopyTo(Stream output, long count, CancellationToken cancellationToken)
        {
            if (count > Remaining) throw new InvalidDataException("A MIDI event runs past the end of its track chunk.");
            CopyBytes(input, output, count, cancellationToken);
            Remaining -= count;
        }
    }
}
