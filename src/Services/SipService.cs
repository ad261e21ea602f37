/*
 * Runs the softphone's single SIP account and its calls. An AccountConnection holds the transport,
 * the registrar and the registration state, and incoming requests and SIPSorcery user-agent events
 * become CallController updates. SIPSorcery, timer and system callbacks are marshalled onto the
 * WPF dispatcher captured at construction, either through Post or through InvokeAsync for new
 * INVITEs, so controller and connection state are changed on that one thread. Each registration
 * attempt carries a generation number, and callbacks from an older attempt are dropped. A change
 * that would replace the transport during a call is deferred through RebindAfterCall and applied
 * once the last call ends. Ended calls go to history, and presence changes are reported through
 * WebhookService.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HelixPhone.Models;
using Microsoft.Win32;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using WpfDispatcher = System.Windows.Threading.Dispatcher;

namespace HelixPhone.Services;

public sealed class SipService : IDisposable
{
    private readonly SettingsService _settings;
    private readonly WebhookService _webhook;
    private readonly LogService _log;
    private readonly Func<CallRecord, Task> _writeHistory;
    /// <summary>
    /// Shared client for the public address lookup, with a 5-second timeout so a slow lookup cannot
    /// hold a registration callback chain for long.
    /// </summary>
    private static readonly HttpClient AddressClient = new() { Timeout = TimeSpan.FromSeconds(5) };
    private bool _disposed;

    public bool IsInCall => Calls.Active is not null;
    public bool IsDoNotDisturb { get; set; }
    public event Action<string>? Notice;

    /// <summary>
    /// The public constructor writes history through a new CallHistoryService. The internal
    /// overload lets another writer be injected.
    /// </summary>
    public SipService(SettingsService settings, WebhookService webhook, LogService log)
        : this(settings, webhook, log, new CallHistoryService(log).AddCallAsync)
    {
    }

    /// <summary>
    /// Captured from the constructing thread, so the service must be created on the UI thread for
    /// Post and the INVITE hand-off to reach it.
    /// </summary>
    private readonly WpfDispatcher _dispatcher = WpfDispatcher.CurrentDispatcher;
    internal CallController Calls { get; } = new();
    private string IdleStatus { get; set; } = "available";

    internal SipService(SettingsService settings, WebhookService webhook, LogService log, Func<CallRecord, Task> writeHistory)
    {
        _writeHistory = writeHistory;
        _settings = settings;
        _webhook = webhook;
        _log = log;
        // When a leg ends, history is saved first. Presence is reported only if no other leg is
        // still active, so ending a consultation call while the first caller remains does not
        // announce idle. The reported status is the chosen idle status when registered, otherwise
        // offline, and the computed duration is included.
        Calls.Ended += (leg, disposition) =>
        {
            int duration = SaveHistory(leg, disposition);
            if (!IsInCall)
                _webhook.FireStatusChange(leg.Account.Registration.Registered ? IdleStatus : "offline",
                    leg.Inbound ? "inbound" : "outbound", leg.Number, leg.Name, leg.Id, leg.Account.Settings.Username, duration);
        };
        Calls.Changed += UpdateCallPresence;
        SubscribeNetworkEvents();
    }

    /// <summary>
    /// Queues work on the dispatcher. Work is dropped once the dispatcher is shutting down or the
    /// service has been disposed, and exceptions are logged instead of escaping to the dispatcher.
    /// </summary>
    private void Post(Action action)
    {
        if (_dispatcher.HasShutdownStarted)
            return;
        _dispatcher.BeginInvoke(() =>
        {
            if (_disposed)
                return;
            try { action(); }
            catch (Exception ex) { _log.Error("Phone callback", ex); }
        });
    }

    private static string Protocol(SipSettings sip)
        => string.Equals(sip.Transport, "TCP", StringComparison.OrdinalIgnoreCase) ? "tcp" : "udp";

    /// <summary>
    /// Builds at most one transport per connection, listening on all interfaces at an ephemeral
    /// port over the configured protocol. If channel setup throws, the partly built transport is
    /// shut down before rethrowing, so no socket is left without an owner.
    /// </summary>
    private void OpenTransport(AccountConnection account)
    {
        if (account.Transport is not null)
            return;
        var transport = new SIPTransport();
        try
        {
            var endpoint = new IPEndPoint(IPAddress.Any, 0);
            if (Protocol(account.Settings) == "tcp")
                transport.AddSIPChannel(new SIPTCPChannel(endpoint, false));
            else
                transport.AddSIPChannel(new SIPUDPChannel(endpoint, false));
            // The handler captures this transport instance, so IncomingAsync can later tell
            // whether the connection has since switched to a new transport.
            transport.SIPTransportRequestReceived += (_, _, request) => Receive(account, transport, request);
            account.Transport = transport;
        }
        catch
        {
            transport.Shutdown();
            throw;
        }
    }

    private async Task Receive(AccountConnection account, SIPTransport transport, SIPRequest request)
    {
        try
        {
            // OPTIONS probes get a plain 200 so the server sees the client as reachable.
            if (request.Method == SIPMethodsEnum.OPTIONS)
            {
                await transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null));
            }
            else if (request.Method == SIPMethodsEnum.INVITE && string.IsNullOrEmpty(request.Header.To.ToTag))
            {
                // The Replaces value is read before the leg is built, because IncomingAsync needs
                // it to decide whether this call takes over an existing one. The leg is built from
                // a copy of the request, and the received object has its Replaces header cleared.
                string? replaces = request.Header.Replaces;
                if (!string.IsNullOrWhiteSpace(replaces))
                {
                    var invitation = request.Copy();
                    request.Header.Replaces = null;
                    request = invitation;
                }
                SIPFromHeader remote = request.Header.From;
                var leg = NewLeg(account, transport, request.Header.CallId,
                    remote.FromURI.User ?? "", remote.FromName ?? "", inbound: true);
                try
                {
                    // If ringing setup fails, the leg is finished before rethrowing, so its agent
                    // and media are released and no half-built leg remains.
                    leg.Ring(request);
                }
                catch
                {
                    leg.Finish();
                    throw;
                }
                // Runs the admission logic on the UI thread and awaits it to completion, including
                // any auto-answer for a Replaces call.
                await _dispatcher.InvokeAsync(() => IncomingAsync(leg, replaces)).Task.Unwrap();
            }
            else if (request.Method == SIPMethodsEnum.NOTIFY)
            {
                Post(() => TransferNotification(account, request));
            }
        }
        catch (Exception ex)
        {
            _log.Error("Receive SIP request", ex);
        }
    }

    private async Task IncomingAsync(SipCallLeg leg, string? replaces)
    {
        // The caller may have cancelled while the request waited for the dispatcher. That call is
        // recorded as missed and never reaches the controller.
        if (leg.Invitation.IsCancelled)
        {
            SaveHistory(leg, "missed");
            leg.Finish();
            return;
        }
        var original = Calls.Active as SipCallLeg;
        // A Replaces INVITE is accepted only if it targets the currently active leg on the same
        // account with matching dialog tags. Otherwise it is refused with 481.
        if (!string.IsNullOrWhiteSpace(replaces) &&
            (original?.Account != leg.Account || !ReplacesActive(original, replaces)))
        {
            try
            {
                leg.Invitation.Reject(SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null);
            }
            finally
            {
                leg.Finish();
            }
            return;
        }
        // The call is refused if the service is disposed, the transport was replaced after ringing
        // began, registration is disabled, Do Not Disturb is on, or the controller has no room.
        // History is skipped when disposed or on a stale transport, because that leg belongs to a
        // connection that is gone.
        if (_disposed || leg.Transport != leg.Account.Transport || !leg.Account.Registration.Enabled ||
            IsDoNotDisturb || !Calls.Add(leg))
        {
            try
            {
                leg.Reject();
                if (!_disposed && leg.Transport == leg.Account.Transport)
                    SaveHistory(leg, "rejected");
            }
            finally
            {
                leg.Finish();
            }
            return;
        }
        // A valid Replaces call is answered at once. If the answer succeeds and the original leg
        // has become the background leg, the original is hung up as answered, completing the
        // takeover.
        if (!string.IsNullOrWhiteSpace(replaces) && await AnswerAsync(leg) &&
            Calls.Other == original)
            Calls.End(original!, "answered", hangup: true);
    }

    /// <summary>
    /// Per Replaces semantics, the header's to-tag must equal our local tag and its from-tag the
    /// remote tag. A null leg, missing dialog or unparsable header returns false.
    /// </summary>
    private static bool ReplacesActive(SipCallLeg? leg, string header)
    {
        var replaces = SIPReplacesParameter.Parse(header);
        var dialog = leg?.Agent.Dialogue;
        return replaces is not null && dialog is not null &&
            dialog.CallId == replaces.CallID && dialog.LocalTag == replaces.ToTag &&
            dialog.RemoteTag == replaces.FromTag;
    }

    private SipCallLeg NewLeg(
        AccountConnection account,
        SIPTransport transport,
        string id,
        string number,
        string name,
        bool inbound)
    {
        _log.Debug(inbound ? "Incoming call started" : "Outgoing call started");
        var leg = new SipCallLeg(id, number, name, inbound, account, transport, _settings, _log);
        SIPUserAgent agent = leg.Agent;
        // Every user-agent event is posted to the dispatcher, because SIPSorcery raises them on
        // its own threads.
        agent.ClientCallRinging += (_, _) => Post(() => Calls.Ringing(leg));
        agent.ClientCallAnswered += (_, _) => Post(() => Connected(leg));
        agent.ClientCallFailed += (_, _, response) => Post(() =>
        {
            // Failures for a leg the controller no longer owns are ignored, so a late failure
            // after hangup shows no notice.
            if (!Calls.Owns(leg))
                return;
            Calls.Failed(leg, response?.StatusCode);
            // Standard SIP codes: 486 means busy and 487 means the request was cancelled. Every
            // other code gets a generic message.
            Notice?.Invoke(response?.StatusCode switch
            {
                486 => "The number is busy.",
                487 => "Call cancelled.",
                _ => "The call could not be connected."
            });
        });
        agent.ServerCallCancelled += (_, _) => Post(() => Calls.IncomingCancelled(leg));
        agent.ServerCallRingTimeout += _ => Post(() => Calls.End(leg, "missed", hangup: true));
        agent.OnCallHungup += _ => Post(() =>
        {
            // A remote hangup before connection counts as missed for inbound calls and cancelled
            // for outbound calls. After connection it counts as answered.
            string disposition = leg.ConnectedAt is null ? (leg.Inbound ? "missed" : "cancelled") : "answered";
            Calls.End(leg, disposition, hangup: false);
        });
        agent.RemotePutOnHold += () => Post(() => Calls.RemoteHold(leg, true));
        agent.RemoteTookOffHold += () => Post(() =>
        {
            // Audio activity is refreshed before leaving remote hold, so the audio watchdog does
            // not treat the silence during hold as stopped audio.
            leg.TouchAudio();
            Calls.RemoteHold(leg, false);
        });
        return leg;
    }

    private bool Connected(SipCallLeg leg)
    {
        // If the controller refuses the connection, for example because the leg already ended
        // locally, an agent that is still active is hung up so the remote side is not left
        // connected.
        if (!Calls.Connected(leg))
        {
            if (leg.State == LegState.Ended && leg.Agent.IsCallActive)
                leg.Agent.Hangup();
            return false;
        }
        _log.Debug("Call connected");
        // Completes the task that Dial awaits, so MakeCallAsync returns true.
        leg.Answered.TrySetResult(true);
        // Starts the audio watchdog. Its callbacks go through Post, and when audio stops the call
        // is ended as answered with a notice.
        leg.WatchAudio(Post, () =>
        {
            Calls.End(leg, "answered", hangup: true);
            Notice?.Invoke("The call ended because audio stopped arriving.");
        });
        return true;
    }

    public Task<bool> MakeCallAsync(string number) => Dial(number, consult: false);

    public Task<bool> StartAttendedTransferAsync(string number) => Dial(number, consult: true);

    private async Task<bool> Dial(string number, bool consult)
    {
        // A normal call needs no active call. A consultation call needs room for a second leg. A
        // consultation call needs only a transport, while a normal call also needs an active
        // registration.
        if (consult ? !Calls.CanAddSecond : IsInCall)
            return false;
        var account = Connection;
        var transport = account?.Transport;
        if (transport is null || (!consult && account?.Registration.Registered != true))
            return false;
        SipSettings sip = account!.Settings;
        // Consultation numbers are normalized by TransferNumber, and plain dialing only trims. A
        // destination that becomes empty is refused.
        string destination = consult ? TransferNumber(number) : number.Trim();
        if (destination.Length == 0)
            return false;
        // The Call-ID is a fresh GUID in "N" form, 32 hex digits without dashes.
        // CreateCallDescriptor puts it on the wire, so NOTIFYs can later be matched to this leg.
        SipCallLeg leg = NewLeg(account, transport, Guid.NewGuid().ToString("N"), number, "", inbound: false);
        try
        {
            Calls.Add(leg, consult);
            SIPCallDescriptor call = CreateCallDescriptor(
                sip,
                destination,
                leg.Id,
                account.PublicAddress);
            // One-shot 60-second timer running on a pool thread. Post moves the expiry check to
            // the UI thread, and the notice appears only if the controller reports the dial as
            // expired.
            leg.DialTimeout = new Timer(_ =>
            {
                try
                {
                    Post(() =>
                    {
                        if (Calls.DialExpired(leg))
                            Notice?.Invoke("No answer after 60 seconds.");
                    });
                }
                catch (Exception ex) { _log.Error("Dial timer", ex); }
            }, null, 60_000, Timeout.Infinite);
            await leg.Agent.InitiateCallAsync(call, leg.OpenMedia());
            // Resolves when Connected completes the answered task.
            return await leg.Answered.Task;
        }
        catch (Exception ex)
        {
            _log.Error("Place call", ex);
            // On an exception, a leg the controller still owns is ended through it, which records
            // a failed call. Otherwise only the agent is closed.
            if (Calls.Owns(leg))
            {
                Calls.End(leg, "failed", hangup: true);
                Notice?.Invoke("The call could not be connected.");
            }
            else
                leg.Agent.Close();
            return false;
        }
    }

    internal async Task<bool> AnswerAsync(CallLeg expected)
    {
        if (expected is not SipCallLeg leg)
            return false;
        try
        {
            // The controller decides whether this leg may be answered now, which stops a second
            // answer of the same leg.
            if (!Calls.BeginAnswer(leg))
                return false;
            // The call counts as connected only if the answer succeeded, the caller did not cancel
            // meanwhile, and the agent still has a live call. Otherwise the leg ends as missed if
            // cancelled and failed if not, with no hangup sent.
            if (await leg.Agent.Answer(leg.Invitation, leg.OpenMedia()) &&
                leg.Invitation?.IsCancelled == false && leg.Agent.IsCallActive)
                return Connected(leg);
            Calls.End(leg, leg.Invitation?.IsCancelled == true ? "missed" : "failed", hangup: false);
        }
        catch (Exception ex)
        {
            _log.Error("Answer", ex);
            // After an exception the agent state is unknown, so a hangup is requested.
            Calls.End(leg, leg.Invitation?.IsCancelled == true ? "missed" : "failed", hangup: true);
        }
        return false;
    }

    internal void Reject(CallLeg? leg)
    {
        // Only a leg that is still ringing inbound can be rejected. Any other state leaves the leg
        // alone.
        if (leg is not null && leg.State == LegState.Incoming)
            Calls.End(leg, "rejected", hangup: true);
    }

    public void Hangup()
    {
        CallLeg? call = Calls.Active;

        if (call is not null)
            Calls.End(call, call.ConnectedAt is null ? "cancelled" : "answered", hangup: true);
    }

    public Task SendDtmfAsync(byte tone)
    {
        CallLeg? call = Calls.Active;
        // DTMF is sent only on a connected SIP leg. In any other state the method returns a
        // completed task and does nothing.
        return call is SipCallLeg leg && call.State == LegState.Connected ? leg.Agent.SendDtmf(tone) : Task.CompletedTask;
    }

    /// <summary>
    /// For example, user 1001 on port 5060 over UDP gives
    /// "sip:1001@&lt;server&gt;:5060;transport=udp". Relaxed parsing tolerates user parts that
    /// strict parsing would reject.
    /// </summary>
    private static SIPURI Destination(SipSettings sip, string user)
        => SIPURI.ParseSIPURIRelaxed($"sip:{user}@{sip.Server}:{sip.Port};transport={Protocol(sip)}");

    internal static SIPCallDescriptor CreateCallDescriptor(
        SipSettings sip,
        string number,
        string callId,
        IPAddress? publicAddress)
    {
        // The same target string serves as both the request URI and the To header. The From header
        // carries the quoted display name.
        string target = Destination(sip, number).ToString();
        return new(
            sip.Username,
            sip.Password,
            target,
            $"\"{sip.DisplayName}\" <sip:{sip.Username}@{sip.Server}>",
            target,
            null,
            null,
            null,
            SIPCallDirection.Out,
            "application/sdp",
            null,
            publicAddress)
        {
            CallId = callId
        };
    }

    private static string TransferNumber(string number)
    {
        // Everything except digits and "+" is removed. "(303) 555-0147" becomes "3035550147" and
        // then "+13035550147". "1-303-555-0147" becomes "13035550147" and also "+13035550147".
        // Short extensions such as "1001" pass through unchanged. Input without digits gives an
        // empty string, which callers refuse.
        string normalized = Regex.Replace(number, "[^0-9+]", "");
        if (normalized.StartsWith('+')) return normalized;
        if (normalized.Length == 10) return "+1" + normalized;
        if (normalized.Length == 11 && normalized.StartsWith('1')) return "+" + normalized;
        return normalized;
    }

    private int SaveHistory(CallLeg leg, string disposition)
    {
        // Whole seconds since connection, truncated, so 59.9 s records 59. A leg that never
        // connected records 0 and uses its creation time as the start.
        int duration = leg.ConnectedAt is null ? 0 : (int)(DateTime.UtcNow - leg.ConnectedAt.Value).TotalSeconds;
        // The history write is not awaited, so callers on the UI thread never wait for the
        // database.
        _ = _writeHistory(new CallRecord
        {
            CallId = leg.Id,
            Direction = leg.Inbound ? "inbound" : "outbound",
            RemoteNumber = leg.Number,
            RemoteName = leg.Name,
            StartTime = leg.ConnectedAt ?? leg.Created,
            DurationSeconds = duration,
            Disposition = disposition
        });
        return duration;
    }

    private void UpdateCallPresence()
    {
        if (Calls.Active is { } call)
        {
            // Connected calls report "hold" when held on either side, otherwise "on_call". Legs
            // not yet connected report "ringing".
            string state = call.State == LegState.Connected ? (call.Held || call.RemoteHeld ? "hold" : "on_call") : "ringing";
            _webhook.FireStatusChange(state, call.Inbound ? "inbound" : "outbound", call.Number, call.Name,
                call.Id, call.Account.Settings.Username);
        }
        // Runs after every controller change, so a rebind deferred during a call is applied as
        // soon as no call remains.
        if (!IsInCall && Connection?.RebindAfterCall == true)
            Reinitialize();
    }

    internal void SetIdleStatus(string status)
    {
        IdleStatus = status;
        // The new idle status is published immediately only when registered and idle. Otherwise it
        // waits for the next registration success or call end.
        if (IsRegistered && !IsInCall)
            _webhook.FireStatusChange(status, null, null, null, null, Connection!.Settings.Username);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // The flag is set first, so posted callbacks and new INVITEs arriving during shutdown are
        // dropped.
        _disposed = true;
        UnsubscribeNetworkEvents();
        // Loops because ending the active leg can leave a second leg active in its place.
        while (IsInCall)
        {
            try { Hangup(); }
            catch (Exception ex) { _log.Warn("End call during shutdown", ex); }
        }
        AccountConnection? connection = Connection;
        if (connection is not null)
        {
            try { CloseAccount(connection); }
            catch (Exception ex) { _log.Warn("Close account during shutdown", ex); }
        }
        Connection = null;
    }

    internal AccountConnection? Connection { get; private set; }
    public bool IsRegistered => Connection?.Registration.Registered ?? false;
    public bool ConnectionEnabled => Connection?.Registration.Enabled ?? false;
    public event EventHandler<string>? RegistrationStateChanged;

    private void ShowRegistration()
    {
        RegistrationStateChanged?.Invoke(this, Connection?.Registration.Status ?? "Not registered");
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    public void Reinitialize()
    {
        if (_disposed)
            return;
        AppSettings settings = _settings.GetSettings();
        SipSettings sip = settings.Sip;
        bool enabled = settings.General.AutoRegister;
        AccountConnection? old = Connection;
        if (old is not null)
        {
            // Unchanged connection settings keep the current connection, unless a rebind is
            // pending.
            if (old.Settings.SameConnection(sip) && !old.RebindAfterCall)
                return;
            if (IsInCall)
            {
                // A transport in use by a call is not torn down. The rebind runs from
                // UpdateCallPresence when the call ends.
                old.RebindAfterCall = true;
                return;
            }
            // The previous enabled state carries over. Auto-register also applies when the old
            // settings were not configured, so first-time setup registers without a manual step.
            enabled = old.Registration.Enabled || (enabled && !Configured(old.Settings));
            CloseAccount(old);
        }
        Connection = new AccountConnection(sip);
        if (enabled && Configured(sip))
            BeginRegistration(Connection, recovering: false);
        ShowRegistration();
    }

    private void SubscribeNetworkEvents()
    {
        NetworkChange.NetworkAddressChanged += NetworkChanged;
        SystemEvents.PowerModeChanged += PowerChanged;
    }

    private void UnsubscribeNetworkEvents()
    {
        NetworkChange.NetworkAddressChanged -= NetworkChanged;
        SystemEvents.PowerModeChanged -= PowerChanged;
    }

    private void NetworkChanged(object? sender, EventArgs args) => Post(RecoverNetwork);

    private void PowerChanged(object? sender, PowerModeChangedEventArgs args)
    {
        if (args.Mode == PowerModes.Resume)
            Post(RecoverNetwork);
    }

    private void RecoverNetwork()
    {
        AccountConnection? line = Connection;
        // Recovery applies only to a connection the user has enabled.
        if (line?.Registration is not { Enabled: true })
            return;
        // During a call the transport stays up for the call's dialogs, and registration is retried
        // on it. A full rebind follows after the call.
        if (IsInCall)
            line.RebindAfterCall = true;
        else
            CloseTransport(line);
        BeginRegistration(line, recovering: true);
    }

    private static bool Configured(SipSettings sip)
        => !string.IsNullOrWhiteSpace(sip.Server) && !string.IsNullOrWhiteSpace(sip.Username);

    public void Register()
    {
        AccountConnection? line = Connection;
        if (line is not null && Configured(line.Settings))
            BeginRegistration(line, recovering: false);
        else
            RegistrationStateChanged?.Invoke(this, "Set up your phone account");
    }

    private void BeginRegistration(AccountConnection line, bool recovering)
    {
        if (_disposed)
            return;
        SipSettings sip = line.Settings;
        _log.Debug(recovering ? "Retrying phone registration" : "Starting phone registration");
        // Start returns a new generation. Registrar callbacks below carry it, so events from a
        // replaced registrar are ignored.
        int generation = line.Registration.Start(recovering);
        // Drops any previous registrar and pending retry timer before a new one is created.
        StopAgent(line, removeBinding: false);
        ShowRegistration();
        try
        {
            OpenTransport(line);
            string serverUri = $"sip:{sip.Server}:{sip.Port};transport={Protocol(sip)}";
            var registrar = new SIPRegistrationUserAgent(
                line.Transport!,
                sip.Username,
                sip.Password,
                serverUri,
                sip.RegistrationExpiry > 0 ? sip.RegistrationExpiry : 3600);
            line.Registrar = registrar;
            registrar.RegistrationSuccessful += (_, _) => Post(() =>
            {
                // Success reports whether the result is stale, a renewal, a first success while
                // idle, or a first success during a call. Renewals only refresh the displayed
                // status.
                RegistrationUpdate update = line.Registration.Success(generation, IsInCall);
                if (update == RegistrationUpdate.Ignored)
                    return;
                _log.Debug(update == RegistrationUpdate.Renewed ? "Registration renewed" : "Registration accepted");
                ShowRegistration();
                if (update == RegistrationUpdate.Renewed)
                    return;
                if (update == RegistrationUpdate.Idle)
                    _webhook.FireStatusChange(IdleStatus, null, null, null, null, sip.Username);
                else
                    UpdateCallPresence();
                // The public address lookup is skipped only for a loopback IP literal. Host names
                // always trigger it.
                if (!IPAddress.TryParse(sip.Server, out IPAddress? server) || !IPAddress.IsLoopback(server))
                    _ = DiscoverAddressAsync(line, generation);
            });
            registrar.RegistrationTemporaryFailure += (_, _, _) => Post(() => Lost(line, generation));
            registrar.RegistrationFailed += (_, _, _) => Post(() => Lost(line, generation));
            registrar.RegistrationRemoved += (_, _) => Post(() => Lost(line, generation));
            registrar.Start();
        }
        catch (Exception ex)
        {
            _log.Warn("Register account", ex);
            Lost(line, generation);
        }
    }

    private async Task DiscoverAddressAsync(AccountConnection line, int generation)
    {
        try
        {
            string text = await AddressClient.GetStringAsync("https://api.ipify.org");
            // The result is kept only if no newer registration attempt has started since the
            // lookup began.
            if (line.Registration.Current(generation) && IPAddress.TryParse(text.Trim(), out IPAddress? address))
                line.PublicAddress = address;
        }
        catch (Exception ex) { _log.Warn("Public address lookup", ex); }
    }

    private void Lost(AccountConnection line, int generation)
    {
        // A null retry delay means the loss belongs to a stale attempt or registration was
        // stopped, so nothing is done.
        TimeSpan? retry = line.Registration.Lost(generation);
        if (retry is null)
            return;
        // The timer's ticket is the generation after the loss is recorded. Any registration
        // started in the meantime makes the ticket stale and cancels this retry.
        int ticket = line.Registration.Generation;
        StopAgent(line, removeBinding: false);
        _log.Warn($"Registration lost. Retry in {retry.Value.TotalSeconds}s.");
        ShowRegistration();
        _webhook.FireStatusChange("offline", null, null, null, null, line.Settings.Username);
        // One-shot timer on a pool thread. Post brings the retry onto the UI thread.
        line.Retry = new Timer(_ => Post(() =>
        {
            if (line.Registration.Current(ticket))
                BeginRegistration(line, recovering: true);
        }), null, retry.Value, Timeout.InfiniteTimeSpan);
    }

    public void Unregister()
    {
        AccountConnection? line = Connection;
        if (line is null)
            return;
        line.Registration.Stop();
        // Asks the registrar to remove its binding from the server before stopping.
        StopAgent(line, removeBinding: true);
        if (!IsInCall)
            CloseTransport(line);
        else
            line.RebindAfterCall = true;
        ShowRegistration();
        _webhook.FireStatusChange("offline", null, null, null, null, line.Settings.Username);
    }

    /// <summary>
    /// Clears the retry timer and the registrar reference before stopping the registrar, so
    /// callbacks raised during Stop find nothing to act on.
    /// </summary>
    private static void StopAgent(AccountConnection line, bool removeBinding)
    {
        line.Retry?.Dispose();
        line.Retry = null;
        SIPRegistrationUserAgent? registrar = line.Registrar;
        line.Registrar = null;
        if (registrar is not null)
            registrar.Stop(removeBinding);
    }

    private static void CloseTransport(AccountConnection line)
    {
        StopAgent(line, removeBinding: false);
        line.Transport?.Shutdown();
        line.Transport = null;
        // The discovered public address belongs to the old transport and is looked up again after
        // the next registration.
        line.PublicAddress = null;
    }

    private void CloseAccount(AccountConnection line)
    {
        bool wasEnabled = line.Registration.Enabled;
        line.Registration.Stop();
        // The finally block closes the transport even if stopping the registrar throws.
        try
        {
            StopAgent(line, removeBinding: true);
        }
        finally
        {
            CloseTransport(line);
        }
        // Offline is reported only if the account had been enabled, so closing an unregistered
        // account sends nothing.
        if (wasEnabled)
            _webhook.FireStatusChange("offline", null, null, null, null, line.Settings.Username);
    }

    private void TransferNotification(AccountConnection account, SIPRequest request)
    {
        // The NOTIFY is matched to a leg by account and Call-ID, then checked against that leg's
        // dialog. Its To tag must be our local tag and its From tag the remote tag, and a transfer
        // must be pending. Anything else is ignored.
        var call = new[] { Calls.Active, Calls.Other }.OfType<SipCallLeg>()
            .FirstOrDefault(l => l.Account == account && l.Id == request.Header.CallId);
        if (call?.Transfer is null ||
            call.Agent.Dialogue is not { } dialogue ||
            dialogue.LocalTag != request.Header.To.ToTag ||
            dialogue.RemoteTag != request.Header.From.FromTag)
            return;
        // The last argument tells the subscription whether this leg has sent exactly one REFER.
        call.Transfer.Notify(request.Header.Event, request.Header.ContentType,
            request.Body, call.ReferCount == 1);
    }

    public async Task BlindTransferAsync(string number)
    {
        if (!Calls.CanAddSecond || Calls.Active is not SipCallLeg primary)
            return;
        string destination = TransferNumber(number);
        if (destination.Length == 0)
        {
            Notice?.Invoke("Enter a transfer number.");
            return;
        }
        bool accepted = await ReferAsync(primary, Destination(primary.Account.Settings, destination));
        // The controller decides whether this transfer outcome is still relevant. The notice
        // appears only then, and only when the transfer was not accepted.
        if (Calls.FinishBlindTransfer(primary, accepted) && !accepted)
            Notice?.Invoke("Transfer was not confirmed. Your call is still connected.");
    }

    public async Task CompleteAttendedTransferAsync()
    {
        if (Calls.Consulting && Calls.Other is SipCallLeg primary && primary.Transfer is null &&
            Calls.Active is SipCallLeg consult && consult.Agent.Dialogue is { } dialog)
        {
            bool accepted = false;
            try
            {
                var target = dialog.RemoteTarget.CopyOf();
                target.Headers = new SIPParameters(null, '&');
                // The Replaces header is written from the transfer target's view, so its to-tag is
                // our remote tag and its from-tag our local tag. Call-ID "abc" with remote tag
                // "r1" and local tag "l1" gives "abc;to-tag=r1;from-tag=l1", escaped for use in a
                // URI.
                target.Headers.Set("Replaces", SIPEscape.SIPURIParameterEscape(
                    $"{dialog.CallId};to-tag={dialog.RemoteTag};from-tag={dialog.LocalTag}"));
                accepted = await ReferAsync(primary, target);
            }
            catch (Exception ex) { _log.Warn("Consultation transfer", ex); }
            // State may have changed while the REFER was pending. If the two legs are no longer in
            // the same consultation, the outcome is dropped.
            if (Calls.Active != consult || Calls.Other != primary || !Calls.Consulting)
                return;
            // On acceptance both legs end. On refusal only the consultation leg ends, which
            // returns the user to the first caller.
            if (accepted)
                Calls.End(primary, "answered", hangup: true);
            Calls.End(consult, "answered", hangup: true);
            if (!accepted)
                Notice?.Invoke("Transfer was not confirmed. You are back with the first caller.");
        }
    }

    public void CancelConsultation()
    {
        if (!Calls.Consulting)
            return;
        // Ends the first leg's pending transfer subscription as not connected before hanging up
        // the active consultation leg.
        Calls.Other?.Transfer?.End(connected: false);
        Hangup();
    }

    internal static SIPRequest CreateReferRequest(SIPDialogue dialog, SIPURI destination)
    {
        var refer = dialog.GetInDialogRequest(SIPMethodsEnum.REFER);
        refer.Header.ReferTo = new SIPUserField(null, destination, null).ToString();
        refer.Header.ReferredBy = $"<{dialog.LocalUserField.URI}>";
        refer.Header.Contact = [SIPContactHeader.GetDefaultSIPContactHeader(refer.URI.Scheme)];
        return refer;
    }

    private async Task<bool> ReferAsync(SipCallLeg leg, SIPURI destination)
    {
        // Only one REFER at a time per leg. Without an established dialog the transfer fails at
        // once.
        if (leg.Agent.Dialogue is not { } dialog || leg.Transfer is not null)
            return false;
        SIPRequest refer = CreateReferRequest(dialog, destination);
        var subscription = new ReferSubscription(refer.Header.CSeq);
        leg.Transfer = subscription;
        leg.ReferCount++;
        SipSettings sip = leg.Account.Settings;
        try
        {
            Send(refer, authenticated: false);
            // Waits up to 10 seconds for the subscription's verdict. The finally block clears the
            // pending transfer whatever the outcome.
            return await subscription.WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (Exception ex) { _log.Warn("Transfer", ex); return false; }
        finally { leg.Transfer = null; }

        void Send(SIPRequest refer, bool authenticated)
        {
            var transaction = new SIPNonInviteTransaction(leg.Transport, refer, null);
            transaction.NonInviteTransactionFinalResponseReceived += (_, _, _, response) =>
            {
                Post(() =>
                {
                    // Responses are ignored if a newer transfer replaced this one, the leg is
                    // gone, or the result is already settled.
                    if (leg.Transfer != subscription || !Calls.Owns(leg) || subscription.Result.IsCompleted)
                        return;
                    // A 401 or 407 challenge is answered once with credentials. The flag stops a
                    // second challenge from looping.
                    if (!authenticated && response.StatusCode is 401 or 407)
                    {
                        var authenticatedRefer = refer.DuplicateAndAuthenticate(
                            response.Header.AuthenticationHeaders,
                            sip.Username,
                            sip.Password);
                        // The subscription now expects the new CSeq. The dialog CSeq is raised so
                        // later in-dialog requests do not reuse a sequence number.
                        subscription.Authenticate(authenticatedRefer.Header.CSeq);
                        dialog.CSeq = Math.Max(dialog.CSeq, authenticatedRefer.Header.CSeq);
                        Send(authenticatedRefer, authenticated: true);
                        return;
                    }
                    subscription.Response(response.StatusCode);
                });
                // Tells the transaction layer the response was handled. The real work runs later
                // on the dispatcher.
                return Task.FromResult(SocketError.Success);
            };
            transaction.SendRequest();
        }
    }
}
