/*
 * Holds the registration status and a generation counter that every start, loss and stop advances,
 * so results tagged with an older generation are ignored. The retry wait doubles after each loss,
 * starting at one second and capped at 60, giving 1, 2, 4, 8, 16, 32, 60 and 60 seconds. A
 * success, a fresh start or a stop resets it to one second.
 */
namespace HelixPhone.Services;

internal sealed class RegistrationState
{
    private int _delay = 1;

    public int Generation { get; private set; }
    public bool Enabled { get; private set; }
    public bool Registered { get; private set; }
    public string Status { get; private set; } = "Not registered";

    public int Start(bool recovering)
    {
        Enabled = true;
        Registered = false;
        Status = recovering ? "Not registered, retrying" : "Registering…";
        if (!recovering) _delay = 1;
        return ++Generation;
    }

    public bool Current(int generation) => Enabled && Generation == generation;

    public RegistrationUpdate Success(int generation, bool inCall)
    {
        if (!Current(generation)) return RegistrationUpdate.Ignored;
        // A success while already registered reports a renewal; otherwise the result tells whether
        // a call is in progress.
        var renewed = Registered;
        Registered = true;
        Status = "Registered";
        _delay = 1;
        return renewed ? RegistrationUpdate.Renewed : inCall ? RegistrationUpdate.InCall : RegistrationUpdate.Idle;
    }

    public TimeSpan? Lost(int generation)
    {
        if (!Current(generation)) return null;
        ++Generation;
        Registered = false;
        Status = "Not registered, retrying";
        var wait = TimeSpan.FromSeconds(_delay);
        _delay = Math.Min(60, _delay * 2);
        return wait;
    }

    public void Stop()
    {
        ++Generation;
        Enabled = Registered = false;
        Status = "Not registered";
        _delay = 1;
    }
}

/// <summary>What a registration success means for the caller.</summary>
internal enum RegistrationUpdate
{
    /// <summary>The result belongs to a stale attempt.</summary>
    Ignored,
    /// <summary>Already registered: only the binding was refreshed.</summary>
    Renewed,
    /// <summary>Newly registered while a call is in progress.</summary>
    InCall,
    /// <summary>Newly registered with no call.</summary>
    Idle
}
