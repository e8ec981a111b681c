/*
 * Schedules live piano notes from remote participants and turns them into timed note events for
 * rendering and MIDI output. Callers register participants with UpdateParticipant and queue notes
 * with Enqueue. A background loop calls Pump every 2 ms, which moves due notes from a priority
 * queue into an active set keyed by participant and pitch, and moves released notes into a bounded
 * history. All shared state sits behind one lock, and per-channel voice counts mean a pitch shared
 * by several participants sends one note-on and one note-off. GetRenderNotes projects history and
 * held notes around the frame position set by BeginFrame.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Settings;
#pragma warning disable CS0169
namespace TORLARIA.Core.MidiX.MPP;

/// <summary>
/// Nps is the number of notes started within the rolling window of 1001 one-millisecond buckets.
/// </summary>
internal readonly record struct MppLiveStatistics(long Received, int Active, int Nps, int History, int Pending, long HistoryEvictions);

internal sealed class MppLiveNoteSource:IAsyncDisposable
{
 internal const int MaximumParticipants=512;
 internal const int MaximumHistory=32768;
 internal const int MaximumPending=32768;
 internal const int MaximumActive=4096;
 /// <summary>
 /// All times are microseconds from _clock: ended notes older than 30 s are trimmed from history,
 /// and notes held longer than 15 s are force-released.
 /// </summary>
 internal const long HistoryUs=30_000_000;
 internal const long HeldTimeoutUs=15_000_000;
 internal event Action<string>? Failed;
 readonly object _gate=new();
 readonly Stopwatch _clock=Stopwatch.StartNew();
 readonly Dictionary<string,Participant> _participants=new(StringComparer.Ordinal);
 /// <summary>
 /// _active holds at most one note per participant and pitch, and _npsBuckets is a ring indexed by
 /// _npsMs modulo 1001.
 /// </summary>
 readonly Dictionary<(string,int),Note> _active=new();readonly Queue<Note> _history=new();readonly int[] _npsBuckets=new int[1001];
 /// <summary>
 /// Priority is (due time, arrival order), so notes with equal due times leave in the order they
 /// were queued.
 /// </summary>
 readonly PriorityQueue<MppNote,(long,long)> _pending=new();
 readonly List<MidiTimedEvent> _renderBuffer=new(MaximumHistory);
 readonly List<(string,int)> _expired=[];
 readonly MidiColour[] _colours=new MidiColour[MaximumParticipants];
 readonly bool[] _slots=new bool[MaximumParticipants];
 /// <summary>
 /// Counts the active notes sharing each channel and pitch; a note-on is sent only when a count
 /// rises from zero, and a note-off only when it falls back to zero.
 /// </summary>
 readonly int[,] _voices=new int[16,128];
 readonly bool[,] _restoredVoices=new bool[16,128];
 readonly CancellationTokenSource _lifetime=new();
 MidiXPalette _palette=MidiXPalette.Load("Random");
 bool _showNames=true;
 long _order;long _received,_renderPosition;long _npsMs;long _historyEvictions;int _npsTotal;
 int _revision;bool _audio;string? _failure;double _volume=1;
 internal Func<uint,bool>? SendAudio;
 internal Action? PanicAudio;
 readonly Task _worker;
 /// <summary>
 /// Multiplying before dividing keeps precision; with a frequency of 10,000,000, 25 ticks give 2
 /// µs.
 /// </summary>
 internal MppLiveNoteSource(bool startWorker=true)=>_worker=startWorker?Task.Run(RunAsync):Task.CompletedTask;internal long ElapsedUs=>_clock.ElapsedTicks*1_000_000/Stopwatch.Frequency;
 internal int Revision=>Volatile.Read(ref _revision);internal bool ShowParticipantNames{get{lock(_gate)return _showNames;}set{lock(_gate)_showNames=value;}}internal string? Failure{get{lock(_gate)return _failure;}}
 /// <summary>
 /// Non-finite values fall back to 1, and other values are clamped, so 1.4 becomes 1.
 /// </summary>
 internal double Volume{set{lock(_gate)_volume=double.IsFinite(value)?Math.Clamp(value,0,1):1;}}
 internal void SetPalette(string name){var palette=MidiXPalette.Load(name);lock(_gate){_palette=palette;foreach(var participant in _participants.Values)AssignColour(participant.Slot);_revision++;}}
 /// <summary>
 /// The base colour is the palette gradient at row slot/16, column slot%16; later groups get a tone
 /// of .72 plus up to .55. With Height 2 the divisor is 32, so slot 40 is group 1 with tone .893.
 /// </summary>
 void AssignColour(int slot){var colour=_palette.GetGradient(slot/16,slot%16).Left;var group=slot/Math.Max(16,_palette.Height*16);var tone=group==0?1:.72+(group*.173%.55);
  _colours[slot]=new((byte)Math.Clamp(colour.R*tone,0,255),(byte)Math.Clamp(colour.G*tone,0,255),(byte)Math.Clamp(colour.B*tone,0,255),255);}
 /// <summary>
 /// The uint cast makes negative slots out of range too; these yield a default colour and false.
 /// </summary>
 internal bool TryColour(int slot,out MidiColour colour){lock(_gate){colour=(uint)slot<MaximumParticipants?_colours[slot]:default;return (uint)slot<MaximumParticipants;}}
 /// <summary>
 /// A known id only has its non-null fields overwritten, and the revision is not bumped; a new id
 /// takes the lowest free slot.
 /// </summary>
 internal void UpdateParticipant(string id,string? name,string? serverColour=null){lock(_gate){if(_participants.TryGetValue(id,out var participant)){if(name!=null)participant.Name=name;if(serverColour!=null)participant.ServerColour=serverColour;return;}
   var slot=Array.IndexOf(_slots,false);if(slot<0)throw new InvalidOperationException("MPP participant limit reached (512). Connection stopped safely.");
   _slots[slot]=true;_participants.Add(id,new(id,name??"Anonymous",slot){ServerColour=serverColour});AssignColour(slot);_revision++;MppProtocol.Log("Participant joined: "+MppProtocol.SafeText(name??"Anonymous",120));}}
 internal void RemoveParticipant(string id)
 {
  lock(_gate){if(!_participants.Remove(id,out var removed))return;
   // Keys are collected first because Release removes from _active, and the dictionary cannot
   // change while it is being enumerated; these notes are not kept in history.
   _expired.Clear();foreach(var pair in _active)if(pair.Key.Item1==id)_expired.Add(pair.Key);foreach(var key in _expired)Release(key,ElapsedUs,false);
   // Rotates the queue exactly once and re-enqueues only other owners' notes, keeping their order.
   var count=_history.Count;while(count-->0){var old=_history.Dequeue();if(old.Owner.Id!=id)_history.Enqueue(old);}
   // PriorityQueue cannot remove single items, so it is rebuilt from the survivors with their
   // original priorities.
   var values=_pending.UnorderedItems.Where(x=>x.Element.Participant!=id).ToArray();_pending.Clear();foreach(var value in values)_pending.Enqueue(value.Element,value.Priority);
   _slots[removed.Slot]=false;_revision++;MppProtocol.Log("Participant left: "+MppProtocol.SafeText(removed.Name,120));
  }
 }
 internal void Enqueue(MppNote note){lock(_gate){if(_pending.Count>=MaximumPending)throw new InvalidOperationException("MPP scheduling queue limit reached. Connection stopped to avoid stale or stuck notes.");_pending.Enqueue(note,(note.DueUs,_order++));}}
 internal void Pump(long now)
 {
  // The NPS window advances first, so new notes count in the current millisecond bucket.
  lock(_gate){AdvanceNps(now/1000);
   while(_pending.TryPeek(out var note,out var priority)&&priority.Item1<=now)
   {
    // Notes whose participant has left are dequeued and dropped.
    var dequeued=_pending.Dequeue();if(_participants.TryGetValue(dequeued.Participant,out var participant))
    {
     // A release or zero velocity ends the held note; a new press first releases any earlier note
     // on that pitch, moving it to history.
     var key=(dequeued.Participant,dequeued.Pitch);if(dequeued.Release||dequeued.Velocity==0){Release(key,now);continue;}
     Release(key,now);if(_active.Count>=MaximumActive)throw new InvalidOperationException("MPP active-note limit reached. Connection stopped safely.");
     _active[key]=new(participant,dequeued,now);participant.Active++;participant.LastNoteUs=now;_received++;_npsBuckets[(int)(_npsMs%1001)]++;_npsTotal++;
     // The low byte is 0x90|channel, then the pitch, then the velocity; channel 2, pitch 60,
     // velocity 100 gives 0x643C92.
     var channel=Channel(participant.Slot);if(_voices[channel,dequeued.Pitch]++==0)Send((uint)(0x90|channel|(dequeued.Pitch<<8)|(dequeued.Velocity<<16)));
     _revision++;
    }
   }
   // Stuck notes are released first, then history is trimmed from its front until the first entry
   // that ended within 30 s.
   _expired.Clear();foreach(var pair in _active)if(now-pair.Value.Start>HeldTimeoutUs)_expired.Add(pair.Key);foreach(var key in _expired)Release(key,now);
   while(_history.TryPeek(out var old)&&now-old.End>HistoryUs)_history.Dequeue();
  }
 }
 /// <summary>
 /// A gap of more than a second clears every bucket. Otherwise each skipped millisecond zeroes its
 /// bucket and subtracts that bucket's count from the total.
 /// </summary>
 void AdvanceNps(long milliseconds){if(milliseconds-_npsMs>1000){Array.Clear(_npsBuckets);_npsTotal=0;_npsMs=milliseconds;}
  while(_npsMs<milliseconds){_npsMs++;var index=(int)(_npsMs%1001);_npsTotal-=_npsBuckets[index];_npsBuckets[index]=0;}}
 /// <summary>
 /// Spreads slots over 15 channels and skips channel 9, the General MIDI percussion channel: slot
 /// 24 gives 9 and maps to 10, and slot 8 stays 8.
 /// </summary>
 static int Channel(int slot){var channel=slot%15;return channel>=9?channel+1:channel;}
 /// <summary>
 /// Note-on velocity is scaled by volume, so 100 at 0.5 sends 50. An error is thrown only when the
 /// callback returns false.
 /// </summary>
 void Send(uint data){if((data&0xF0)==0x90)data=(data&0xFFFF)|((uint)Math.Round((data>>16&127)*_volume)<<16);if(_audio&&SendAudio?.Invoke(data)==false)throw new InvalidOperationException("MPP MIDI output queue/device failed. Live audio stopped; reselect the output and restart preview.");}
 void Release((string,int) key,long now,bool retain=true)
 {
  // End is at least Start+1, so projected durations stay positive.
  if(!_active.Remove(key,out var note))return;note.End=Math.Max(note.Start+1,now);note.Owner.Active--;
  var channel=Channel(note.Owner.Slot);ref var count=ref _voices[channel,note.Pitch];if(--count==0)Send((uint)(0x80|channel|(note.Pitch<<8)));
  // At the cap the oldest entry is dropped and counted as an eviction.
  if(retain){if(_history.Count==MaximumHistory){_history.Dequeue();_historyEvictions++;}_history.Enqueue(note);}_revision++;
 }
 internal void EnableAudio(bool enabled){lock(_gate)
  {
   // Audio is turned off before the panic so the replay below starts from silence. _audio must
   // then be true before Send, which only calls out while audio is on.
   _audio=false;
   PanicAudio?.Invoke();
   if(enabled){_failure=null;_audio=true;
    // Ensures only one note-on is replayed per channel and pitch, even when several participants
    // hold the same pitch.
    Array.Clear(_restoredVoices);
    foreach(var note in _active.Values)
    {
     var channel=Channel(note.Owner.Slot);if(!_restoredVoices[channel,note.Pitch])
     {
      _restoredVoices[channel,note.Pitch]=true;Send((uint)(0x90|channel|(note.Pitch<<8)|(note.Velocity<<16)));
     }
    }}}}

 /// <summary>
 /// Also frees every slot and restarts the NPS window at the current millisecond.
 /// </summary>
 internal void Reset(){lock(_gate){PanicAudio?.Invoke();_active.Clear();_history.Clear();_participants.Clear();_pending.Clear();Array.Clear(_npsBuckets);_npsTotal=0;_npsMs=ElapsedUs/1000;_historyEvictions=0;Array.Clear(_voices);Array.Clear(_slots);_received=0;_revision++;}}
 internal MppLiveStatistics Statistics{get{lock(_gate)return new(_received,_active.Count,_npsTotal,_history.Count,_pending.Count,_historyEvictions);}}
 internal void CopyParticipants(List<MppParticipantView> target){lock(_gate){target.Clear();foreach(var value in _participants.Values)target.Add(new(value.Id,value.Name,_colours[value.Slot],value.Active,value.LastNoteUs));}}
 /// <summary>
 /// Sets the position that the next GetRenderNotes call measures from; it is written without taking
 /// the lock.
 /// </summary>
 internal void BeginFrame(long position)=>_renderPosition=position;
 /// <summary>
 /// Sorts by time, then slot, then pitch.
 /// </summary>
 static readonly Comparison<MidiTimedEvent> RenderOrder=(a,b)=>{var result=a.TimeUs.CompareTo(b.TimeUs);if(result==0)result=a.TrackIndex.CompareTo(b.TrackIndex);return result!=0?result:a.Note.CompareTo(b.Note);};
 internal IReadOnlyList<MidiTimedEvent> GetRenderNotes(long from,long to)
 {
  lock(_gate)
  {
   var now=_renderPosition;void Project(Note note,long end,bool held)
   {
    // Held notes start no later than now-1, while ended notes are mirrored ahead of now. For
    // example, with now=1,000,000, start=400,000 and end=700,000, the result is start 1,300,000
    // and release 1,600,000.
    var start=held?Math.Min(note.Start,now-1):now+Math.Max(1,now-end);
    var release=now+Math.Max(20_000,now-note.Start);
    // Events outside the range [from, to) are skipped.
    if(start>=to||release<from)return;
    _renderBuffer.Add(new(){TimeUs=start,DurationUs=Math.Max(1,release-start),Note=note.Pitch,Velocity=note.Velocity,Channel=Channel(note.Owner.Slot),TrackIndex=note.Owner.Slot,Type=MidiEventType.NoteOn});
   }

   _renderBuffer.Clear();
   foreach(var note in _history)Project(note,note.End,false);
   foreach(var note in _active.Values)Project(note,now,true);
   _renderBuffer.Sort(RenderOrder);
   // The same list is cleared and refilled on every call, so callers must read it before calling
   // again.
   return _renderBuffer;
  }
 }


 async Task RunAsync()
 {
  // Cancelling _lifetime ends the wait with OperationCanceledException, which is swallowed below.
  using var timer=new PeriodicTimer(TimeSpan.FromMilliseconds(2));
  try
  {
   while(await timer.WaitForNextTickAsync(_lifetime.Token).ConfigureAwait(false))
   {
    try{Pump(ElapsedUs);}
    catch(Exception exception)
    {
     // On failure the message is stored, audio is turned off and all state is reset under the
     // lock. Failed is raised outside the lock, and the loop keeps ticking.
     lock(_gate){_failure=exception.Message;_audio=false;Reset();}
     MppProtocol.Log(exception.Message);Failed?.Invoke(exception.Message);
    }
   }
  }catch(OperationCanceledException){}
 }

 public async ValueTask DisposeAsync()
 {
  // Waits for the loop to finish so no tick can run after the final silence and reset.
  _lifetime.Cancel();await _worker.ConfigureAwait(false);EnableAudio(false);Reset();_lifetime.Dispose();
 }

 /// <summary>
 /// Active counts held notes, and LastNoteUs stays -1 until the first note arrives.
 /// </summary>
 private sealed class Participant(string id,string name,int slot)
 {
  internal readonly string Id=id;
  internal string Name=name;
  internal string? ServerColour;
  internal readonly int Slot=slot;
  internal int Active;
  internal long LastNoteUs=-1;
 }

 /// <summary>
 /// End is set only when the note is released.
 /// </summary>
 private sealed class Note(Participant owner,MppNote input,long start)
 {
  internal readonly Participant Owner=owner;
  internal readonly int Pitch=input.Pitch;
  internal readonly int Velocity=input.Velocity;
  internal readonly long Start=start;
  internal long End;
 }
}


/// <summary>
/// Holds a display name, website, socket endpoint and default room; BinaryNotes picks a binary note
/// encoding and otherwise keeps its default.
/// </summary>
internal sealed record MppServer(string Name,Uri Website,Uri Endpoint,string DefaultRoom="lobby")
{
 public MppBinaryFormat BinaryNotes{get;init;}
 public override string ToString()=>Name;
 /// <summary>
 /// Preset servers; only two of them set BinaryNotes.
 /// </summary>
 internal static readonly MppServer Default=new("MPP.com",new("https://multiplayerpiano.com/"),new("wss://game.multiplayerpiano.com:443/"),"lobby");
 internal static readonly MppServer Ctr=new("MPPCTR",new("https://mpp.ctrnode.dev/"),new("wss://mpp.ctrnode.dev/ws"),"lobby");
 internal static readonly MppServer Auto=new("MPPAuto",new("https://mpp.autoplayer.xyz/"),new("wss://mpp.autoplayer.xyz/"),"lobby");
 internal static readonly MppServer Net=new("MPP.net",new("https://multiplayerpiano.net/"),new("wss://backend.multiplayerpiano.net/"),"lobby");
 internal static readonly MppServer Dev=new("MPP.dev",new("https://www.multiplayerpiano.dev/"),new("wss://www.multiplayerpiano.dev:443/"),"lobby");
 internal static readonly MppServer Owop=new("OWOP Piano",new("https://piano.ourworldofpixels.com/"),new("wss://piano.ourworldofpixels.com/"),"lobby"){BinaryNotes=MppBinaryFormat.Owop};
 internal static readonly MppServer C30=new("C30 MPP",new("https://mpp.c30.life/"),new("wss://mpp.c30.life/"),"lobby"){BinaryNotes=MppBinaryFormat.C30};
}
