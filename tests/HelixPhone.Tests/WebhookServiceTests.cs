/*
 * Runs the webhook service against a loopback endpoint, with settings saved in a temporary file.
 * The tests check that events are posted in order with only the enabled custom headers, that
 * nothing is sent before an endpoint is configured, how the test sends judge the reply, and that
 * the heartbeat repeats the last status until disposal. Configure must run before any event that
 * is expected to arrive.
 */
using System.Net;
using System.Text.Json;
using HelixPhone.Models;
using HelixPhone.Services;

namespace HelixPhone.Tests;

// The API key is a sealed secret in the settings file, which needs DPAPI: it is not set here.
public sealed class WebhookServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly Loopback _endpoint = new();
    private readonly SettingsService _settings;
    private readonly WebhookService _webhook;

    public WebhookServiceTests()
    {
        _settings = new SettingsService(Path.Combine(_folder, "settings.json"));
        // The settings file and the log share the test folder, which is deleted after the service
        // and endpoint are disposed.
        _webhook = new WebhookService(_settings, new LogService(_folder));
    }

    public void Dispose()
    {
        // The service is disposed before the endpoint so that a heartbeat still running cannot
        // post to a closed listener.
        _webhook.Dispose();
        _endpoint.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Adds one enabled header and one disabled header, so the tests can check that only enabled
    /// headers are sent.
    /// </summary>
    private void Configure() => _settings.Update(settings =>
    {
        settings.Webhook.EndpointUrl = _endpoint.Url + "hook";
        settings.Webhook.Headers.Add(new WebhookHeader { Enabled = true, Name = "X-Tenant", Value = "acme" });
        settings.Webhook.Headers.Add(new WebhookHeader { Enabled = false, Name = "X-Off", Value = "1" });
    });

    private static JsonElement Json(Loopback.Received received) => JsonDocument.Parse(received.Body).RootElement;

    [Fact]
    public void StatusEventsArePostedInOrderWithTheEnabledHeaders()
    {
        Configure();
        // Both changes concern call c1. The first post is expected to carry the event
        // incoming_call and the second status_change, and they must arrive in the order fired.
        _webhook.FireStatusChange("on_call", "inbound", "555", "Ann", "c1", "1001", 0);
        _webhook.FireStatusChange("hold", "inbound", "555", "Ann", "c1", "1001", 0);

        var answered = _endpoint.Next();
        Assert.Equal("/hook", answered.Path);
        Assert.Equal("acme", answered.Headers["X-Tenant"]);
        Assert.Null(answered.Headers["X-Off"]);
        var json = Json(answered);
        Assert.Equal("incoming_call", json.GetProperty("event").GetString());
        Assert.Equal("on_call", json.GetProperty("status").GetString());
        Assert.Equal("1001", json.GetProperty("extension").GetString());
        Assert.Equal("555", json.GetProperty("callerNumber").GetString());
        Assert.Equal("status_change", Json(_endpoint.Next()).GetProperty("event").GetString());
    }

    [Fact]
    public void NothingIsSentUntilTheSettingsAreComplete()
    {
        // No endpoint is saved yet, so this status must be dropped rather than queued. The Quiet
        // check below confirms it is not sent later.
        _webhook.FireStatusChange("available", null, null, null, null, "1001");
        Configure();
        _webhook.FireStatusChange("busy", null, null, null, null, "1001");
        Assert.Equal("busy", Json(_endpoint.Next()).GetProperty("status").GetString());
        Assert.True(_endpoint.Quiet(200));
    }

    [Fact]
    public async Task TestSendChecksTheStatusAndHeadersOfTheReply()
    {
        Configure();
        // The endpoint now replies with 201 and an X-Reply header, which the expectations below
        // compare against.
        _endpoint.Status = HttpStatusCode.Created;
        _endpoint.ReplyHeaders["X-Reply"] = "ok";

        // Both the expected status and the expected header match the reply, so the result starts
        // with Success.
        var passed = await _webhook.TestAsync("hello", HttpStatusCode.Created, new() { ["X-Reply"] = "ok" });
        Assert.StartsWith("Success: HTTP 201", passed);
        var sent = Json(_endpoint.Next());
        Assert.Equal("test", sent.GetProperty("event").GetString());
        Assert.Equal("hello", sent.GetProperty("testMessage").GetString());

        // The test expects 200 while the endpoint replies 201, so verification fails even though
        // the request reached the endpoint.
        Assert.StartsWith("Verification failed: HTTP 201", await _webhook.TestAsync("hello", HttpStatusCode.OK, null));
        // No status is expected here; the header value alone differs and is enough to fail
        // verification.
        Assert.StartsWith("Verification failed", await _webhook.TestAsync("hello", null, new() { ["X-Reply"] = "no" }));
        // With the listener closed the request itself fails, and the result is reported with the
        // Failed prefix.
        _endpoint.Dispose();
        Assert.StartsWith("Failed: ", await _webhook.TestStatusChangeAsync(null, null));
    }

    [Fact]
    public void HeartbeatRepeatsTheLastStatusUntilDisposed()
    {
        Configure();
        // The short period lets several beats arrive within one second of test time.
        _webhook.HeartbeatPeriod = TimeSpan.FromMilliseconds(300);
        _webhook.FireStatusChange("busy", null, null, null, null, "1001");
        _endpoint.Next();
        _webhook.StartHeartbeat();
        // The second start must not add another timer. One 300 ms timer gives about three beats
        // per second, and the count must stay between 1 and 4.
        _webhook.StartHeartbeat();

        var beat = Json(_endpoint.Next());
        Assert.Equal("heartbeat", beat.GetProperty("event").GetString());
        Assert.Equal("busy", beat.GetProperty("status").GetString());
        Assert.Equal("1001", beat.GetProperty("extension").GetString());
        Assert.InRange(_endpoint.CountFor(1000), 1, 4);

        _webhook.Dispose();
        // This drains any beat already in flight. Seven hundred milliseconds of silence, more than
        // two periods, then shows that the timer has stopped.
        _endpoint.CountFor(100);
        Assert.True(_endpoint.Quiet(700));
    }
}
