/*
 * Stand-in for SIPSorcery's network agents (not served by the package registry): transport and
 * channels, transactions, dialogues, user agents, the registration agent and the call
 * descriptor. A whole SIP stack would outgrow all its callers, so this opens no socket and sends
 * nothing: registration reports a temporary failure, an outgoing call fails at once, an answer is
 * refused, and a transaction never gets a response. It only lets HelixPhone's code run.
 */
using System.Net;
using System.Net.Sockets;
using SIPSorcery.Media;

namespace SIPSorcery.SIP
{
    /// <summary>
    /// This stub has no members at all, unlike SIPSorcery's SIPEndPoint, which carries a protocol,
    /// address and port.
    /// </summary>
    public class SIPEndPoint;

    public abstract class SIPChannel(IPEndPoint endPoint)
    {
        public IPEndPoint ListeningEndPoint { get; } = endPoint;
    }

    public class SIPUDPChannel(IPEndPoint endPoint, bool useDualMode) : SIPChannel(endPoint);

    public class SIPTCPChannel(IPEndPoint endPoint, bool useDualMode) : SIPChannel(endPoint);

    public delegate Task SIPTransportRequestAsyncDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);

    public class SIPTransport
    {
        private readonly List<SIPChannel> _channels = [];

        public event SIPTransportRequestAsyncDelegate? SIPTransportRequestReceived;

        public void AddSIPChannel(SIPChannel channel) => _channels.Add(channel);

        /// <summary>
        /// Sends nothing and always reports NotConnected, where SIPSorcery's transport sends the
        /// response over one of its channels.
        /// </summary>
        public Task<SocketError> SendResponseAsync(SIPResponse response) => Task.FromResult(SocketError.NotConnected);

        public void Shutdown() => _channels.Clear();
    }

    public abstract class SIPTransaction(SIPTransport transport, SIPRequest request)
    {
        public SIPTransport Transport { get; } = transport;
        public SIPRequest TransactionRequest { get; } = request;
    }

    public delegate Task<SocketError> SIPTransactionResponseReceivedDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPTransaction sipTransaction, SIPResponse sipResponse);

    public class SIPNonInviteTransaction(SIPTransport transport, SIPRequest request, SIPEndPoint? outboundProxy)
        : SIPTransaction(transport, request)
    {
        public event SIPTransactionResponseReceivedDelegate? NonInviteTransactionFinalResponseReceived;

        /// <summary>Nothing is sent, so no final response ever arrives.</summary>
        public void SendRequest() { }
    }

    public class SIPDialogue
    {
        public string CallId { get; set; } = "";
        public string LocalTag { get; set; } = "";
        public string RemoteTag { get; set; } = "";
        public SIPURI RemoteTarget { get; set; } = new();
        public SIPUserField LocalUserField { get; set; } = new(null, new SIPURI(), null);
        public SIPUserField RemoteUserField { get; set; } = new(null, new SIPURI(), null);
        public int CSeq { get; set; }

        /// <summary>A request inside this dialogue, sent to the remote target with the next CSeq.</summary>
        public SIPRequest GetInDialogRequest(SIPMethodsEnum method)
        {
            var request = new SIPRequest(method, RemoteTarget.CopyOf());
            request.Header.CallId = CallId;
            request.Header.CSeq = ++CSeq;
            request.Header.From = new SIPFromHeader(LocalUserField.Name, LocalUserField.URI, LocalTag);
            request.Header.To = new SIPToHeader(RemoteUserField.Name, RemoteUserField.URI, RemoteTag);
            return request;
        }
    }
}

namespace SIPSorcery.SIP.App
{
    public enum SIPCallDirection { In, Out }

    public class SIPCallDescriptor(string username, string password, string uri, string from, string to,
        string? routeSet, List<string>? customHeaders, string? authUsername, SIPCallDirection callDirection,
        string contentType, string? content, IPAddress? mangleIPAddress)
    {
        public string Username { get; } = username;
        public string Password { get; } = password;
        public string Uri { get; } = uri;
        public string From { get; } = from;
        public string To { get; } = to;
        public SIPCallDirection CallDirection { get; } = callDirection;
        public string ContentType { get; } = contentType;
        public IPAddress? MangleIPAddress { get; } = mangleIPAddress;
        public string? CallId { get; set; }
    }

    public class SIPServerUserAgent(SIPTransport transport, SIPRequest request)
    {
        /// <summary>
        /// Neither flag is ever set in this stub, so both stay false; in SIPSorcery they turn true
        /// when a CANCEL arrives or the call is answered.
        /// </summary>
        public bool IsCancelled { get; private set; }
        public bool IsUASAnswered { get; private set; }

        public void Reject(SIPResponseStatusCodesEnum status, string? reasonPhrase) =>
            _ = transport.SendResponseAsync(SIPResponse.GetResponse(request, status, reasonPhrase));
    }

    public class SIPUserAgent(SIPTransport transport)
    {
        private readonly SIPTransport _transport = transport;

        /// <summary>
        /// Of these events this stub raises only ClientCallFailed, from InitiateCallAsync;
        /// SIPSorcery raises the others on ringing, answer, hangup and hold.
        /// </summary>
        public event Action<SIPUserAgent, SIPResponse?>? ClientCallRinging;
        public event Action<SIPUserAgent, SIPResponse?>? ClientCallAnswered;
        public event Action<SIPServerUserAgent, SIPRequest?>? ServerCallCancelled;
        public event Action<SIPServerUserAgent>? ServerCallRingTimeout;
        public event Action<SIPDialogue?>? OnCallHungup;
        public event Action? RemotePutOnHold;
        public event Action? RemoteTookOffHold;
        public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;

        public SIPDialogue? Dialogue { get; private set; }
        public bool IsCallActive => Dialogue is not null;

        public SIPServerUserAgent AcceptCall(SIPRequest request) => new(_transport, request);

        /// <summary>With no network the call fails at once.</summary>
        public Task<bool> InitiateCallAsync(SIPCallDescriptor descriptor, VoIPMediaSession mediaSession)
        {
            ClientCallFailed?.Invoke(this, "No SIP stack in this build.", null);
            return Task.FromResult(false);
        }

        /// <summary>
        /// Always returns false and answers nothing, where SIPSorcery answers with the media
        /// session and returns whether that worked.
        /// </summary>
        public Task<bool> Answer(SIPServerUserAgent? uas, VoIPMediaSession mediaSession) => Task.FromResult(false);

        /// <summary>
        /// These four do nothing here; in SIPSorcery SendDtmf sends the tone as an RTP event,
        /// PutOnHold and TakeOffHold send a re-INVITE, and Cancel sends a CANCEL for the pending
        /// call.
        /// </summary>
        public Task SendDtmf(byte tone) => Task.CompletedTask;
        public void PutOnHold() { }
        public void TakeOffHold() { }
        public void Cancel() { }
        /// <summary>
        /// Only drops the dialogue; SIPSorcery's Hangup also sends a BYE.
        /// </summary>
        public void Hangup() => Dialogue = null;
        public void Close() => Dialogue = null;
    }

    public class SIPRegistrationUserAgent(SIPTransport transport, string username, string password, string server, int expiry)
    {
        private readonly SIPURI _server = SIPURI.ParseSIPURIRelaxed(server);

        public event Action<SIPURI, SIPResponse?>? RegistrationSuccessful;
        public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
        public event Action<SIPURI, SIPResponse?>? RegistrationRemoved;
        public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;

        /// <summary>With no network no registrar answers, which is reported as a temporary failure.</summary>
        public void Start() => RegistrationTemporaryFailure?.Invoke(_server, null, "No SIP stack in this build.");

        /// <summary>
        /// Ignores its argument; in SIPSorcery, Stop ends re-registering and, when asked, sends a
        /// REGISTER with zero expiry.
        /// </summary>
        public void Stop(bool sendZeroExpiryRegister) { }
    }
}
