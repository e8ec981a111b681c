/*
 * Immutable per-participant snapshot: identity, colour and note activity.
 */
using TORLARIA.Core.MidiX.Engine;

namespace TORLARIA.Core.MidiX.MPP;

internal readonly record struct MppParticipantView(string Id, string Name, MidiColour Colour, int ActiveNotes, long LastNoteUs);
