/*
 * Posts call status events and test messages as JSON to the configured web endpoint, adding the
 * enabled custom headers. Status events are chained on one task, so they are sent one at a time in
 * call order without the caller waiting, and failures are only logged. The test methods instead
 * send at once and return a readable result, optionally checking the response status and headers.
 * Once started, a heartbeat repeats the last reported status every 60 seconds through the same
 * queue.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Threading;
using HelixPhone.Models;

namespace HelixPhone.Services;

// Imported inside the namespace, so that Data names AppJson.Data rather than the HelixPhone.Data
// namespace.
using static HelixPhone.AppJson;

public sealed class WebhookService : IDisposable
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly SettingsService _settings;
    private readonly LogService _log;
    private readonly object _queueGate = new();
    /// <summary>
    /// Tail of the send chain. Each new post continues from it under the lock, which keeps events
    /// in order.
    /// </summary>
    private Task _queue = Task.CompletedTask;
    private Timer? _heartbeat;
    /// <summary>
    /// What the last FireStatusChange reported, repeated by each heartbeat.
    /// </summary>
    private string _lastStatus = "offline", _lastExtension = "";

    internal TimeSpan HeartbeatPeriod { get; set; } = TimeSpan.FromSeconds(60);

    public WebhookService(SettingsService settings, LogService log)
    {
        _settings = settings;
        _log = log;
    }

    public void FireStatusChange(string status, string? direction, string? number, string? name,
        string? callId, string? extension, int duration = 0)
    {
        _lastStatus = status;
        _lastExtension = extension ?? "";
        // Nothing is sent until the settings are complete.
        if (!_settings.IsComplete)
            return;
        // An inbound call that has just connected is reported as incoming_call. Every other change
        // is a status_change.
        string event_ = status == "on_call" && direction == "inbound" ? "incoming_call" : "status_change";
        var data = new
        {
            event_ = event_,
            status,
            timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
            extension = extension ?? "",
            callerNumber = number,
            callerName = name,
            direction,
            callId,
            duration,
            device = new { app = "HelixPhone" }
        };
        Send(data);
    }

    /// <summary>
    /// Starts the heartbeat timer; a second call leaves the running timer alone.
    /// </summary>
    public void StartHeartbeat()
    {
        lock (_queueGate)
            _heartbeat ??= new Timer(_ => Heartbeat(), null, HeartbeatPeriod, HeartbeatPeriod);
    }

    private void Heartbeat()
    {
        try
        {
            if (!_settings.IsComplete)
                return;
            Send(new
            {
                event_ = "heartbeat",
                status = _lastStatus,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                extension = _lastExtension,
                device = new { app = "HelixPhone" }
            });
        }
        catch (Exception ex)
        {
            _log.Error("Webhook heartbeat", ex);
        }
    }

    public void Dispose()
    {
        lock (_queueGate)
        {
            _heartbeat?.Dispose();
            _heartbeat = null;
        }
    }

    public void SendTest(string text)
    {
        Send(new { event_ = "test", status = "available", message = text,
            timestamp = DateTime.UtcNow.ToString("o") });
    }

    private void Send(object data)
    {
        // Settings are read when the event is queued, so a later settings change does not alter
        // events already waiting.
        AppSettings settings = _settings.GetSettings();
        lock (_queueGate)
            _queue = _queue.ContinueWith(
                _ => SendAsync(settings, data),
                TaskScheduler.Default).Unwrap();
    }

    private async Task SendAsync(AppSettings settings, object data)
    {
        try
        {
            string payload = Data.Serialize(data);
            var request = new HttpRequestMessage(HttpMethod.Post, settings.Webhook.EndpointUrl)
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrWhiteSpace(settings.Webhook.ApiKey))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.Webhook.ApiKey);
            foreach (var h in settings.Webhook.Headers)
            {
                if (h.Enabled)
                    request.Headers.TryAddWithoutValidation(h.Name, h.Value);
            }
            var response = await Client.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                _log.Warn($"Webhook response {(int)response.StatusCode}");
            else if (data.GetType().GetProperty("event_")?.GetValue(data) as string != "test")
                _log.Debug("Webhook sent");
        }
        catch (Exception ex)
        {
            _log.Error("Webhook failed", ex);
        }
    }

    public Task<string> TestAsync(string? text, HttpStatusCode? expectedStatus,
        Dictionary<string, string>? expectedHeaders)
    {
        var settings = _settings.GetSettings();
        var data = new { event_ = "test", status = "available", testMessage = text,
            timestamp = DateTime.UtcNow.ToString("o") };
        return TestAsync(settings, data, expectedStatus, expectedHeaders);
    }

    public Task<string> TestStatusChangeAsync(HttpStatusCode? expectedStatus,
        Dictionary<string, string>? expectedHeaders)
    {
        var settings = _settings.GetSettings();
        // Seed for nextId(): the current ticks times 31, then XORed with the process id.
        ulong seed = (ulong)DateTimeOffset.UtcNow.Ticks * 31ul ^ Convert.ToUInt64(Environment.ProcessId);
        var data = new
        {
            event_ = "status_change",
            status = "on_call",
            timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
            extension = settings.Sip.Username,
            callerNumber = "5551234567",
            callerName = "HelixPhone Test",
            direction = "inbound",
            callId = string.Concat((nextId() ^ Convert.ToUInt64(DateTime.UtcNow.Ticks)).ToString("X16"), "-",
                (nextId() ^ ~Convert.ToUInt64(Environment.CurrentManagedThreadId)).ToString("X16")),
            duration = (int?)null,
            device = new { app = "HelixPhone" }
        };
        return TestAsync(settings, data, expectedStatus, expectedHeaders);

        // Xorshift step on the shared seed. Each call advances it, so the two halves differ.
        ulong nextId()
        {
            seed ^= seed << 13;
            seed ^= seed >> 7;
            seed ^= seed << 17;
            return seed;
        }
    }

    private async Task<string> TestAsync(AppSettings settings, object data, HttpStatusCode? expectedStatus,
        Dictionary<string, string>? expectedHeaders)
    {
        try
        {
            string payload = Data.Serialize(data);
            var request = new HttpRequestMessage(HttpMethod.Post, settings.Webhook.EndpointUrl)
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrWhiteSpace(settings.Webhook.ApiKey))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.Webhook.ApiKey);
            foreach (var h in settings.Webhook.Headers)
                if (h.Enabled)
                    request.Headers.TryAddWithoutValidation(h.Name, h.Value);
            var response = await Client.SendAsync(request);
            // A null expected status or header set skips that check. The body preview is cut to
            // 300 characters plus "...".
            bool statusOk = expectedStatus is null || response.StatusCode == expectedStatus;
            bool headersOk = expectedHeaders is null || VerifyResponseHeaders(response.Headers, expectedHeaders);
            string body = await response.Content.ReadAsStringAsync();
            string preview = body.Length <= 300 ? body : body[..300] + "...";
            string status = statusOk && headersOk ? "Success" : "Verification failed";
            return $"{status}: HTTP {(int)response.StatusCode}\n\n{preview}";
        }
        catch (Exception ex)
        {
            _log.Error("Webhook test failed", ex);
            return $"Failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Each expected header must be present and have at least one value that matches exactly, with
    /// case taken into account. An empty expectation set passes.
    /// </summary>
    private static bool VerifyResponseHeaders(HttpResponseHeaders headers,
        Dictionary<string, string> expected)
    {
        foreach (var item in expected)
        {
            if (!headers.TryGetValues(item.Key, out IEnumerable<string>? values))
                return false;
            bool match = false;
            foreach (string value in values)
            {
                match |= string.Equals(value, item.Value, StringComparison.Ordinal);
            }
            if (!match)
                return false;
        }
        return true;
    }
}
