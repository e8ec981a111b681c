/*
 * Decodes a binary note packet, made of a header with a sender id and start time followed by
 * fixed-size note records, and calls the callback once for each record with a usable key. It
 * returns false when the packet is rejected before any note is delivered, and true otherwise,
 * including when the type byte is not one this format reads, in which case nothing is delivered.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;

namespace TORLARIA.Core.MidiX.MPP;

internal readonly record struct MppWireNote(
    string Participant, int Pitch, int Velocity, bool Release, double ServerTimeMs, int OffsetMs);

internal static class MppBinaryProtocol
{
    internal static bool Decode(ReadOnlySpan<byte> data, MppBinaryFormat format, Action<MppWireNote> receive)
    {
        if (data.IsEmpty || format == MppBinaryFormat.None) return false;
        int headerSize, recordSize;
        string sender;
        double firstTimeMs;
        if (format == MppBinaryFormat.Owop)
        {
            if (data[0] != 1) return true;
            // Header: type byte, 8-byte id, 8-byte time; each record holds a key, a velocity and a
            // one-byte offset.
            headerSize = 17; recordSize = 3;
            if (data.Length < headerSize + recordSize || (data.Length - headerSize) % recordSize != 0) return false;
            ulong id = BinaryPrimitives.ReadUInt64LittleEndian(data[1..]);
            sender = id.ToString(CultureInfo.InvariantCulture);
            firstTimeMs = BinaryPrimitives.ReadUInt64LittleEndian(data[9..]);
        }
        else if (format == MppBinaryFormat.C30)
        {
            if (data[0] is not 1 and not 2) return true;
            // Header: type byte, 24 printable-ASCII id bytes, 8-byte double time; only the first
            // four bytes of each record are read.
            headerSize = 33; recordSize = data[0] == 2 ? 7 : 4;
            if (data.Length < headerSize + recordSize || (data.Length - headerSize) % recordSize != 0) return false;
            var id = data.Slice(1, 24);
            for (int i = 0; i < id.Length; i++)
                if (id[i] is < 33 or > 126) return false;
            sender = System.Text.Encoding.ASCII.GetString(data.Slice(1, 24));
            firstTimeMs = BinaryPrimitives.ReadDoubleLittleEndian(data[25..]);
        }
        else
        {
            return false;
        }
        // The start time must be finite and within 0 to 253402300799999 before any note is
        // delivered.
        if (double.IsNaN(firstTimeMs) || double.IsInfinity(firstTimeMs) || firstTimeMs is < 0 or > 253402300799999) return false;

        for (int offset = headerSize; offset < data.Length; offset += recordSize)
        {
            int key = data[offset];
            // Out-of-range keys are skipped without rejecting the packet.
            if (key >= (format == MppBinaryFormat.Owop ? 88 : 128)) continue;
            int pitch = format == MppBinaryFormat.Owop ? key + 21 : key;
            int rawVelocity = data[offset + 1];
            // Scales 0..255 to 0..127 and keeps nonzero values at least 1: raw 1 gives 1, raw 128
            // gives 64, raw 255 gives 127, and raw 0 marks a release.
            int velocity = rawVelocity == 0 ? 0 : Math.Max(1, (int)Math.Round(rawVelocity * (127.0 / 0xFF)));
            int deltaTime = format == MppBinaryFormat.Owop
                ? data[offset + 2]
                : BinaryPrimitives.ReadUInt16LittleEndian(data[(offset + 2)..]);
            // Each note carries the unchanged header time plus its own record offset.
            receive(new MppWireNote(sender, pitch, velocity, rawVelocity == 0, firstTimeMs, deltaTime));
        }
        return true;
    }
}
