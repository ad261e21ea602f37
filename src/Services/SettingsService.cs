/*
 * Loads and saves the application's settings as one indented JSON file, and a named mutex keyed on
 * the file's path serialises every access across processes. Each access reads the file into a JSON
 * tree, folds an older multi-account layout into a single Sip section, unseals DPAPI-protected
 * secrets in place, then deserializes AppSettings with missing sections filled in. When an edit
 * ran, a migration happened or a plaintext secret was found, the settings are written back with
 * their secrets sealed for the current Windows user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using HelixPhone.Models;

namespace HelixPhone.Services;

public sealed class SettingsService
{
    private readonly string _file;
    private readonly string _mutex;

    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true
    };

    public SettingsService()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "HelixPhone",
            "settings.json"))
    {
    }

    internal SettingsService(string file)
    {
        _file = Path.GetFullPath(file);
        // Upper-casing the full path gives paths that differ only in case the same mutex, and
        // hashing turns characters such as backslashes into a fixed 64-hex-digit name.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(_file.ToUpperInvariant()));
        _mutex = "Local\\HelixPhone.Settings." + Convert.ToHexString(hash);
    }

    internal string RecordingDirectory =>
        Path.Combine(Path.GetDirectoryName(_file)!, "recordings");

    /// <summary>
    /// True once a webhook endpoint is saved as an absolute http or https URL.
    /// </summary>
    internal bool IsComplete =>
        Uri.TryCreate(GetSettings().Webhook.EndpointUrl, UriKind.Absolute, out var url) &&
        (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps);

    public AppSettings GetSettings()
    {
        return Access(null);
    }

    internal void Update(Action<AppSettings> edit)
    {
        Access(edit);
    }

    private AppSettings Access(Action<AppSettings>? edit)
    {
        using var sync = new Mutex(false, _mutex);
        // If the previous holder exited without releasing, the wait still grants ownership, so the
        // read goes ahead and the release in finally stays balanced.
        try { sync.WaitOne(); } catch (AbandonedMutexException) { }
        try
        {
            var document = Read();
            var migrate = MigrateAccounts(document);
            var changed = migrate;
            foreach (var (container, name) in Secrets(document))
            {
                // A plain string is left for deserialization as it is, but a non-empty one marks
                // the settings changed so that Write stores it sealed.
                if (container[name] is not JsonObject sealedSecret)
                {
                    var legacy = container[name]?.GetValue<string>();
                    if (legacy is { Length: > 0 }) changed = true;
                    continue;
                }

                var protectedValue = sealedSecret["CurrentUser"]?.GetValue<string>();
                // A sealed secret is an object holding the base64 DPAPI blob under CurrentUser,
                // and one without it stops the whole load.
                if (protectedValue is null) throw new JsonException("Unreadable saved password.");
                var plain = ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), null,
                    DataProtectionScope.CurrentUser);
                // Putting the plaintext back into the tree lets AppSettings read the field as an
                // ordinary string.
                try { container[name] = Encoding.UTF8.GetString(plain); }
                finally { CryptographicOperations.ZeroMemory(plain); }
            }
            var settings = JsonSerializer.Deserialize<AppSettings>(document, Options) ??
                throw new JsonException("Empty settings.");
            // Sections missing from the file deserialize as null, and filling them lets callers
            // and edit delegates use every section directly.
            settings.Sip ??= new SipSettings();
            settings.Audio ??= new AudioSettings();
            settings.General ??= new GeneralSettings();
            settings.Crm ??= new CrmSettings();
            settings.Webhook ??= new WebhookSettings();
            settings.Recording ??= new RecordingSettings();
            settings.SpeedDials ??= new List<SpeedDialEntry>();
            if (edit != null)
            {
                edit(settings);
                changed = true;
            }
            if (changed)
            {
                // The archive has to be taken before Write replaces the file, because it reads the
                // bytes currently on disk.
                if (migrate) ArchiveOriginal();
                Write(settings);
            }
            return settings;
        }
        finally
        {
            sync.ReleaseMutex();
        }
    }

    /// <summary>
    /// Copies the account whose AccountId equals ActiveAccountId into Sip, or the first account
    /// when none matches, minus its id and label. For example, "b" with accounts a and b copies b.
    /// It returns true even for an empty array, so the old keys are dropped on save.
    /// </summary>
    static bool MigrateAccounts(JsonObject document)
    {
        if (!document.ContainsKey("SipAccounts")) return false;
        var accounts = document["SipAccounts"]?.AsArray()
            ?? throw new JsonException("Unreadable phone accounts.");
        var selectedId = (string?)document["ActiveAccountId"];
        var selected = accounts.FirstOrDefault(account => selectedId != null &&
            (string?)account?["AccountId"] == selectedId) ?? accounts.FirstOrDefault();
        if (selected != null)
        {
            var sip = selected.DeepClone().AsObject();
            sip.Remove("AccountId");
            sip.Remove("AccountLabel");
            document["Sip"] = sip;
        }
        document.Remove("SipAccounts");
        document.Remove("ActiveAccountId");
        return true;
    }

    void ArchiveOriginal()
    {
        var original = File.ReadAllBytes(_file);
        try
        {
            // Because the name comes from the SHA-256 of the content, archiving identical bytes
            // again targets the same file, which AtomicWrite replaces.
            var archive = _file + ".round-a-" + Convert.ToHexString(SHA256.HashData(original)) + ".dpapi";
            var sealedArchive = ProtectedData.Protect(original, null, DataProtectionScope.CurrentUser);
            AtomicWrite(archive, stream => stream.Write(sealedArchive));
        }
        finally { CryptographicOperations.ZeroMemory(original); }
    }

    JsonObject Read()
    {
        try
        {
            using var stream = File.OpenRead(_file);
            return JsonNode.Parse(stream) as JsonObject ??
                throw new JsonException("Expected a settings file.");
        }
        catch (FileNotFoundException)
        {
            // A missing file or folder reads as an empty object, which gives default settings that
            // are only written once something changes.
            return new JsonObject();
        }
        catch (DirectoryNotFoundException)
        {
            return new JsonObject();
        }
    }

    /// <summary>
    /// Only sections present as objects are yielded, and the same list drives unsealing on read and
    /// sealing on write.
    /// </summary>
    static IEnumerable<(JsonObject Container, string Property)> Secrets(JsonObject document)
    {
        if (document["Sip"] is JsonObject sip) yield return (sip, "Password");
        if (document["Webhook"] is JsonObject webhook) yield return (webhook, "ApiKey");
        if (document["Recording"] is JsonObject recording) yield return (recording, "ApiKey");
    }

    void Write(AppSettings settings)
    {
        var document = JsonSerializer.SerializeToNode(settings, Options)!.AsObject();
        foreach (var field in Secrets(document))
        {
            var plain = field.Container[field.Property]?.GetValue<string>();
            // Null or empty secrets stay as they are.
            if (plain is not { Length: > 0 }) continue;
            var bytes = Encoding.UTF8.GetBytes(plain);
            try
            {
                var protectedValue = ProtectedData.Protect(bytes, null,
                    DataProtectionScope.CurrentUser);
                field.Container[field.Property] = new JsonObject
                {
                    ["CurrentUser"] = Convert.ToBase64String(protectedValue)
                };
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }

        AtomicWrite(_file, stream => JsonSerializer.Serialize(stream, document, Options));
    }

    /// <summary>
    /// The content is written to a uniquely named staging file and flushed to disk, and only then
    /// swapped in by File.Replace, or by File.Move for a new file.
    /// </summary>
    static void AtomicWrite(string path, Action<FileStream> write)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var staging = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None))
            {
                write(stream);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(staging, path, null);
            else File.Move(staging, path);
        }
        finally
        {
            // After a successful swap the staging file is already gone, and File.Delete ignores a
            // missing file, so this only removes a partial copy.
            File.Delete(staging);
        }
    }
}
