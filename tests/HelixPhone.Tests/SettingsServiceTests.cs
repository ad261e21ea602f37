/*
 * Checks how the settings service loads, fills in and saves the JSON settings file. The tests
 * cover defaults when the file is missing, persistence across instances, errors on bad content,
 * and the completeness flag. Every test uses its own temporary file path.
 */
using System.Text.Json;
using HelixPhone.Models;
using HelixPhone.Services;

namespace HelixPhone.Tests;

// Sealed secrets and the archive of an old multi-account file need DPAPI, which does not run here.
public sealed class SettingsServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private string SettingsFile => Path.Combine(_folder, "settings.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void MissingFileGivesTheFormDefaultsAndWritesNothing()
    {
        // Reading without a file gives the defaults in memory, and the last assertion checks that
        // it creates no file.
        var settings = new SettingsService(SettingsFile).GetSettings();
        Assert.Equal(("", 5060, "UDP", 3600), (settings.Sip.Server, settings.Sip.Port, settings.Sip.Transport, settings.Sip.RegistrationExpiry));
        Assert.True(settings.General.CloseToTray && settings.General.AutoRegister);
        Assert.Equal(100, settings.Audio.Volume);
        Assert.Empty(settings.SpeedDials);
        Assert.False(File.Exists(SettingsFile));
    }

    [Fact]
    public void UpdateIsKeptForTheNextLoad()
    {
        // The change is made through the callback and saved, and a new service instance reading
        // the same path must see it. AutoRegister keeps its default because the update did not
        // touch it.
        new SettingsService(SettingsFile).Update(settings =>
        {
            settings.Sip.Server = "pbx.example.com";
            settings.SpeedDials.Add(new SpeedDialEntry { Name = "Desk", Number = "201" });
        });
        var reloaded = new SettingsService(SettingsFile).GetSettings();
        Assert.Equal("pbx.example.com", reloaded.Sip.Server);
        Assert.Equal("201", Assert.Single(reloaded.SpeedDials).Number);
        Assert.True(reloaded.General.AutoRegister);
    }

    [Fact]
    public void SectionsMissingFromTheFileAreFilledIn()
    {
        // Only one SIP field is present. The missing sections are expected to come back with their
        // defaults rather than null.
        File.WriteAllText(SettingsFile, """{ "Sip": { "Server": "pbx" } }""");
        var settings = new SettingsService(SettingsFile).GetSettings();
        Assert.Equal("pbx", settings.Sip.Server);
        Assert.True(settings.General.CloseToTray);
        Assert.Equal("", settings.Webhook.EndpointUrl);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("[]")]
    [InlineData("""{ "Sip": { "Password": { } } }""")]
    public void UnreadableFileFailsTheLoad(string content)
    {
        File.WriteAllText(SettingsFile, content);
        Assert.ThrowsAny<JsonException>(() => new SettingsService(SettingsFile).GetSettings());
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("hooks.example.com/phone", false)]
    [InlineData("ftp://hooks.example.com/phone", false)]
    [InlineData("https://hooks.example.com/phone", true)]
    public void SettingsAreCompleteOnceAWebEndpointIsSaved(string endpoint, bool complete)
    {
        var service = new SettingsService(SettingsFile);
        service.Update(settings => settings.Webhook.EndpointUrl = endpoint);
        Assert.Equal(complete, service.IsComplete);
    }
}
