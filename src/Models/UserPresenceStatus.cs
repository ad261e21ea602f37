/*
 * The presence the user picks, with the text the window and tray show and the word the webhook
 * sends.
 */
namespace HelixPhone.Models;

public enum UserPresenceStatus
{
    Available,
    Busy,
    Away,
    Lunch,
    DoNotDisturb,
    Offline
}

public static class UserPresenceStatusExtensions
{
    public static string ToDisplayString(this UserPresenceStatus status) => status switch
    {
        UserPresenceStatus.DoNotDisturb => "Do Not Disturb",
        _ => status.ToString()
    };

    /// <summary>"available", "busy", "away", "lunch", "do_not_disturb" or "offline".</summary>
    public static string ToWebhookString(this UserPresenceStatus status) => status switch
    {
        UserPresenceStatus.DoNotDisturb => "do_not_disturb",
        _ => status.ToString().ToLowerInvariant()
    };
}
