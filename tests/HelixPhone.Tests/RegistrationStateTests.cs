/*
 * Checks the registration state machine. Each Start returns a generation number, and results
 * reported with an older generation, or after Stop, are ignored. Successes report Idle, Renewed or
 * InCall, and Lost returns the retry wait, which grows on repeated losses and resets on success or
 * on a fresh start.
 */
using HelixPhone.Services;

namespace HelixPhone.Tests;

public class RegistrationStateTests
{
    private readonly RegistrationState _registration = new();

    [Fact]
    public void RegistrationSucceedsThenRenews()
    {
        var generation = _registration.Start(recovering: false);
        Assert.Equal("Registering…", _registration.Status);
        // The first success of an attempt reports Idle, and a second success with the same
        // generation reports Renewed.
        Assert.Equal(RegistrationUpdate.Idle, _registration.Success(generation, inCall: false));
        Assert.True(_registration.Registered);
        Assert.Equal(RegistrationUpdate.Renewed, _registration.Success(generation, inCall: false));
    }

    [Fact]
    public void ResultsOfAnOlderAttemptOrAfterStopAreIgnored()
    {
        var old = _registration.Start(recovering: false);
        // A newer Start makes the old generation stale: its Success is Ignored and its Lost
        // returns null, meaning no retry is scheduled.
        var current = _registration.Start(recovering: true);
        Assert.Equal(RegistrationUpdate.Ignored, _registration.Success(old, inCall: false));
        Assert.Null(_registration.Lost(old));
        Assert.Equal(RegistrationUpdate.InCall, _registration.Success(current, inCall: true));

        _registration.Stop();
        // After Stop, even the current generation gets no retry wait.
        Assert.Null(_registration.Lost(current));
        Assert.False(_registration.Registered || _registration.Enabled);
        Assert.Equal("Not registered", _registration.Status);
    }

    [Fact]
    public void RetryWaitDoublesUpToSixtySecondsAndResets()
    {
        _registration.Start(recovering: false);
        var waits = new List<double>();
        // Each loss of the current attempt doubles the wait, starting at 1 s. After 32 the next
        // value would be 64, which is capped at 60.
        for (var i = 0; i < 8; i++)
        {
            waits.Add(_registration.Lost(_registration.Generation)!.Value.TotalSeconds);
            _registration.Start(recovering: true);
        }
        Assert.Equal([1, 2, 4, 8, 16, 32, 60, 60], waits);
        Assert.Equal("Not registered, retrying", _registration.Status);

        // A success resets the backoff, so the next loss waits 1 s again.
        _registration.Success(_registration.Generation, inCall: false);
        Assert.Equal(1, _registration.Lost(_registration.Generation)!.Value.TotalSeconds);
        _registration.Start(recovering: true);
        _registration.Lost(_registration.Generation);
        // A start that is not recovering also resets the wait to 1 s, even after a loss.
        _registration.Start(recovering: false);
        Assert.Equal(1, _registration.Lost(_registration.Generation)!.Value.TotalSeconds);
    }
}
