/*
 * Stand-in for part of SIPSorcery (not served by the package registry): the SIP value types that
 * HelixPhone builds and reads — URIs, parameters, escaping, user fields, the Replaces value,
 * headers, requests and responses. Only the members HelixPhone calls are here.
 */
using System.Text;

namespace SIPSorcery.SIP;

public enum SIPSchemesEnum { sip, sips }

public enum SIPMethodsEnum { INVITE, OPTIONS, NOTIFY, REFER }

public enum SIPResponseStatusCodesEnum
{
    Ok = 200,
    CallLegTransactionDoesNotExist = 481,
    BusyHere = 486
}

/// <summary>Name/value pairs joined by one delimiter: ";" for URI parameters, "&amp;" for URI headers.</summary>
public class SIPParameters
{
    private readonly List<KeyValuePair<string, string?>> _items = [];
    private readonly char _delimiter;

    public SIPParameters(string? text, char delimiter)
    {
        _delimiter = delimiter;
        foreach (var part in (text ?? "").Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            _items.Add(eq < 0 ? new(part, null) : new(part[..eq], part[(eq + 1)..]));
        }
    }

    public int Count => _items.Count;

    public void Set(string name, string? value)
    {
        var index = _items.FindIndex(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) _items[index] = new(name, value);
        else _items.Add(new(name, value));
    }

    public override string ToString() =>
        string.Join(_delimiter, _items.Select(p => p.Value is null ? p.Key : $"{p.Key}={p.Value}"));
}

public class SIPURI
{
    public SIPSchemesEnum Scheme { get; set; } = SIPSchemesEnum.sip;
    public string? User { get; set; }
    public string Host { get; set; } = "";
    public SIPParameters Parameters { get; set; } = new(null, ';');
    public SIPParameters Headers { get; set; } = new(null, '&');

    /// <summary>Reads "sip:user@host:port;params?headers"; a missing scheme is taken as sip.</summary>
    public static SIPURI ParseSIPURIRelaxed(string text)
    {
        var uri = new SIPURI();
        var rest = text.Trim();
        var colon = rest.IndexOf(':');
        if (colon > 0 && rest[..colon].ToLowerInvariant() is "sip" or "sips")
        {
            uri.Scheme = Enum.Parse<SIPSchemesEnum>(rest[..colon], true);
            rest = rest[(colon + 1)..];
        }
        var question = rest.IndexOf('?');
        if (question >= 0)
        {
            uri.Headers = new SIPParameters(rest[(question + 1)..], '&');
            rest = rest[..question];
        }
        var at = rest.LastIndexOf('@');
        if (at >= 0)
        {
            uri.User = rest[..at];
            rest = rest[(at + 1)..];
        }
        var semicolon = rest.IndexOf(';');
        if (semicolon >= 0)
        {
            uri.Parameters = new SIPParameters(rest[(semicolon + 1)..], ';');
            rest = rest[..semicolon];
        }
        uri.Host = rest;
        return uri;
    }

    public SIPURI CopyOf() => ParseSIPURIRelaxed(ToString());

    public override string ToString()
    {
        var text = new StringBuilder($"{Scheme}:");
        if (!string.IsNullOrEmpty(User)) text.Append(User).Append('@');
        text.Append(Host);
        if (Parameters.Count > 0) text.Append(';').Append(Parameters);
        if (Headers.Count > 0) text.Append('?').Append(Headers);
        return text.ToString();
    }
}

public static class SIPEscape
{
    private const string Unreserved = "-_.!~*'()[]/:+$";

    /// <summary>Percent-encodes every character that may not stand in a URI parameter or header value.</summary>
    public static string SIPURIParameterEscape(string value)
    {
        var text = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            var c = (char)b;
            if (b < 0x80 && (char.IsAsciiLetterOrDigit(c) || Unreserved.Contains(c))) text.Append(c);
            else text.Append('%').Append(b.ToString("X2"));
        }
        return text.ToString();
    }
}

/// <summary>The value of a Replaces header: "call-id;to-tag=…;from-tag=…".</summary>
public class SIPReplacesParameter
{
    public string CallID { get; private init; } = "";
    public string ToTag { get; private init; } = "";
    public string FromTag { get; private init; } = "";

    /// <summary>Returns null unless the value holds a Call-ID and both tags.</summary>
    public static SIPReplacesParameter? Parse(string value)
    {
        var parts = Uri.UnescapeDataString(value).Split(';', StringSplitOptions.TrimEntries);
        string? tag(string name) => parts.Skip(1).FirstOrDefault(p => p.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))?[(name.Length + 1)..];
        var toTag = tag("to-tag");
        var fromTag = tag("from-tag");
        return parts[0].Length == 0 || toTag is null || fromTag is null
            ? null
            : new SIPReplacesParameter { CallID = parts[0], ToTag = toTag, FromTag = fromTag };
    }
}

public class SIPUserField(string? name, SIPURI uri, string? paramsAndHeaders)
{
    public string? Name { get; } = name;
    public SIPURI URI { get; } = uri;

    public override string ToString() =>
        (string.IsNullOrEmpty(Name) ? "" : $"\"{Name}\" ") + $"<{URI}>" +
        (string.IsNullOrEmpty(paramsAndHeaders) ? "" : ";" + paramsAndHeaders);
}

public class SIPFromHeader(string? fromName, SIPURI fromURI, string? fromTag)
{
    public string? FromName { get; } = fromName;
    public SIPURI FromURI { get; } = fromURI;
    public string? FromTag { get; } = fromTag;
}

public class SIPToHeader(string? toName, SIPURI toURI, string? toTag)
{
    public string? ToName { get; } = toName;
    public SIPURI ToURI { get; } = toURI;
    public string? ToTag { get; } = toTag;
}

public class SIPContactHeader(SIPURI contactURI)
{
    public SIPURI ContactURI { get; } = contactURI;

    /// <summary>The placeholder contact that a transport fills in with its own address.</summary>
    public static SIPContactHeader GetDefaultSIPContactHeader(SIPSchemesEnum scheme) =>
        new(new SIPURI { Scheme = scheme, Host = "0.0.0.0:0" });
}

public class SIPAuthenticationHeader(string value)
{
    public string Value { get; } = value;
}

public class SIPHeader
{
    public SIPFromHeader From { get; set; } = new(null, new SIPURI(), null);
    public SIPToHeader To { get; set; } = new(null, new SIPURI(), null);
    public string CallId { get; set; } = "";
    public int CSeq { get; set; }
    public string? Replaces { get; set; }
    public string? Event { get; set; }
    public string? ContentType { get; set; }
    public string? ReferTo { get; set; }
    public string? ReferredBy { get; set; }
    public List<SIPContactHeader> Contact { get; set; } = [];
    public List<SIPAuthenticationHeader> AuthenticationHeaders { get; set; } = [];

    public SIPHeader Copy()
    {
        var copy = (SIPHeader)MemberwiseClone();
        copy.Contact = [.. Contact];
        copy.AuthenticationHeaders = [.. AuthenticationHeaders];
        return copy;
    }
}

public class SIPRequest(SIPMethodsEnum method, SIPURI uri)
{
    public SIPMethodsEnum Method { get; } = method;
    public SIPURI URI { get; } = uri;
    public SIPHeader Header { get; private set; } = new();
    public string? Body { get; set; }

    public SIPRequest Copy() => new(Method, URI.CopyOf()) { Header = Header.Copy(), Body = Body };

    /// <summary>
    /// A copy with the next CSeq for answering a challenge. The stand-in computes no digest: it
    /// has no server that would check one.
    /// </summary>
    public SIPRequest DuplicateAndAuthenticate(List<SIPAuthenticationHeader> authenticationHeaders, string username, string password)
    {
        var copy = Copy();
        copy.Header.CSeq = Header.CSeq + 1;
        return copy;
    }
}

public class SIPResponse(int statusCode, string? reasonPhrase)
{
    public int StatusCode { get; } = statusCode;
    public string? ReasonPhrase { get; } = reasonPhrase;
    public SIPHeader Header { get; private init; } = new();

    /// <summary>A response to the request, carrying its dialog headers.</summary>
    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase) =>
        new((int)status, reasonPhrase ?? status.ToString()) { Header = request.Header.Copy() };
}
