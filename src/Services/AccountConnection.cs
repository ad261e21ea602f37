/*
 * Holds the mutable state of one account, which other code fills in as it connects: the transport,
 * the registrar agent, the discovered public address, a retry timer and a rebind flag. Only
 * Settings and Registration are fixed at construction.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HelixPhone.Models;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace HelixPhone.Services;

/// <summary>
/// One PBX registration. Each account keeps its own registration, transport,
/// public-address discovery, and reconnect state.
/// </summary>
internal sealed class AccountConnection(SipSettings settings)
{
    public SipSettings Settings { get; } = settings;
    public RegistrationState Registration { get; } = new();
    public SIPTransport? Transport { get; set; }
    public SIPRegistrationUserAgent? Registrar { get; set; }
    public IPAddress? PublicAddress { get; set; }
    public Timer? Retry { get; set; }
    public bool RebindAfterCall { get; set; }
}
