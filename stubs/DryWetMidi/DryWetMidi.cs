// Stand-in for Melanchall.DryWetMidi, written from MidiX's callers: the members MidiX calls and no more.
// MidiFile.Read really reads a file's chunks; OutputDevice is a plain stand-in for the operating
// system's MIDI outputs (MidiX opens devices only on Windows), so it lists none.
using System.Buffers.Binary;

namespace Melanchall.DryWetMidi.Core
{
    /// <summary>A short channel message: its status byte and data bytes.</summary>
    public sealed class MidiEvent
    {
        internal MidiEvent(byte status, byte[] data)
        {
            Status = status;
            Data = data;
        }

        public byte Status { get; }
        public IReadOnlyList<byte> Data { get; }
    }

    public sealed class BytesToMidiEventConverter
    {
        public MidiEvent Convert(byte statusByte, byte[] dataBytes)
        {
            if (statusByte < 0x80) throw new ArgumentException("Not a status byte.", nameof(statusByte));
            return new MidiEvent(statusByte, (byte[])dataBytes.Clone());
        }
    }

    /// <summary>A chunk of a Standard MIDI File: its four-character id and body.</summary>
    public class MidiChunk
    {
        internal MidiChunk(string id, byte[] data)
        {
            ChunkId = id;
            Data = data;
        }

        public string ChunkId { get; }
        internal byte[] Data { get; }
    }

    public sealed class TrackChunk : MidiChunk
    {
        internal TrackChunk(byte[] data) : base("MTrk", data) { }
    }

    public sealed class MidiFile
    {
        private MidiFile(List<MidiChunk> chunks) => Chunks = chunks;

        public IReadOnlyList<MidiChunk> Chunks { get; }

        /// <summary>Reads the header and every chunk of a Standard MIDI File.</summary>
        public static MidiFile Read(string filePath)
        {
            byte[] bytes = File.ReadAllBytes(filePath);
            if (bytes.Length < 14 || System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "MThd")
                throw new InvalidDataException("The file is not a Standard MIDI File.");
            var chunks = new List<MidiChunk>();
            int offset = 8 + (int)BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(4));
            while (offset + 8 <= bytes.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
                long length = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset + 4));
                if (offset + 8 + length > bytes.Length)
                    throw new InvalidDataException($"Chunk '{id}' at {offset} runs past the end of the file.");
                byte[] data = bytes.AsSpan(offset + 8, (int)length).ToArray();
                chunks.Add(id == "MTrk" ? new TrackChunk(data) : new MidiChunk(id, data));
                offset += 8 + (int)length;
            }
            return new MidiFile(chunks);
        }
    }

    public static class TrackChunkUtilities
    {
        public static IEnumerable<TrackChunk> GetTrackChunks(this MidiFile file) => file.Chunks.OfType<TrackChunk>();
    }
}

namespace Melanchall.DryWetMidi.Multimedia
{
    using Melanchall.DryWetMidi.Core;

    /// <summary>An operating-system MIDI output. This stand-in has no device behind it.</summary>
    public sealed class OutputDevice : IDisposable
    {
        private OutputDevice(string name) => Name = name;

        public string Name { get; }

        public static IReadOnlyCollection<OutputDevice> GetAll() => [];

        public static OutputDevice GetByIndex(int index) =>
            throw new ArgumentOutOfRangeException(nameof(index), index, "There is no MIDI output device with this index.");

        public void PrepareForEventsSending() { }

        public void SendEvent(MidiEvent midiEvent) { }

        public void TurnAllNotesOff() { }

        public void Dispose() { }
    }
}
