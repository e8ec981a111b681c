/*
 * Limits how many MIDI note-ons sound at once and tells the caller whether each packed short
 * message should be sent. Notes are tracked per track, channel and note number. Each key keeps a
 * run-length history of admitted (positive) and rejected (negative) note-ons. Each note-off
 * consumes the latest entry and is forwarded only if that note-on was admitted. Controllers 120
 * and 123 drop every key on their channel, Reset drops all keys, and emptied histories go to a
 * pool for reuse.
 */
using System.Collections.Generic;

namespace TORLARIA.Core.MidiX.Audio
{
    internal sealed class MidiAudioNoteLimiter
    {
        private readonly int _threshold;
        private readonly Dictionary<long, KeyHistory> _keys = new Dictionary<long, KeyHistory>();

        // Reused collection avoids per-channel-control allocations while
        // preserving enumeration over the dictionary during channel-wide
        // releases such as All Sound Off / All Notes Off.
        private readonly List<long> _channelKeys = new List<long>();
        private readonly Stack<KeyHistory> _free = new Stack<KeyHistory>();
        private long _held;

        public MidiAudioNoteLimiter(int threshold)
        {
            _threshold = threshold;
        }

        internal long HeldNotes => _held;
        internal long RejectedNoteOns { get; private set; }

        internal void Reset()
        {
            foreach (KeyHistory h in _keys.Values) Recycle(h);
            _keys.Clear();
            _channelKeys.Clear();
            _held = 0;
        }

        internal bool ShouldSend(uint message, int trackIndex = -1, bool suppressedAttack = false)
        {
            // With no positive threshold nothing is tracked, and only suppressed attacks are
            // withheld.
            if (_threshold <= 0) return !suppressedAttack;
            int status = (int)(message & 0xF0);
            int channel = (int)(message & 0x0F);
            int note = (int)((message >> 8) & 0x7F);
            int velocity = (int)((message >> 16) & 0x7F);

            if (status == 0xB0 && (note == 120 || note == 123))
            {
                // Matching keys are gathered first because the dictionary can't be modified while
                // it is being enumerated. Their admitted counts are subtracted from _held.
                _channelKeys.Clear();
                foreach (KeyValuePair<long, KeyHistory> item in _keys)
                    if (((item.Key >> 7) & 0x0F) == channel)
                    {
                        _held -= item.Value.Admitted;
                        _channelKeys.Add(item.Key);
                    }
                foreach (long key in _channelKeys)
                {
                    Recycle(_keys[key]);
                    _keys.Remove(key);
                }
                _channelKeys.Clear();
                return true;
            }

            // A suppressed attack counts as a note-on even at velocity zero, so it is never
            // treated as a note-off.
            bool isOn = status == 0x90 && (velocity > 0 || suppressedAttack);
            bool isOff = status == 0x80 || ((status == 0x90 && velocity == 0) && !suppressedAttack);
            if (!isOn && !isOff) return true;

            // The note fills bits 0-6, the channel bits 7-10 and the track the bits from 11 up.
            // For example, track 2, channel 1, note 60 gives 4096+128+60 = 4284. A trackIndex of
            // -1 becomes 0xFFFFFFFF.
            long noteKey = ((long)((uint)trackIndex) << 11) | ((long)channel << 7) | (uint)note;
            if (isOn)
            {
                bool allow = !suppressedAttack && _held < _threshold;
                if (!_keys.TryGetValue(noteKey, out KeyHistory? history))
                    _keys.Add(noteKey, history = _free.Count != 0 ? _free.Pop() : new KeyHistory());
                List<long> runs = history.Runs;
                long step = allow ? 1 : -1;

                // Consecutive outcomes of the same kind extend the last run. For example, admit,
                // admit, reject gives [2, -1].
                if (runs.Count != 0 && (runs[runs.Count - 1] > 0) == allow)
                    runs[runs.Count - 1] += step;
                else runs.Add(step);

                if (allow) { _held++; history.Admitted++; }
                else if (!suppressedAttack) RejectedNoteOns++;
                return allow;
            }

            if (!_keys.TryGetValue(noteKey, out KeyHistory? cur)) return true;
            var keyRuns = cur.Runs;
            long lastRun = keyRuns[keyRuns.Count - 1];
            bool wasAdmitted = lastRun > 0;
            // Starting from [2, -1], the first note-off removes -1 and returns false. The next
            // note-off shrinks 2 to 1 and returns true.
            if (lastRun == -1 || lastRun == 1) keyRuns.RemoveAt(keyRuns.Count - 1);
            else keyRuns[keyRuns.Count - 1] += wasAdmitted ? -1 : 1;
            if (wasAdmitted) { _held--; cur.Admitted--; }
            if (keyRuns.Count == 0) { _keys.Remove(noteKey); Recycle(cur); }
            return wasAdmitted;
        }

        private void Recycle(KeyHistory history)
        {
            history.Runs.Clear();
            history.Admitted = 0L;
            // The pool holds at most 2048 histories and skips any whose list capacity grew past
            // 64.
            if (_free.Count < 2048 && history.Runs.Capacity <= 64) _free.Push(history);
        }

        private sealed class KeyHistory
        {
            internal readonly List<long> Runs = new List<long>(2);
            internal long Admitted;
        }
    }
}
