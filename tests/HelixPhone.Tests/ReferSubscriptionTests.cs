/*
 * Checks when a transfer subscription settles its Result. A transfer succeeds only once both a 202
 * response and a final 2xx sipfrag NOTIFY for the current event id have arrived. A refusal, a
 * failed call or a timeout settles it as false, and any later input leaves that verdict unchanged.
 */
using HelixPhone.Services;

namespace HelixPhone.Tests;

public class ReferSubscriptionTests
{
    /// <summary>
    /// This is the content type a counted NOTIFY must carry; other content types are ignored.
    /// </summary>
    private const string Sipfrag = "message/sipfrag;version=2.0";

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task TransferSucceedsOnAcceptanceAndFinalNotifyInEitherOrder(bool acceptedFirst)
    {
        // The number is the event id that a NOTIFY must carry as refer;id=5.
        var transfer = new ReferSubscription(5);
        if (acceptedFirst) transfer.Response(202);
        transfer.Notify("refer;id=5", Sipfrag, "SIP/2.0 200 OK", allowMissingId: false);
        // A final NOTIFY that arrives before the 202 must leave the result pending until the
        // acceptance comes.
        if (!acceptedFirst)
        {
            Assert.False(transfer.Result.IsCompleted);
            transfer.Response(202);
        }
        Assert.True(await transfer.Result);
    }

    [Fact]
    public async Task RefusalOrAFailedCallFailsTheTransfer()
    {
        var refused = new ReferSubscription(1);
        refused.Response(403);
        Assert.False(await refused.Result);

        var failed = new ReferSubscription(1);
        failed.Response(202);
        // With allowMissingId set, a bare "refer" event is accepted. A 180 is provisional and
        // decides nothing, while the 486 that follows fails the transfer.
        failed.Notify("refer", Sipfrag, "SIP/2.0 180 Ringing", allowMissingId: true);
        Assert.False(failed.Result.IsCompleted);
        failed.Notify("refer", Sipfrag, "SIP/2.0 486 Busy Here", allowMissingId: true);
        Assert.False(await failed.Result);
        // A connected end after the failure must not turn the result into a success.
        failed.End(connected: true);
        Assert.False(await failed.Result);
    }

    [Fact]
    public void NotifiesForAnotherEventIdOrTypeAreIgnored()
    {
        var transfer = new ReferSubscription(7);
        transfer.Response(202);
        // Each of these NOTIFYs differs in one way: the wrong id, a missing id when that is not
        // allowed, another event type, another content type, and a body with no SIP/2.0 status
        // line.
        transfer.Notify("refer;id=6", Sipfrag, "SIP/2.0 200 OK", allowMissingId: false);
        transfer.Notify("refer", Sipfrag, "SIP/2.0 200 OK", allowMissingId: false);
        transfer.Notify("presence;id=7", Sipfrag, "SIP/2.0 200 OK", allowMissingId: false);
        transfer.Notify("refer;id=7", "text/plain", "SIP/2.0 200 OK", allowMissingId: false);
        transfer.Notify("refer;id=7", Sipfrag, "200 OK", allowMissingId: false);
        Assert.False(transfer.Result.IsCompleted);
    }

    [Fact]
    public async Task AuthenticateMovesTheEventIdAndClearsProgress()
    {
        var transfer = new ReferSubscription(1);
        transfer.Response(202);
        // Authenticating moves the expected id to 2 and discards the earlier 202. The id 1 NOTIFY
        // is then ignored, and success waits for a new 202.
        transfer.Authenticate(2);
        transfer.Notify("refer;id=1", Sipfrag, "SIP/2.0 200 OK", allowMissingId: false);
        transfer.Notify("refer;id=2", Sipfrag, "SIP/2.0 200 OK", allowMissingId: false);
        Assert.False(transfer.Result.IsCompleted);
        transfer.Response(202);
        Assert.True(await transfer.Result);
    }

    [Fact]
    public async Task NoVerdictInTimeFailsTheTransfer()
    {
        var transfer = new ReferSubscription(1);
        // The timeout settles the result as false, and the success that follows must not change
        // it.
        Assert.False(await transfer.WaitAsync(TimeSpan.FromMilliseconds(50)));
        transfer.Response(202);
        transfer.Notify("refer;id=1", Sipfrag, "SIP/2.0 200 OK", allowMissingId: false);
        Assert.False(await transfer.Result);
    }
}
