/*
 * Base for one call participant: fixed identity fields, mutable state that call handling updates,
 * and abstract signalling and media actions that each kind of leg implements.
 */
namespace HelixPhone.Services;

/// <summary>
/// One live participant.
/// </summary>
internal abstract class CallLeg(string id, string number, string name, bool inbound, AccountConnection account)
{
    public AccountConnection Account { get; } = account;
    public string Id { get; } = id;
    public string Number { get; } = number;
    public string Name { get; } = name;
    /// <summary>
    /// Example: Name "Reception" and Number "201" give "Reception (201)"; an empty name gives just
    /// "201".
    /// </summary>
    public string Party => string.IsNullOrEmpty(Name) ? Number : $"{Name} ({Number})";
    public bool Inbound { get; } = inbound;
    /// <summary>
    /// Inbound legs start as Incoming, outbound ones as Calling.
    /// </summary>
    public LegState State { get; set; } = inbound ? LegState.Incoming : LegState.Calling;
    /// <summary>
    /// Set once, in UTC, when the leg object is created.
    /// </summary>
    public DateTime Created { get; } = DateTime.UtcNow;
    public DateTime? ConnectedAt { get; set; }
    public bool Held { get; set; }
    public bool RemoteHeld { get; set; }
    public bool Muted { get; set; }
    public Timer? DialTimeout { get; set; }
    public ReferSubscription? Transfer { get; set; }
    public abstract void Hold(bool value);
    public abstract void SetMute(bool value);
    public abstract void CancelInvite();
    public abstract void Hangup();
    public abstract void Reject();
    public abstract void StartRecording();
    public abstract void Finish();
}

internal enum LegState
{
    /// <summary>An inbound leg ringing here, not yet answered.</summary>
    Incoming,
    /// <summary>An outbound leg whose INVITE is out, before the far end rings.</summary>
    Calling,
    Ringing,
    Answering,
    Connected,
    Ended
}
