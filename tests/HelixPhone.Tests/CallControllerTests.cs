/*
 * Drives CallController through TestLeg, which notes each signal the controller gives a leg, and
 * through the controller's Changed and Ended events, which the fixture logs as strings. The tests
 * walk legs from Add through BeginAnswer, Ringing and Connected to End, check which far-side
 * signal End picks for each state, and check hold, mute, call waiting, swap, consultation and
 * blind transfer. Others feed late or repeated events, or make one signal throw, and assert that
 * the events are ignored or that the calls still end up in a consistent state.
 */
using HelixPhone.Models;
using HelixPhone.Services;

namespace HelixPhone.Tests;

/// <summary>A leg that notes each signal instead of sending it, and can be told to fail one.</summary>
internal sealed class TestLeg(bool inbound) : CallLeg(Guid.NewGuid().ToString("N"), "201", "", inbound, new AccountConnection(new SipSettings()))
{
    /// <summary>
    /// Signal names in the order the controller gave them; tests compare whole lists, so an extra
    /// or reordered signal fails them.
    /// </summary>
    public List<string> Signals { get; } = [];
    /// <summary>
    /// Name of the one signal that throws instead of being noted; null lets every signal through.
    /// </summary>
    public string? Throws { get; set; }

    private void Note(string signal)
    {
        // A thrown signal is not added to Signals, so tests can see which later signals still ran.
        if (signal == Throws) throw new InvalidOperationException(signal);
        Signals.Add(signal);
    }

    public override void Hold(bool value) => Note(value ? "hold" : "resume");
    public override void SetMute(bool value) => Note(value ? "mute" : "unmute");
    public override void CancelInvite() => Note("cancel");
    public override void Hangup() => Note("hangup");
    public override void Reject() => Note("reject");
    public override void StartRecording() => Note("record");
    public override void Finish() => Note("finish");
}

public class CallControllerTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts with an empty controller and
    /// an empty event log.
    /// </summary>
    private readonly CallController _calls = new();
    private readonly List<string> _events = [];

    public CallControllerTests()
    {
        _calls.Changed += () => _events.Add("changed");
        // Logged as "ended <disposition>"; tests rely on each ending adding this entry first and
        // "changed" after it.
        _calls.Ended += (_, disposition) => _events.Add("ended " + disposition);
    }

    /// <summary>
    /// Inbound legs must pass through BeginAnswer before Connected; outbound legs connect straight
    /// from Calling.
    /// </summary>
    private TestLeg Connected(bool inbound)
    {
        var leg = new TestLeg(inbound);
        _calls.Add(leg);
        if (inbound) _calls.BeginAnswer(leg);
        _calls.Connected(leg);
        return leg;
    }

    [Fact]
    public void InboundCallIsAnsweredConnectedAndHungUp()
    {
        var leg = new TestLeg(inbound: true);
        Assert.True(_calls.Add(leg));
        Assert.Equal(LegState.Incoming, leg.State);
        Assert.True(_calls.BeginAnswer(leg));
        Assert.Equal(LegState.Answering, leg.State);
        Assert.True(_calls.Connected(leg));
        Assert.Equal(LegState.Connected, leg.State);
        Assert.NotNull(leg.ConnectedAt);

        _events.Clear();
        _calls.End(leg, "answered", hangup: true);
        // "record" was sent when the leg connected, "hangup" comes from hangup: true on a
        // connected leg, and "finish" comes last.
        Assert.Equal(["record", "hangup", "finish"], leg.Signals);
        Assert.Equal(["ended answered", "changed"], _events);
        Assert.Null(_calls.Active);
    }

    [Fact]
    public void OutboundCallRingsAndConnects()
    {
        var leg = new TestLeg(inbound: false);
        _calls.Add(leg);
        Assert.Equal(LegState.Calling, leg.State);
        // An outbound leg cannot be answered, so BeginAnswer returns false and the state stays
        // Calling.
        Assert.False(_calls.BeginAnswer(leg));
        _calls.Ringing(leg);
        Assert.Equal(LegState.Ringing, leg.State);
        Assert.True(_calls.Connected(leg));
        // A dial timeout on a leg that has already connected does nothing and returns false.
        Assert.False(_calls.DialExpired(leg));
        Assert.Same(leg, _calls.Active);
    }

    [Fact]
    public void EndSignalsTheFarSideByState()
    {
        var unanswered = new TestLeg(inbound: false);
        _calls.Add(unanswered);
        // An outbound leg whose dial time runs out is cancelled, an incoming leg ended by the user
        // is rejected, and a connected leg ended by the far side gets no hangup of its own.
        Assert.True(_calls.DialExpired(unanswered));
        Assert.Equal(["cancel", "finish"], unanswered.Signals);

        var ringing = new TestLeg(inbound: true);
        _calls.Add(ringing);
        _calls.End(ringing, "rejected", hangup: true);
        Assert.Equal(["reject", "finish"], ringing.Signals);

        var remoteHungUp = Connected(inbound: false);
        _calls.End(remoteHungUp, "answered");
        Assert.Equal(["record", "finish"], remoteHungUp.Signals);

        var cancelled = new TestLeg(inbound: true);
        _calls.Add(cancelled);
        _calls.IncomingCancelled(cancelled);
        // IncomingCancelled ends a ringing inbound leg as missed, and DialExpired reports
        // unanswered.
        Assert.Equal(["ended unanswered", "ended rejected", "ended answered", "ended missed"],
            _events.Where(e => e.StartsWith("ended")));
    }

    [Fact]
    public void HoldMuteCallWaitingAndSwapActOnTheConnectedLeg()
    {
        var first = Connected(inbound: false);
        _calls.ToggleMute();
        _calls.ToggleHold();
        Assert.True(first.Muted && first.Held);
        _calls.ToggleHold();

        var waiting = new TestLeg(inbound: true);
        // A second call while one is connected is accepted as waiting: the connected leg stays
        // Active and the new one becomes Other.
        Assert.True(_calls.Add(waiting));
        Assert.Same(first, _calls.Active);
        Assert.Same(waiting, _calls.Other);
        _calls.BeginAnswer(waiting);
        _calls.Connected(waiting);
        Assert.Same(waiting, _calls.Active);
        Assert.True(first.Held);

        _calls.Swap();
        Assert.Same(first, _calls.Active);
        Assert.True(waiting.Held);
        // Traced: record on connect, mute, then hold and resume from the two toggles, hold when
        // the waiting call connected, resume from the swap.
        Assert.Equal(["record", "mute", "hold", "resume", "hold", "resume"], first.Signals);

        _calls.End(first, "answered", hangup: true);
        Assert.Same(waiting, _calls.Active);
        // Ending the active leg promotes the other one to Active and resumes it.
        Assert.Null(_calls.Other);
        Assert.False(waiting.Held);
    }

    [Fact]
    public async Task ConsultationHoldsTheFirstCallAndEndingItReturnsThere()
    {
        var first = Connected(inbound: false);
        first.Transfer = new ReferSubscription(1);
        // A consultation call is refused while the first call already has a transfer pending.
        Assert.False(_calls.Add(new TestLeg(inbound: false), consult: true));
        first.Transfer = null;

        var consult = new TestLeg(inbound: false);
        // Without consult: true a second outbound call is refused while one is connected.
        Assert.False(_calls.Add(new TestLeg(inbound: false)));
        Assert.True(_calls.Add(consult, consult: true));
        Assert.True(_calls.Consulting);
        Assert.True(first.Held);
        Assert.Same(consult, _calls.Active);

        var transfer = first.Transfer = new ReferSubscription(2);
        _calls.Connected(consult);
        _calls.Swap();
        // While consulting, Swap leaves the consultation leg active.
        Assert.Same(consult, _calls.Active);

        _calls.End(consult, "answered", hangup: true);
        // Ending the consultation completes the first call's pending transfer with false, clears
        // Consulting and resumes the first call.
        Assert.False(await transfer.Result);
        Assert.False(_calls.Consulting);
        Assert.Same(first, _calls.Active);
        Assert.False(first.Held);
    }

    [Fact]
    public void BlindTransferEndsTheCallOnlyWhenConfirmed()
    {
        var leg = Connected(inbound: true);
        // An unconfirmed transfer returns true but keeps the call; a confirmed one hangs it up,
        // and after that the leg has ended, so a repeat returns false.
        Assert.True(_calls.FinishBlindTransfer(leg, confirmed: false));
        Assert.Same(leg, _calls.Active);
        Assert.True(_calls.FinishBlindTransfer(leg, confirmed: true));
        Assert.Contains("hangup", leg.Signals);
        Assert.False(_calls.FinishBlindTransfer(leg, confirmed: true));
    }

    [Fact]
    public void LateAndRepeatedEventsAreIgnored()
    {
        var leg = Connected(inbound: false);
        _calls.Ringing(leg);
        // Ringing after connecting does not move the leg back.
        Assert.Equal(LegState.Connected, leg.State);
        _calls.IncomingCancelled(leg);
        _calls.End(leg, "answered");

        _events.Clear();
        _calls.End(leg, "answered");
        _calls.Failed(leg, 486);
        _calls.RemoteHold(leg, true);
        Assert.False(_calls.Connected(leg));
        Assert.False(_calls.DialExpired(leg));
        // Once a leg has ended, every later event on it is ignored: nothing is raised, and
        // Connected and DialExpired return false.
        Assert.Empty(_events);

        var ringing = new TestLeg(inbound: true);
        _calls.Add(ringing);
        Assert.True(_calls.BeginAnswer(ringing));
        // A second BeginAnswer on the same leg returns false.
        Assert.False(_calls.BeginAnswer(ringing));
    }

    [Theory]
    [InlineData(486, "busy")]
    [InlineData(487, "cancelled")]
    [InlineData(null, "failed")]
    public void FailureStatusNamesTheDisposition(int? status, string disposition)
    {
        var leg = new TestLeg(inbound: false);
        _calls.Add(leg);
        _calls.Failed(leg, status);
        // The Ended entry is second from last because Changed follows it; 486 gives busy, 487
        // cancelled, and no status gives failed.
        Assert.Equal("ended " + disposition, _events[^2]);
    }

    [Fact]
    public void EndStillFinishesAndReportsWhenSignallingThrows()
    {
        var leg = Connected(inbound: false);
        leg.Throws = "hangup";
        // The hangup exception reaches the caller, yet finish still runs, the leg leaves Active
        // and both events are raised.
        Assert.Throws<InvalidOperationException>(() => _calls.End(leg, "answered", hangup: true));
        Assert.Contains("finish", leg.Signals);
        Assert.Null(_calls.Active);
        Assert.Equal(["ended answered", "changed"], _events[^2..]);
    }

    [Fact]
    public void SwapPutsTheFirstCallBackWhenTheOtherCannotResume()
    {
        var first = Connected(inbound: false);
        var second = new TestLeg(inbound: true);
        _calls.Add(second);
        _calls.BeginAnswer(second);
        _calls.Connected(second);
        first.Throws = "resume";
        // When the first leg cannot resume during Swap the exception surfaces, and the second leg,
        // already put on hold, is resumed and stays active while the first stays held.
        Assert.Throws<InvalidOperationException>(_calls.Swap);
        Assert.Same(second, _calls.Active);
        Assert.Equal(["record", "hold", "resume"], second.Signals);
        Assert.False(second.Held);
        Assert.True(first.Held);
    }
}
