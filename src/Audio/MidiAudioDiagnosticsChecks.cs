/*
 * Self-checks for the MIDI audio output: each check drives a real MidiAudioOutput against an
 * in-process fake synthesizer, or exercises MidiAudioNoteLimiter directly, and records pass or
 * fail on the shared diagnostics report. The fake synth can park its owner thread inside one send.
 * That lets a check fill the bounded queue, age events past the latency limit, or issue a
 * transport while a send is in flight, and then release the thread. Each check waits on observable
 * counters (sent events, panics, drained state) with a timeout, never a fixed delay, before
 * comparing the exact message sequence the synth received.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using TORLARIA.Core.MidiX.Diagnostics;

namespace TORLARIA.Core.MidiX.Audio;

/// <summary>
/// Runs every check, then hands the report to the transport checks.
/// </summary>
internal static class MidiAudioDiagnosticsChecks
{
    /// <summary>
    /// Upper bound for every wait on the output's owner thread, so a hung check fails instead of
    /// stalling the run.
    /// </summary>
    private const int TimeoutMs = 5000;
    /// <summary>
    /// Packed short messages with the status in the low byte, as Control builds them. Head is the
    /// event BlockHead parks the synth on, and Release is the partner sent with Attack in immediate
    /// pairs.
    /// </summary>
    private const uint Head = 0x403C90;
    private const uint Attack = 0x643E90;
    private const uint Release = 0x3E80;

    internal static void Run(MidiDiagnostics.Report report)
    {
        // Each check runs inside RunCheck, so one failing Require ends only that check and the
        // checks after it still run.
        RunCheck(report, "Do Nothing preserves a full queue and late events", () => CheckDoNothing(report));
        RunCheck(report, "Do Nothing queues immediate note pairs atomically", () => CheckAtomicPair(report));
        RunCheck(report, "Explicit transport still clears pending Do Nothing audio", () => CheckTransport(report));

        // Two checks per policy, one for capacity overload and one for latency overload, so four
        // checks in all.
        foreach (var policy in new[] { AudioOverloadPolicy.DropAndPanic, AudioOverloadPolicy.DisableAudio })
        {
            RunCheck(report, $"{policy} retains queue-overload behavior", () => CheckExistingPolicy(report, policy, true));
            RunCheck(report, $"{policy} retains latency-overload behavior", () => CheckExistingPolicy(report, policy, false));
        }

        RunCheck(report, "Audio overload settings remain compatible", () => CheckSettings(report));
        RunCheck(report, "Held-note threshold preserves overlapping MIDI and controllers", () => CheckNoteThreshold(report));
        RunCheck(report, "Held-note threshold runs on the existing native owner", () => CheckThresholdOutput(report));
        RunCheck(report, "Held-note threshold respects transport epochs", () => CheckThresholdTransport(report));
        RunCheck(report, "Silent scaled-velocity attacks preserve overlap releases",
            () => CheckSuppressedAttacks(report));
        MidiAudioTransportDiagnosticsChecks.Run(report);
    }

    /// <summary>
    /// Require reports a failed precondition by throwing InvalidOperationException; this turns that
    /// exception, or any other, into a report failure prefixed with the check name.
    /// </summary>
    private static void RunCheck(MidiDiagnostics.Report report, string name, Action check)
    {
        try { check(); }
        catch (Exception exception) { report.Fail(name + ": " + exception.Message); }
    }

    /// <summary>
    /// With the synth parked on Head, the 256 controls fill the queue exactly, since the in-flight
    /// Head takes no slot. The 257th send must be refused. After the 150 ms sleep, longer than the
    /// 100 ms limit, the queue drains Head plus 256 controls, 257 sent, and then accepts one more
    /// for 258. Control masks its index to 7 bits, so controls 128 to 255 repeat earlier values;
    /// the expected sequence is built with the same function, so the comparison still holds.
    /// </summary>
    private static void CheckDoNothing(MidiDiagnostics.Report report)
    {
        using var fixture = new Fixture(AudioOverloadPolicy.DoNothing);
        fixture.BlockHead();
        // The queue is empty here, but Head is still inside the native call, so the output must
        // not report itself drained.
        report.Check(!fixture.Output.MidiQueueDrained, "Do Nothing drain detection includes a native send in progress");

        for (int i = 0; i < 256; i++)
            Require(fixture.Output.TrySend(Control(i)), "Could not fill the audio queue");
        Require(!fixture.Output.TrySend(Attack), "A full bounded queue unexpectedly accepted an event");

        // Asks the output to discard events older than 100 ms; under Do Nothing the check below
        // expects nothing to be dropped.
        fixture.Output.DiscardLateEvents(100L);
        var diagnostics = fixture.Output.Diagnostics;
        report.Check(diagnostics.QueueDepth == 256 && diagnostics.QueueHighWatermark == 256
            && diagnostics.DroppedEvents == 0 && fixture.Synth.Panics == fixture.InitialPanics,
            "Do Nothing retains bounded pending audio without dropping, panicking, or disabling it");

        Thread.Sleep(150);
        fixture.Synth.Unblock();
        fixture.WaitDrained(257L);
        // Records whether the late events were measured above the 100 ms limit; it is combined
        // with the final check rather than required.
        bool lateRange = fixture.Output.Diagnostics.SchedulingLatencyMs > 100.0;
        Require(fixture.Output.TrySend(Attack), "Audio stayed disabled after the queue drained");
        fixture.WaitDrained(258L);
        var sent = fixture.Synth.Messages;
        report.Check(lateRange
            && sent.SequenceEqual(new[] { Head }.Concat(Enumerable.Range(0, 256).Select(Control)).Append(Attack))
            && fixture.Output.Diagnostics.DroppedEvents == 0 && fixture.Synth.Panics == fixture.InitialPanics,
            "Do Nothing sends late queued events in order and accepts the retried event");
    }

    /// <summary>
    /// Leaves exactly one free slot, so a two-message pair must be refused whole rather than split.
    /// After draining, 1 + 255 + 255 = 511 events have passed through a 256-slot queue, so with one
    /// slot per event the retried pair straddles the wrap point. 513 = 511 + 2 confirms that both
    /// halves went out exactly once.
    /// </summary>
    private static void CheckAtomicPair(MidiDiagnostics.Report report)
    {
        using var fixture = new Fixture(AudioOverloadPolicy.DoNothing);
        fixture.BlockHead();
        for (int i = 0; i < 255; i++)
            Require(fixture.Output.TrySend(Control(i)), "Could not leave one free queue slot");
        Require(!fixture.Output.TrySend(Attack, Release), "An immediate note pair fitted in only one slot");
        report.Check(fixture.Output.Diagnostics.QueueDepth == 255
            && fixture.Output.Diagnostics.DroppedEvents == 0,
            "A rejected immediate note pair leaves the queue and drop count unchanged");

        fixture.Synth.Unblock();
        fixture.WaitDrained(256L);
        for (int i = 0; i < 255; i++)
            Require(fixture.Output.TrySend(Control(i)), "Could not advance the audio ring");
        fixture.WaitDrained(511L);
        Require(fixture.Output.TrySend(Attack, Release), "An immediate note pair was not accepted after draining");
        fixture.WaitDrained(513L);

        var sent = fixture.Synth.Messages;
        report.Check(sent[^2] == Attack && sent[^1] == Release
            && sent.Count(message => message == Attack) == 1 && sent.Count(message => message == Release) == 1
            && fixture.Synth.Panics == fixture.InitialPanics,
            "Retrying an immediate note pair sends exactly one attack and release across the ring boundary");
    }

    /// <summary>
    /// Attack and Release are queued behind the parked Head, then a transport is issued before the
    /// synth is released. Only Head may reach the synth, both queued events count as dropped, and a
    /// panic must follow. WaitDrained(2) then means Head plus the new Attack, so stale events never
    /// count as sent.
    /// </summary>
    private static void CheckTransport(MidiDiagnostics.Report report)
    {
        using var fixture = new Fixture(AudioOverloadPolicy.DoNothing);
        fixture.BlockHead();
        Require(fixture.Output.TrySend(Attack) && fixture.Output.TrySend(Release), "Could not queue transport fixture events");
        fixture.Output.Transport(0L, false, false, 1.0, 1.0);
        fixture.Synth.Unblock();
        Require(SpinWait.SpinUntil(() => fixture.Synth.Panics > fixture.InitialPanics && fixture.Output.MidiQueueDrained, TimeoutMs),
            "Transport did not finish invalidating the old audio epoch");
        report.Check(fixture.Synth.Messages.SequenceEqual(new[] { Head }) && fixture.Output.Diagnostics.DroppedEvents == 2,
            "Explicit transport still invalidates queued events and clears voices with Do Nothing selected");
        Require(fixture.Output.TrySend(Attack), "Explicit transport left Do Nothing audio disabled");
        fixture.WaitDrained(2L);
    }

    /// <summary>
    /// For the capacity case the queue is filled and one extra send refused. For the latency case
    /// two events are left to age 150 ms against the 100 ms limit. Either way the policy must
    /// discard the queue and panic, so only Head reaches the synth. The drop count is checked as at
    /// least count because the bound is inclusive.
    /// </summary>
    private static void CheckExistingPolicy(MidiDiagnostics.Report report, AudioOverloadPolicy policy, bool fullQueue)
    {
        using var fixture = new Fixture(policy);
        fixture.BlockHead();
        int count = fullQueue ? 256 : 2;
        for (int i = 0; i < count; i++) Require(fixture.Output.TrySend(Control(i)), "Could not queue existing-policy fixture events");
        if (fullQueue) Require(!fixture.Output.TrySend(Attack), "A full audio queue unexpectedly accepted an event");
        else Thread.Sleep(150);
        fixture.Synth.Unblock();
        Require(SpinWait.SpinUntil(() => fixture.Synth.Panics > fixture.InitialPanics && fixture.Output.MidiQueueDrained, TimeoutMs),
            "Existing overload handling did not clear queued events and panic");
        report.Check(fixture.Synth.Messages.SequenceEqual(new[] { Head })
            && fixture.Output.Diagnostics.DroppedEvents >= count,
            $"{policy} still clears pending audio and active voices after {(fullQueue ? "capacity" : "latency")} overload");

        bool replacementAccepted;
        if (policy == AudioOverloadPolicy.DropAndPanic)
        {
            // Drop and Panic may take time to reopen, so the retry is polled; a first send that is
            // refused is not itself a failure.
            replacementAccepted = SpinWait.SpinUntil(() => fixture.Output.TrySend(Attack), TimeoutMs);
        }
        else
        {
            // Waits for the disabled status before testing, so a send accepted during the
            // changeover is not taken as a policy failure.
            Require(SpinWait.SpinUntil(() => fixture.Output.Diagnostics.Status.StartsWith("Audio disabled after overload", StringComparison.Ordinal), TimeoutMs),
                "Disable Audio did not finish reporting its overload state");
            replacementAccepted = fixture.Output.TrySend(Attack);
        }
        report.Check(replacementAccepted == (policy == AudioOverloadPolicy.DropAndPanic),
            $"{policy} still {(policy == AudioOverloadPolicy.DropAndPanic ? "resumes audio" : "keeps audio disabled")} after overload");
        // Two sent events means Head plus the accepted replacement.
        if (replacementAccepted) fixture.WaitDrained(2L);
    }

    /// <summary>
    /// The converter reads and writes enums as names; the numeric 0 on the second check is also
    /// accepted.
    /// </summary>
    private static void CheckSettings(MidiDiagnostics.Report report)
    {
        var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        // The unknown futureOption property must come back through AdditionalSettings after a
        // clone, serialize and deserialize cycle.
        var loaded = JsonSerializer.Deserialize<MidiAudioSettings>(
            """{"Mode":"Kdmapi","OverloadPolicy":"DoNothing","QueueCapacity":512,"futureOption":{"enabled":true}}""",
            options)!.Normalize();
        var roundTripped = JsonSerializer.Deserialize<MidiAudioSettings>(JsonSerializer.Serialize(loaded.Clone().Normalize(), options), options)!
            .Normalize();
        report.Check(roundTripped.OverloadPolicy == AudioOverloadPolicy.DoNothing && roundTripped.QueueCapacity == 512
            && roundTripped.AdditionalSettings?["futureOption"].GetProperty("enabled").GetBoolean() == true,
            "Do Nothing survives settings JSON round trips while unknown settings are retained");
        // Policy value 0 stays 0 when loaded and is also the default. A value outside the enum,
        // such as int.MaxValue, is normalized to Drop and Panic.
        report.Check((int)JsonSerializer.Deserialize<MidiAudioSettings>("""{"OverloadPolicy":0}""", options)!.Normalize().OverloadPolicy == 0
            && JsonSerializer.Deserialize<MidiAudioSettings>("""{"OverloadPolicy":"DisableAudio"}""", options)!.Normalize().OverloadPolicy == AudioOverloadPolicy.DisableAudio
            && (int)new MidiAudioSettings().OverloadPolicy == 0
            && new MidiAudioSettings { OverloadPolicy = (AudioOverloadPolicy)int.MaxValue }.Normalize().OverloadPolicy == AudioOverloadPolicy.DropAndPanic,
            "Existing overload values, default policy, and invalid-value normalization stay compatible");

        var defaults = JsonSerializer.Deserialize<MidiAudioSettings>("{}", options)!.Normalize();
        // Together with the check below, this pins the bounds. A threshold of -1 becomes 0, and
        // player threads of int.MaxValue become 16 while 0 becomes 1. The effective thread count
        // never exceeds the processor count, with a minimum of 1.
        var bounds = new MidiAudioSettings { AudioNoteThreshold = -1, AudioPlayerThreads = int.MaxValue }.Normalize();
        var audio = JsonSerializer.Deserialize<MidiAudioSettings>(
            JsonSerializer.Serialize(new MidiAudioSettings { AudioNoteThreshold = 12345, AudioPlayerThreads = 3 }, options),
            options)!.Normalize();
        report.Check(defaults.AudioNoteThreshold == 0 && defaults.AudioPlayerThreads == 16
            && bounds.AudioNoteThreshold == 0 && bounds.AudioPlayerThreads == 16
            && new MidiAudioSettings { AudioPlayerThreads = 0 }.Normalize().AudioPlayerThreads == 1
            && bounds.EffectivePlayerThreads <= Math.Max(1, Environment.ProcessorCount)
            && audio.AudioNoteThreshold == 12345 && audio.AudioPlayerThreads == 3,
            "Audio note/thread settings preserve defaults, JSON values and safe CPU/decoder bounds");

        // The value is normalized, serialized and loaded again, so MidiFile mode fields are
        // checked after a full round trip.
        var midiLoaded = JsonSerializer.Deserialize<MidiAudioSettings>(JsonSerializer.Serialize(
            JsonSerializer.Deserialize<MidiAudioSettings>("""{"Mode":"MidiFile","MidiPlaybackFilePath":"test.mid","MidiFileUseKdmapi":false}""", options)!.Normalize(),
            options), options)!.Normalize();
        report.Check(midiLoaded.Mode == MidiAudioMode.MidiFile
            && midiLoaded.MidiPlaybackFilePath == "test.mid"
            && midiLoaded.MidiFileUseKdmapi == false,
            "MidiFile mode and secondary playback properties survive settings JSON round trips");
    }

    /// <summary>
    /// Limiter with a threshold of one held note. Traced in order: Head is admitted, a second Head
    /// is rejected, and the next release of that key (0x3C90 counts as one) pairs with the rejected
    /// attack, last in first out. So held stays 1 until a second release frees the admitted note.
    /// The pair 0x403D90 and 0x3D80 is rejected whole. On tracks 0 and 1 the held count is shared,
    /// but each track's release matches only its own attack. That makes three rejected attacks in
    /// this block.
    /// </summary>
    private static void CheckNoteThreshold(MidiDiagnostics.Report report)
    {
        var limiter = new MidiAudioNoteLimiter(1);
        Require(limiter.ShouldSend(Head, 0, false), "The first note was not admitted");
        Require(!limiter.ShouldSend(Head, 0, false), "An overlapping note exceeded the threshold");
        Require(!limiter.ShouldSend(0x3C90, 0, false) && limiter.HeldNotes == 1, "A rejected overlapping release affected its admitted predecessor");
        Require(limiter.ShouldSend(0x3C80, 0, false) && limiter.HeldNotes == 0, "The admitted note's release was lost");
        Require(limiter.ShouldSend(Head, 0, false) && !limiter.ShouldSend(0x403D90, 0, false) && !limiter.ShouldSend(0x3D80, 0, false)
            && limiter.HeldNotes == 1 && limiter.ShouldSend(0x3C80, 0, false), "A rejected immediate pair consumed another held slot");
        Require(limiter.ShouldSend(Head, 0, false) && !limiter.ShouldSend(Head, 1, false), "The cross-track fixture was not limited");
        Require(limiter.ShouldSend(0x3C80, 0, false) && limiter.HeldNotes == 0
            && !limiter.ShouldSend(0x3C80, 1, false),
            "An independent track consumed another track's release");
        report.Check(limiter.RejectedNoteOns == 3 && limiter.HeldNotes == 0,
            "Audio threshold pairs rejected overlaps LIFO and keeps track identities independent");

        // Track -1 is used for controller messages. Sustain on and off pass through, and a release
        // under sustain still frees the held slot.
        Require(limiter.ShouldSend(Head, 0, false), "The sustain fixture was not admitted");
        Require(limiter.ShouldSend(0x7F40B0, -1, false) && limiter.ShouldSend(0x3C80, 0, false)
            && limiter.HeldNotes == 0 && limiter.ShouldSend(0x403D90, 0, false) && limiter.ShouldSend(0x40B0, -1, false),
            "Sustain changed physical held-key accounting or lost its controller");
        foreach (uint controller in new[] { 0x1234E0u, 0x4001B0u, 0x5C0u, 0x507FB0u })
            Require(limiter.ShouldSend(controller, -1, false), "A channel voice/controller message was filtered");
        // The messages the failure texts name All Notes Off and All Sound Off both clear the held
        // count. The following 0x3D80 then has no attack to match and is forwarded.
        Require(limiter.ShouldSend(0x7BB0, -1, false) && limiter.HeldNotes == 0
            && limiter.ShouldSend(Head, 0, false), "All Notes Off did not reclaim held-note slots");
        Require(limiter.ShouldSend(0x78B0, -1, false) && limiter.HeldNotes == 0,
            "All Sound Off did not reclaim held-note slots");
        report.Check(limiter.ShouldSend(0x3D80, 0, false),
            "Threshold forwards sustain, modulation, bend, program changes, channel termination and unmatched releases");

        // One admitted Head is followed by 100000 rejected attacks and 100000 rejected releases.
        // Only the next release, the one matching the admitted note, may pass.
        Require(limiter.ShouldSend(Head, 0, false), "The dense rejected-run fixture was not admitted");
        for (int i = 0; i < 100000; i++)
            Require(!limiter.ShouldSend(Head, 0, false), "Dense rejected attack escaped the threshold");
        for (int i = 0; i < 100000; i++)
            Require(!limiter.ShouldSend(0x3C80, 0, false), "Dense rejected release escaped its admission history");
        report.Check(limiter.ShouldSend(0x3C80, 0, false) && limiter.HeldNotes == 0,
            "Repeated rejected overlaps retain the admitted release without a per-note history allocation");

        Require(limiter.ShouldSend(Head, 0, false), "The reset fixture was not admitted");
        // After Reset nothing is held, so a new note is admitted at once.
        limiter.Reset();
        report.Check(limiter.HeldNotes == 0 && limiter.ShouldSend(0x403D90, 0, false), "Transport panic resets held-note threshold state");

        // A threshold of zero turns limiting off: every note is forwarded and none is counted as
        // rejected.
        var disabled = new MidiAudioNoteLimiter(0);
        report.Check(Enumerable.Range(0, 1000).All(_ => disabled.ShouldSend(Head, 0, false)) && disabled.RejectedNoteOns == 0,
            "Audio threshold zero preserves unlimited existing MIDI forwarding");
    }

    /// <summary>
    /// No BlockHead here, so sent counts start at zero. With threshold 1, track 1's Head and
    /// release are filtered, giving 2 sent and 1 limited note-on with no drops. The immediate pair
    /// on track 0 then fits because the slot is free again (4 sent). An unmatched release plus
    /// another pair makes 7.
    /// </summary>
    private static void CheckThresholdOutput(MidiDiagnostics.Report report)
    {
        using var fixture = new Fixture(AudioOverloadPolicy.DoNothing, noteThreshold: 1);
        Require(fixture.Output.TrySend(Head, null, 0)
            && fixture.Output.TrySend(Head, null, 1)
            && fixture.Output.TrySend(0x3C80, null, 0)
            && fixture.Output.TrySend(0x3C80, null, 1),
            "The threshold fixture did not fit the output queue");
        fixture.WaitDrained(2L);
        report.Check(fixture.Synth.Messages.SequenceEqual(new[] { Head, 0x3C80u })
            && fixture.Output.Diagnostics.LimitedNoteOns == 1
            && fixture.Output.Diagnostics.DroppedEvents == 0,
            "Native owner threshold sends only admitted notes and reports limiting separately from dropped/stale events");
        Require(fixture.Output.TrySend(Head, 0x3C80u, 0), "The immediate pair did not fit the threshold queue");
        fixture.WaitDrained(4L);
        report.Check(fixture.Synth.Messages.SequenceEqual(new[] { Head, 0x3C80u, Head, 0x3C80u }),
            "A zero-length note's atomic attack/release retains its track and frees the held-note slot");
        // True only if Initialize ran and every later synth call came from the thread that ran it.
        report.Check(fixture.Synth.NativeOwnerPreserved,
            "Threshold filtering retains one native owner for MIDI initialization, controllers and sends");

        Require(fixture.Output.TrySend(0x3C80, null, 0) && fixture.Output.TrySend(Head, 0x3C80u, 0),
            "The zero-duration ordering fixture did not fit the queue");
        fixture.WaitDrained(7L);
        report.Check(fixture.Synth.Messages.TakeLast(3).SequenceEqual(new[] { 0x3C80u, Head, 0x3C80u }),
            "Threshold retains unmatched pre-attack releases and the zero-length note's final release");
    }

    /// <summary>
    /// Head on track 0 is admitted and holds the only slot. Control(1) is then parked in the synth
    /// while track 1's Head and a release wait behind it. The transport must drop those two, so
    /// sent stays at 2. It must also reset the held slot so the new track 1 pair is admitted (4
    /// sent). Stale events must count as dropped, not as limited note-ons.
    /// </summary>
    private static void CheckThresholdTransport(MidiDiagnostics.Report report)
    {
        using var fixture = new Fixture(AudioOverloadPolicy.DoNothing, noteThreshold: 1);
        Require(fixture.Output.TrySend(Head, null, 0), "The held-note transport fixture did not queue");
        fixture.WaitDrained(1L);
        fixture.Synth.BlockNext();
        Require(fixture.Output.TrySend(Control(1)) && fixture.Synth.Entered.Wait(TimeoutMs),
            "The native owner did not enter its controlled in-flight send");
        Require(fixture.Output.TrySend(Head, null, 1) && fixture.Output.TrySend(0x3C80, null, 0),
            "The stale threshold fixture did not queue");
        fixture.Output.Transport(0L, false, false, 1.0, 1.0);
        fixture.Synth.Unblock();
        Require(SpinWait.SpinUntil(() => fixture.Synth.Panics > fixture.InitialPanics && fixture.Output.MidiQueueDrained, TimeoutMs),
            "Transport did not invalidate the threshold's old epoch");
        fixture.WaitDrained(2L);
        Require(fixture.Output.TrySend(Head, 0x3C80u, 1), "A new-epoch note did not queue after panic");
        fixture.WaitDrained(4L);
        report.Check(fixture.Synth.Messages.SequenceEqual(new[] { Head, Control(1), Head, 0x3C80u })
            && fixture.Output.Diagnostics.DroppedEvents == 2 && fixture.Output.Diagnostics.LimitedNoteOns == 0,
            "Transport discards stale pending notes, resets admitted slots and preserves new-epoch atomic pairs");
    }

    /// <summary>
    /// A note-on flagged silent is not sent and uses no held slot, yet it joins the last in first
    /// out order. The first release pairs with it and is suppressed, and only the second release
    /// frees Head. In the output, a silent pair sends nothing and leaves SentEvents at 2, so the
    /// wait polls drained state instead of a sent count.
    /// </summary>
    private static void CheckSuppressedAttacks(MidiDiagnostics.Report report)
    {
        var limiter = new MidiAudioNoteLimiter(2);
        Require(limiter.ShouldSend(Head, 0, false) && !limiter.ShouldSend(0x3C90, 0, true),
            "The scaled-velocity fixture did not retain its silent attack marker");
        Require(!limiter.ShouldSend(0x3C80, 0, false) && limiter.HeldNotes == 1,
            "A scaled-velocity-zero note's release ended its admitted predecessor");
        report.Check(limiter.ShouldSend(0x3C80, 0, false) && limiter.HeldNotes == 0
            && limiter.RejectedNoteOns == 0,
            "Silent scaled-velocity attacks retain LIFO depth without consuming held slots or threshold-rejection counts");

        using var fixture = new Fixture(AudioOverloadPolicy.DoNothing, noteThreshold: 2);
        Require(fixture.Output.TrySend(Head, null, 0) && fixture.Output.TrySend(0x3C90, null, 0, true)
            && fixture.Output.TrySend(0x3C80, null, 0) && fixture.Output.TrySend(0x3C80, null, 0),
            "The scaled-velocity output fixture did not fit the queue");
        fixture.WaitDrained(2L);
        Require(fixture.Output.TrySend(0x3C90, 0x3C80u, 0, true), "The silent immediate pair did not fit the queue");
        Require(SpinWait.SpinUntil(() => fixture.Output.MidiQueueDrained, TimeoutMs), "The silent immediate pair did not drain");
        report.Check(fixture.Synth.Messages.SequenceEqual(new[] { Head, 0x3C80u })
            && fixture.Output.Diagnostics.LimitedNoteOns == 0 && fixture.Output.Diagnostics.DroppedEvents == 0,
            "Native owner suppresses scaled-velocity markers and their paired releases without reporting overload or threshold rejection");
    }

    /// <summary>
    /// Builds a packed message with 0xB0 in the low byte, the index masked to 7 bits in the second
    /// byte and 0x40 in the third. For example, Control(1) is 0x4001B0 and Control(200) is
    /// 0x4048B0.
    /// </summary>
    private static uint Control(int index) => (uint)(0xB0 | ((index & 0x7F) << 8) | 0x400000);
    private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

    /// <summary>
    /// Owns one output wired to one fake synth. The constructor returns only after configuration
    /// has finished and the synth has been set up.
    /// </summary>
    private sealed class Fixture : IDisposable
    {
        internal readonly BlockingSynth Synth = new();
        internal readonly MidiAudioOutput Output;
        /// <summary>
        /// Panic count taken once setup is done, so any panic during configuration is not mistaken
        /// for one caused by a check.
        /// </summary>
        internal readonly int InitialPanics;

        internal Fixture(AudioOverloadPolicy policy, int noteThreshold = 0)
        {
            // The factory returns the fixture's synth whatever the settings, so every engine call
            // lands on Synth.
            Output = new MidiAudioOutput(_ => Synth);
            try
            {
                Require(Output.ConfigureAsync(new MidiAudioSettings
                {
                    Mode = MidiAudioMode.Kdmapi,
                    OverloadPolicy = policy,
                    QueueCapacity = 256,
                    MaxSchedulingLatencyMs = 100,
                    AudioNoteThreshold = noteThreshold
                }).Wait(TimeoutMs), "Fake audio configuration timed out");
                // Ready is set by SetVolume, the first call after configuration that the owner
                // thread makes on the synth.
                Require(Synth.Ready.Wait(TimeoutMs), "Fake audio transport initialization timed out");
                InitialPanics = Synth.Panics;
            }
            catch
            {
                // Output is assigned before the try, so cleanup can release the synth and dispose
                // the output when configuration fails.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Arms a one-shot block and sends Head. It returns only once the owner thread is inside
        /// the native send, so later sends queue behind an in-flight event.
        /// </summary>
        internal void BlockHead()
        {
            Synth.BlockNext();
            Require(Output.TrySend(Head), "Could not send the blocking fixture event");
            Require(Synth.Entered.Wait(TimeoutMs), "The fake native send did not start");
        }

        /// <summary>
        /// Requires both an empty queue and an exact sent count, because drained alone is already
        /// true before queued work has started.
        /// </summary>
        internal void WaitDrained(long sent) =>
            Require(SpinWait.SpinUntil(() => Output.MidiQueueDrained && Output.Diagnostics.SentEvents == sent, TimeoutMs),
                $"Audio did not drain {sent} events: {Output.Diagnostics}");

        public void Dispose()
        {
            // Unblocks first so a thread parked in SendShortMessage can finish before the output
            // is disposed.
            Synth.Unblock();
            Output.Dispose();
        }
    }

    /// <summary>
    /// Fake engine that records sent messages and counts panics. It flags any call made from a
    /// thread other than the one that called Initialize.
    /// </summary>
    private sealed class BlockingSynth : ISynthesizerEngine
    {
        private readonly object _gate = new();
        private readonly List<uint> _messages = new();
        /// <summary>
        /// Starts set, so sends pass straight through until BlockNext resets it.
        /// </summary>
        private readonly ManualResetEventSlim _release = new(true);
        private int _blockNext;
        private int _panics;
        private int _ownerThread;
        private int _threadViolation;

        internal readonly ManualResetEventSlim Entered = new(false);
        internal readonly ManualResetEventSlim Ready = new(false);
        public string Name => "Audio overload self-check";
        internal int Panics => Volatile.Read(ref _panics);
        internal bool NativeOwnerPreserved => Volatile.Read(ref _ownerThread) != 0
            && Volatile.Read(ref _threadViolation) == 0;

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while the owner thread
        /// keeps appending.
        /// </summary>
        internal uint[] Messages { get { lock (_gate) return _messages.ToArray(); } }

        /// <summary>
        /// Resets Entered and the release gate before arming the flag, so a stale signal from an
        /// earlier block cannot satisfy the next wait.
        /// </summary>
        internal void BlockNext()
        {
            Entered.Reset();
            _release.Reset();
            Volatile.Write(ref _blockNext, 1);
        }

        internal void Unblock() => _release.Set();

        /// <summary>
        /// The thread that initializes is the one every later call is checked against.
        /// </summary>
        public void Initialize(MidiAudioSettings settings) =>
            _ownerThread = Environment.CurrentManagedThreadId;

        private void VerifyOwner()
        {
            if (Environment.CurrentManagedThreadId != Volatile.Read(ref _ownerThread))
                Volatile.Write(ref _threadViolation, 1);
        }

        public void SetVolume(double volume)
        {
            VerifyOwner();
            Ready.Set();
        }

        public void Panic()
        {
            VerifyOwner();
            Interlocked.Increment(ref _panics);
        }

        /// <summary>
        /// The exchange clears the flag, so only the first send after BlockNext parks. If the gate
        /// is not released within the timeout, Require throws and that message is not recorded.
        /// </summary>
        public void SendShortMessage(uint message)
        {
            VerifyOwner();
            if (Interlocked.Exchange(ref _blockNext, 0) != 0)
            {
                Entered.Set();
                Require(_release.Wait(TimeoutMs), "The fake native send was not released");
            }
            lock (_gate) _messages.Add(message);
        }

        /// <summary>
        /// Checks ownership before unblocking, so disposal from a foreign thread also marks the
        /// native owner as not preserved.
        /// </summary>
        public void Dispose()
        {
            VerifyOwner();
            Unblock();
        }
    }
}
