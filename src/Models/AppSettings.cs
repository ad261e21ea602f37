/*
 * The settings that SettingsService stores as one JSON file, one class a section. Defaults are
 * the ones the settings form starts with, and strings default to empty so the form never reads
 * null.
 */
namespace HelixPhone.Models;

public class AppSettings
{
    public SipSettings Sip { get; set; } = new();
    public AudioSettings Audio { get; set; } = new();
    public GeneralSettings General { get; set; } = new();
    public CrmSettings Crm { get; set; } = new();
    public WebhookSettings Webhook { get; set; } = new();
    public RecordingSettings Recording { get; set; } = new();
    public List<SpeedDialEntry> SpeedDials { get; set; } = new();
}

/// <summary>
/// A record, so two accounts with the same values compare equal.
/// </summary>
public record SipSettings
{
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; } = 5060;
    public string Transport { get; set; } = "UDP";
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int RegistrationExpiry { get; set; } = 3600;

    /// <summary>True when every value that the connection was built from is the same.</summary>
    public bool SameConnection(SipSettings other) => Equals(other);
}

public class AudioSettings
{
    public int InputDeviceIndex { get; set; }
    public int OutputDeviceIndex { get; set; }
    public int Volume { get; set; } = 100;
}

public class GeneralSettings
{
    public bool DoNotDisturb { get; set; }
    public DateTime? DiagnosticUntilUtc { get; set; }
    public bool CloseToTray { get; set; } = true;
    public bool AutoRegister { get; set; } = true;
}

public class CrmSettings
{
    public bool Enabled { get; set; }
    public string LookupUrl { get; set; } = string.Empty;
}

public class WebhookSettings
{
    public string EndpointUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    /// <summary>Custom headers added to every webhook request while enabled.</summary>
    public List<WebhookHeader> Headers { get; set; } = new();
}

public class WebhookHeader
{
    public bool Enabled { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

public class RecordingSettings
{
    public bool Enabled { get; set; }
    public string UploadUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
}

public class SpeedDialEntry
{
    public string Name { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
}
