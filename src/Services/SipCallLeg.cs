/*
 * Drives one call's SIP dialog through a SIPUserAgent and one Windows audio endpoint. OpenMedia
 * builds the media session from the saved devices, and it must run before Hold or SetMute. Sent
 * and received audio feed an optional recorder, and each received frame refreshes the timestamp
 * that the WatchAudio timer checks. Finish tears all of it down.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HelixPhone.Models;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Windows;

namespace HelixPhone.Services;

// SipCallLeg binds one dialog to one audio endpoint. Held legs receive silence
// for Windows playout and send no RTP without closing their media session.
internal sealed class SipCallLeg : CallLeg
{
    private readonly SettingsService _settings;
    private readonly LogService _log;
    private CallRecordingService? _recorder;
    private WindowsAudioEndPoint? _endpoint;
    private CallMediaSession? _media;
    private Timer? _watchdog;
    private long _lastAudio;

    public SipCallLeg(string id, string number, string name, bool inbound, AccountConnection account, SIPTransport transport,
        SettingsService settings, LogService log)
        : base(id, number, name, inbound, account)
    {
        _settings = settings;
        _log = log;
        Transport = transport;
        Agent = new SIPUserAgent(transport);
        // Continuations run asynchronously, so code awaiting Answered doesn't run inline inside
        // Finish.
        Answered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public SIPTransport Transport { get; }
    public SIPUserAgent Agent { get; }
    public SIPServerUserAgent? Invitation { get; private set; }
    public void Ring(SIPRequest request) => Invitation = Agent.AcceptCall(request);
    public TaskCompletionSource<bool> Answered { get; }
    public int ReferCount { get; set; }

    public void TouchAudio() => Interlocked.Exchange(ref _lastAudio, Environment.TickCount64);

    public CallMediaSession OpenMedia()
    {
        var selected = _settings.GetSettings().Audio;
        _endpoint = new WindowsAudioEndPoint(new AudioEncoder(), selected.OutputDeviceIndex, selected.InputDeviceIndex, false, false);
        // Limits negotiation to formats the recorder supports, so any agreed codec can be
        // recorded.
        _endpoint.RestrictFormats(CallRecordingService.Supported);
        _media = new CallMediaSession(new MediaEndPoints
        {
            AudioSource = _endpoint, AudioSink = _endpoint
        })
        { AcceptRtpFromAny = true };
        // The first argument gives the direction: true for sent audio, false for received.
        _media.AudioSent = (format, bytes) =>
            _recorder?.Audio(true, format, bytes);
        _media.OnAudioFrameReceived += frame =>
        {
            TouchAudio();
            _recorder?.Audio(false, frame.AudioFormat, frame.EncodedAudio);
        };
        return _media;
    }

    public override void StartRecording()
    {
        try
        {
            var options = _settings.GetSettings().Recording;
            if (!options.Enabled) return;
            _recorder = new CallRecordingService(options, _log, _settings.RecordingDirectory);
            var local = Account.Settings.Username;
            // Inbound calls pass the local username and then the remote number, and outbound calls
            // swap them. For example, user 1001 dialling 555 passes 555, 1001.
            _recorder.Start(Inbound ? local : Number, Inbound ? Number : local);
        }
        catch (Exception ex)
        {
            _log.Error("Start call recording", ex);
        }
    }

    public void WatchAudio(Action<Action> post, Action expired)
    {
        TouchAudio();
        // Every 10 s a check is posted that ends a connected, unheld call once no frame has
        // arrived for more than 30 s. With the last frame at 100 s, a tick at 130 s waits and a
        // tick at 140 s expires the call.
        _watchdog = new Timer(_ =>
        {
            try
            {
                post(() =>
                {
                    if (State == LegState.Connected && !Held && !RemoteHeld &&
                        Environment.TickCount64 - Interlocked.Read(ref _lastAudio) > 30000)
                        expired();
                });
            }
            catch (Exception ex)
            {
                _log.Error("Audio timer", ex);
            }
        }, null, 10000, 10000);
    }

    public override void Hold(bool value)
    {
        var media = _media!;
        if (value)
        {
            // If pausing or the hold fails, the endpoint resumes, silencing goes back to the mute
            // state and the error is rethrown.
            media.AudioOutput.Silence(true);
            try { _endpoint!.Pause(); Agent.PutOnHold(); }
            catch { try { _endpoint!.Resume(); } finally { media.AudioOutput.Silence(Muted); } throw; }
            return;
        }
        // Resume and mute restore still run if the unhold fails. The stamp is refreshed so that
        // the gap while held doesn't trip the watchdog.
        try { Agent.TakeOffHold(); }
        finally
        {
            try { _endpoint!.Resume(); }
            finally { media.AudioOutput.Silence(Muted); TouchAudio(); }
        }
    }

    public override void SetMute(bool value) => _media!.AudioOutput.Silence(value || Held);

    public override void CancelInvite() => Agent.Cancel();
    public override void Hangup() => Agent.Hangup();

    public override void Reject()
    {
        // Hangs up an established call, and refuses a pending invitation that hasn't been answered
        // or cancelled with 486 Busy Here.
        if (Agent.IsCallActive) Agent.Hangup();
        else if (Invitation != null && !Invitation.IsCancelled && !Invitation.IsUASAnswered)
            Invitation.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
    }

    public override void Finish()
    {
        Answered.TrySetResult(false);
        _watchdog?.Dispose();
        try { _recorder?.Finish(); }
        catch (Exception ex) { _log.Error("Finish recording", ex); }
        // The nested finally blocks close the agent and the endpoint even when an earlier close
        // throws.
        try { _media?.Close("Call ended"); }
        finally { try { Agent.Close(); } finally { _endpoint?.Close(); } }
    }
}
