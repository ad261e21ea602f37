/*
 * One finished call as the history stores it.
 */
namespace HelixPhone.Models;

public class CallRecord
{
    public int Id { get; set; }
    public string CallId { get; set; } = string.Empty;
    /// <summary>"inbound" or "outbound".</summary>
    public string Direction { get; set; } = string.Empty;
    public string RemoteNumber { get; set; } = string.Empty;
    public string RemoteName { get; set; } = string.Empty;
    /// <summary>UTC: the connect time, or the leg's creation for a call that never connected.</summary>
    public DateTime StartTime { get; set; }
    public int DurationSeconds { get; set; }
    /// <summary>answered, missed, rejected, cancelled, busy, failed or unanswered.</summary>
    public string Disposition { get; set; } = string.Empty;
}
