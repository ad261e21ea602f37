/*
 * Tracks up to two call legs, the active one and a second that is waiting or held, and advances
 * each leg's state as signalling events arrive. Each transition first checks that the leg is still
 * owned and in the expected state, so late or repeated events have no effect. End is the one exit
 * path: it signals the far side if asked, finishes the leg, promotes the remaining leg, and raises
 * Ended and then Changed.
 */
namespace HelixPhone.Services;

internal sealed class CallController
{
    public CallLeg? Active { get; private set; }
    public CallLeg? Other { get; private set; }
    public bool Consulting { get; private set; }

    public event Action? Changed;
    public event Action<CallLeg, string>? Ended;

    /// <summary>
    /// End sets Ended before anything else, so a repeated End for the same leg returns early here.
    /// </summary>
    public bool Owns(CallLeg leg) => (ReferenceEquals(Active, leg) || ReferenceEquals(Other, leg))
        && leg.State != LegState.Ended;

    public bool CanAddSecond => Active?.State == LegState.Connected && Other is null
        && Active.Transfer is null;

    /// <summary>
    /// An inbound second leg waits in Other without touching the active call. A consult leg holds
    /// the active call, pushes it to Other and becomes active. Every other case is refused.
    /// </summary>
    public bool Add(CallLeg leg, bool consult = false)
    {
        if (Active is null)
        {
            Active = leg;
        }
        else if (CanAddSecond && (leg.Inbound || consult))
        {
            if (consult) { SetHold(Active, true); Other = Active; Active = leg; Consulting = true; }
            else Other = leg;
        }
        else return false;

        Changed?.Invoke();
        return true;
    }

    public bool BeginAnswer(CallLeg leg)
    {
        if (!Owns(leg) || leg.State != LegState.Incoming) return false;
        // Answering the waiting leg holds the current call and swaps the slots, so the answered
        // leg becomes Active.
        if (ReferenceEquals(Other, leg))
        {
            SetHold(Active!, true);
            (Active, Other) = (Other, Active);
        }
        leg.State = LegState.Answering;
        Changed?.Invoke();
        return true;
    }

    public void Ringing(CallLeg leg)
    {
        if (!Owns(leg) || leg.State != LegState.Calling) return;
        leg.State = LegState.Ringing;
        Changed?.Invoke();
    }

    public bool Connected(CallLeg leg)
    {
        if (!Owns(leg) || leg.State is not (LegState.Calling or LegState.Ringing or LegState.Answering))
            return false;
        leg.DialTimeout?.Dispose();
        leg.State = LegState.Connected;
        leg.ConnectedAt = DateTime.UtcNow;
        leg.StartRecording();
        Changed?.Invoke();
        return true;
    }

    public void Swap()
    {
        if (Consulting || Active?.State != LegState.Connected || Other?.State != LegState.Connected) return;
        SetHold(Active, true);
        // If resuming the other leg throws, the first leg is resumed again before the exception is
        // rethrown.
        try { SetHold(Other!, false); }
        catch
        {
            SetHold(Active, false);
            throw;
        }
        (Active, Other) = (Other, Active);
        Changed?.Invoke();
    }

    private static void SetHold(CallLeg leg, bool hold)
    {
        // Held is set only after Hold returns, so a throwing Hold leaves the flag unchanged.
        if (leg.Held == hold) return;
        leg.Hold(hold);
        leg.Held = hold;
    }

    public void ToggleHold()
    {
        if (Active?.State != LegState.Connected) return;
        SetHold(Active, !Active.Held);
        Changed?.Invoke();
    }

    public void RemoteHold(CallLeg leg, bool held)
    {
        if (!Owns(leg)) return;
        leg.RemoteHeld = held;
        Changed?.Invoke();
    }

    public void ToggleMute()
    {
        if (Active?.State != LegState.Connected) return;
        Active.SetMute(!Active.Muted);
        Active.Muted = !Active.Muted;
        Changed?.Invoke();
    }

    public bool DialExpired(CallLeg leg)
    {
        if (!Owns(leg) || leg.State is not (LegState.Calling or LegState.Ringing)) return false;
        End(leg, "unanswered", hangup: true);
        return true;
    }

    public bool FinishBlindTransfer(CallLeg leg, bool confirmed)
    {
        if (!Owns(leg)) return false;
        if (confirmed) End(leg, "answered", hangup: true);
        return true;
    }

    public void IncomingCancelled(CallLeg leg)
    {
        if (leg.Inbound && leg.State is LegState.Incoming or LegState.Answering)
            End(leg, "missed");
    }

    /// <summary>
    /// 486 maps to busy and 487 to cancelled; any other status, including null, maps to failed.
    /// </summary>
    public void Failed(CallLeg leg, int? status) =>
        End(leg, status switch { 486 => "busy", 487 => "cancelled", _ => "failed" });

    public void End(CallLeg leg, string disposition, bool hangup = false)
    {
        if (!Owns(leg)) return;
        var oldState = leg.State;
        leg.State = LegState.Ended;
        leg.DialTimeout?.Dispose();
        leg.Transfer?.End(false);
        if (Consulting) Other?.Transfer?.End(false);
        try
        {
            if (hangup)
            {
                // A connected leg is hung up, an unconnected outbound leg has its invite
                // cancelled, and an unconnected inbound leg is rejected.
                if (oldState == LegState.Connected) leg.Hangup();
                else if (!leg.Inbound) leg.CancelInvite();
                else leg.Reject();
            }
        }
        finally
        {
            try { leg.Finish(); }
            finally
            {
                // The nested finally blocks make the slot update and both events happen even if
                // signalling or Finish throws. If the ended leg was Active, Other takes its place
                // and is resumed when held. Other is cleared either way.
                var wasActive = ReferenceEquals(Active, leg);
                if (wasActive) Active = Other;
                Other = null;
                Consulting = false;
                try
                {
                    if (wasActive && Active?.Held == true) SetHold(Active, false);
                }
                finally
                {
                    Ended?.Invoke(leg, disposition);
                    Changed?.Invoke();
                }
            }
        }
    }
}
