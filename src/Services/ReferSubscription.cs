/*
 * Tracks the outcome of a REFER. It succeeds only once both a 2xx response and a NOTIFY whose
 * sipfrag reports 200 have arrived, in either order. It fails on a response of 300 or higher, any
 * other final sipfrag status, a timeout or an explicit End. Result completes once, later End calls
 * are ignored, and continuations run asynchronously.
 */
using System.Text.RegularExpressions;

namespace HelixPhone.Services;

internal sealed class ReferSubscription
{
    private readonly TaskCompletionSource<bool> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _accepted;
    private bool _completed;

    public ReferSubscription(int cseq) => CSeq = cseq;
    public int CSeq { get; private set; }
    public Task<bool> Result => _result.Task;

    public void End(bool connected) => _result.TrySetResult(connected);

    public async Task<bool> WaitAsync(TimeSpan timeout)
    {
        try { return await Result.WaitAsync(timeout); }
        catch (TimeoutException) { End(false); return false; }
    }

    public void Authenticate(int cseq)
    {
        CSeq = cseq;
        // A new CSeq clears both flags, so earlier progress no longer counts.
        _accepted = _completed = false;
    }

    public void Response(int code)
    {
        if (code >= 300) End(false);
        else if (code >= 200)
        {
            _accepted = true;
            if (_completed) End(true);
        }
    }

    public void Notify(string? eventHeader, string? type, string? body, bool allowMissingId)
    {
        if (!string.Equals(type?.Split(';')[0].Trim(), "message/sipfrag", StringComparison.OrdinalIgnoreCase)) return;
        var parts = eventHeader?.Split(';', StringSplitOptions.TrimEntries);
        if (parts is null || !parts[0].Equals("refer", StringComparison.OrdinalIgnoreCase)) return;
        var id = parts.Skip(1).FirstOrDefault(p => p.StartsWith("id=", StringComparison.OrdinalIgnoreCase));
        // The event id must equal the current CSeq. A NOTIFY with no id is accepted only when
        // allowMissingId is set.
        if (id is null ? !allowMissingId : id[3..] != CSeq.ToString()) return;
        var match = Regex.Match(body ?? "", @"^SIP/2\.0\s+(\d{3})(?:\s|$)", RegexOptions.IgnoreCase);
        if (!match.Success) return;
        var code = int.Parse(match.Groups[1].Value);
        // Provisional sipfrag codes below 200 leave the state unchanged.
        if (code == 200)
        {
            _completed = true;
            if (_accepted) End(true);
        }
        else if (code >= 200) End(false);
    }
}
