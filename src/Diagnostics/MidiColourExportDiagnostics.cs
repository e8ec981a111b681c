/*
 * Checks the MIDI colour file writer against handcrafted Standard MIDI File fixtures and records
 * each result on the diagnostics report. Run writes each fixture into its own uniquely named
 * subdirectory and calls MidiColourFileWriter.Write on it. It then compares the source and output
 * either as raw byte spans or as note ticks parsed back by TrackChunk, NoteMessages and ReadVlq.
 * Any exception that escapes the checks is reported as a single failure.
 */
using TORLARIA.Core.MidiX.Engine;

namespace TORLARIA.Core.MidiX.Diagnostics;

internal static partial class MidiColourExportDiagnostics
{
	internal static void Run(MidiDiagnostics.Report report, string directory)
	{
		// The GUID suffix keeps runs that share a directory apart; the finally block removes this
		// subdirectory again.
		string temporaryDirectory = Path.Combine(directory, "colour-export-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(temporaryDirectory);
		try
		{
			MidiColourEdit[] edits = new[] { new MidiColourEdit(0, 0, new MidiColour(12, 34, 56, 78)) };
			byte[] legacy = new byte[] { 0, 0x90, 60, 100, 120, 0x80, 60, 0, 0, 255, 47, 0 };
			// Unlike the legacy track, this one starts with a one-byte FF 03 meta event and uses
			// channel 1.
			byte[] modern = new byte[] { 0, 0xFF, 0x03, 1, 120, 0, 0x91, 64, 99, 5, 0x81, 64, 0, 0, 255, 47, 0 };
			byte[] source = Fixture(1, legacy, modern);
			string sourcePath = Path.Combine(temporaryDirectory, "source.mid");
			string outputPath = Path.Combine(temporaryDirectory, "edited.mid");
			File.WriteAllBytes(sourcePath, source);
			MidiColourFileWriter.Write(sourcePath, outputPath, edits, CancellationToken.None);
			byte[] output = File.ReadAllBytes(outputPath);
			// The header spans 17 bytes (tag, length, nine-byte body). The JUNK chunk takes the
			// next 12 bytes, and Fixture appends three trailing bytes.
			report.Check(source.AsSpan(0, 17).SequenceEqual(output.AsSpan(0, 17)), "Colour export preserves extended MThd header bytes");
			report.Check(source.AsSpan(17, 12).SequenceEqual(output.AsSpan(17, 12))
						 && source.AsSpan(source.Length - 3).SequenceEqual(output.AsSpan(output.Length - 3)),
						 "Colour export preserves unknown chunks and trailing bytes");
			// Index 1 selects the second MTrk chunk. The compared span includes its eight-byte tag
			// and length, so a rewritten length would also fail.
			report.Check(TrackChunk(source, 1).SequenceEqual(TrackChunk(output, 1)),
						 "An untouched MIDI track remains byte-exact including its chunk length");
			foreach (int format in new[] { 0, 2 })
			{
				// Format 0 gets a single track; format 2 gets both.
				byte[] formatSource = format == 0 ? Fixture(format, legacy) : Fixture(format, legacy, modern);
				string formatPath = Path.Combine(temporaryDirectory, $"format-{format}.mid");
				string formatOutput = Path.Combine(temporaryDirectory, $"format-{format}-edited.mid");
				File.WriteAllBytes(formatPath, formatSource);
				MidiColourFileWriter.Write(formatPath, formatOutput, edits, CancellationToken.None);
				report.Check(formatSource.AsSpan(0, 17).SequenceEqual(File.ReadAllBytes(formatOutput).AsSpan(0, 17)), $"Colour export retains MIDI format {format}, track count and division");
			}
			using MemoryStream track = new MemoryStream();
			track.Write(new byte[] { 0, 0x90, 60, 100 });
			// 0xFF FF FF 7F is the largest four-byte VLQ, 0x0FFFFFFF or 268435455 ticks.
			byte[] nonZeroGap = new byte[] { 0xFF, 0xFF, 0xFF, 0x7F };
			for (int index = 0; index < 2; index++)
			{
				track.Write(nonZeroGap);
				// Each pass writes a type 0x0A meta event with eight data bytes; index makes the
				// two events differ.
				track.Write(new byte[] { 0xFF, 10, 8, 0, 15, 0, 0, (byte)index, 2, 3, 0xFF });
			}
			track.Write(nonZeroGap);
			track.Write(new byte[] { 0x80, 60, 0, 0, 255, 47, 0 });
			byte[] distant = Fixture(0, track.ToArray());
			string distantSource = Path.Combine(temporaryDirectory, "long-gaps.mid");
			string distantOutput = Path.Combine(temporaryDirectory, "long-gaps-removed.mid");
			File.WriteAllBytes(distantSource, distant);
			MidiColourFileWriter.Write(distantSource, distantOutput, new[] { new MidiColourEdit(0, 0, null) }, CancellationToken.None);
			List<(long Tick, int Status, byte Data1, byte Data2)> before = NoteMessages(distant, out _);
			List<(long Tick, int Status, byte Data1, byte Data2)> after = NoteMessages(File.ReadAllBytes(distantOutput), out int spacers);
			// Three gaps of 268435455 put the note-off at 805306365. Once both meta events are
			// removed, the merged delta is too large for one VLQ, so two zero-length FF 7F spacers
			// are expected to carry it.
			report.Check(before.SequenceEqual(after) && after.Count == 2
						 && after[1].Tick == 805306365L
						 && spacers == 2, "Removing distant colours preserves absolute note ticks beyond the four-byte delta limit");
			// The meta event declares eight data bytes, but only two follow.
			byte[] broken = Fixture(0, new byte[] { 0, 255, 10, 8, 0, 15 });
			string brokenPath = Path.Combine(temporaryDirectory, "truncated.mid");
			string failedOutput = Path.Combine(temporaryDirectory, "failed.mid");
			File.WriteAllBytes(brokenPath, broken);
			report.Check(Throws<InvalidDataException>(() => MidiColourFileWriter.Write(brokenPath, failedOutput, edits, CancellationToken.None))
						 && !File.Exists(failedOutput)
						 && File.ReadAllBytes(brokenPath).SequenceEqual(broken)
						 && NoTemporaryFiles(temporaryDirectory),
						 "Malformed MIDI export publishes nothing, cleans its temporary file and leaves the source intact");
			string cancelledOutput = Path.Combine(temporaryDirectory, "cancelled.mid");
			// A token constructed as cancelled is already cancelled before Write starts.
			report.Check(Throws<OperationCanceledException>(() => MidiColourFileWriter.Write(sourcePath, cancelledOutput, edits, new CancellationToken(true)))
						 && !File.Exists(cancelledOutput)
						 && NoTemporaryFiles(temporaryDirectory)
						 && File.ReadAllBytes(sourcePath).SequenceEqual(source),
						 "Cancelled MIDI export publishes nothing, cleans its temporary file and leaves the source intact");
		}
		catch (Exception exception)
		{
			report.Fail($"Colour export edge diagnostics: {exception}");
		}
		finally
		{
			// Directory.Delete is not recursive, and the run creates only files here, so clearing
			// them first lets the delete succeed.
			foreach (string file in Directory.EnumerateFiles(temporaryDirectory))
				File.Delete(file);
			Directory.Delete(temporaryDirectory);
		}
	}

	private static bool NoTemporaryFiles(string directory)
	{
		return !Directory.EnumerateFiles(directory, ".torlaria-colours-*.tmp").Any();
	}

	private static byte[] Fixture(int format, params byte[][] tracks)
	{
		using MemoryStream stream = new MemoryStream();
		stream.Write("MThd"u8);
		UInt32(stream, 9);
		// Format and track count go into the low byte of their 16-bit fields, which limits
		// fixtures to 255 tracks. Three extra bytes stretch the header past the standard six.
		stream.Write(new byte[] { 0, (byte)format, 0, (byte)tracks.Length, 1, 0xE0, 0xDE, 0xAD, 0x42 });
		stream.Write("JUNK"u8);
		UInt32(stream, 4);
		stream.Write(new byte[] { 9, 8, 7, 6 });
		foreach (byte[] track in tracks)
		{
			stream.Write("MTrk"u8);
			UInt32(stream, (uint)track.Length);
			stream.Write(track);
		}
		stream.Write(new byte[] { 0xFE, 0xED, 0x42 });
		return stream.ToArray();
	}

	private static void UInt32(Stream stream, uint value)
	{
		stream.Write(new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
	}

	private static int UInt32(byte[] bytes, int offset)
	{
		// A leading byte of 0x80 or above makes the shifted int negative, so the checked casts
		// throw OverflowException instead of returning a wrapped length.
		return (int)checked((uint)((bytes[offset] << 24) | (bytes[offset + 1] << 16)
				| (bytes[offset + 2] << 8) | bytes[offset + 3]));
	}

	private static byte[] TrackChunk(byte[] file, int track)
	{
		// The header chunk is skipped by its declared length, nine here, rather than a fixed six.
		int offset = 8 + UInt32(file, 4);
		while (offset + 8 <= file.Length)
		{
			int length = UInt32(file, offset + 4);
			if (file.AsSpan(offset, 4).SequenceEqual("MTrk"u8))
			{
				// Only MTrk chunks count down the index. The returned copy includes the eight-byte
				// tag and length.
				if (track-- == 0)
					return file.AsSpan(offset, length + 8).ToArray();
			}
			offset += 8 + length;
		}
		throw new InvalidDataException("Fixture track not found.");
	}

	private static List<(long Tick, int Status, byte Data1, byte Data2)> NoteMessages(byte[] file, out int spacers)
	{
		byte[] track = TrackChunk(file, 0);
		List<(long, int, byte, byte)> messages = new List<(long, int, byte, byte)>();
		// Parsing starts past the chunk's tag and length.
		int offset = 8;
		int runningStatus = 0;
		long tick = 0;
		spacers = 0;
		while (offset < track.Length)
		{
			tick += ReadVlq(track, ref offset);
			// A data byte reuses the last channel status. Meta events never update runningStatus.
			int status = track[offset] >= 0x80 ? track[offset++] : runningStatus;
			if (status == 0xFF)
			{
				byte type = track[offset++];
				int length = checked((int)ReadVlq(track, ref offset));
				// A zero-length FF 7F event is counted as a spacer and yields no message.
				if (type == 0x7F && length == 0)
					spacers++;
				offset += length;
				continue;
			}
			// SysEx and other system messages are rejected, as is a data byte seen before any
			// channel status.
			if (status < 0x80 || status >= 0xF0)
				throw new InvalidDataException("Unexpected fixture channel message.");
			runningStatus = status;
			byte data1 = track[offset++];
			bool oneData = ((status & 0xF0) == 0xC0) || ((status & 0xF0) == 0xD0);
			byte data2 = oneData ? (byte)0 : track[offset++];
			messages.Add((tick, status, data1, data2));
		}
		return messages;
	}

	private static long ReadVlq(byte[] bytes, ref int offset)
	{
		long value = 0;
		// At most four bytes are read, capping the value at 0x0FFFFFFF; a continuation bit on the
		// fourth byte throws.
		for (int read = 0; read < 4; read++)
		{
			byte data = bytes[offset++];
			value = (value << 7) | (long)(data & 0x7F);
			if ((data & 0x80) == 0)
				return value;
		}
		throw new InvalidDataException("Fixture has an invalid VLQ.");
	}
}
