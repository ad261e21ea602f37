/*
 * Backs the settings form: it copies one snapshot from SettingsService into bindable properties,
 * and on save writes back only the fields that differ from that snapshot, then reloads it. The
 * constructor fills the device lists before loading settings, so the stored device indices are
 * applied once the lists exist. Diagnostic logging is kept as a UTC deadline 24 hours ahead rather
 * than a flag; it is stored as soon as the checkbox changes, handed to LogService, and a
 * DispatcherTimer clears it when it passes. Status messages share one SaveStatus property, which
 * is cleared after a short delay.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using HelixPhone.Models;
using HelixPhone.Services;
using Microsoft.Win32;

namespace HelixPhone.ViewModels;

public class SettingsViewModel : ViewModelBase
{
    private readonly SettingsService _settingsService;
    private readonly AudioService _audioService;
    private readonly LogService _log;
    /// <summary>
    /// Baseline for Save's comparisons; LoadSettings replaces it, so each save compares against
    /// what was last read from storage rather than against the form's first state.
    /// </summary>
    private AppSettings _loaded = new();
    /// <summary>
    /// Scheduled by ApplyDiagnosticDeadline to fire when the deadline passes, so diagnostic logging
    /// turns off even if the form is left open.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _diagnosticTimer = new();
    /// <summary>
    /// Null means diagnostic logging is off; ApplyDiagnosticDeadline turns any past deadline into
    /// null before storing it here.
    /// </summary>
    private DateTime? _diagnosticUntil;
    private string _sipServer = string.Empty, _sipTransport = "UDP", _sipUsername = string.Empty, _sipPassword = string.Empty, _sipDisplayName = string.Empty;
    private int _sipPort = 5060, _sipRegistrationExpiry = 3600, _selectedInputIndex, _selectedOutputIndex, _volume = 100;
    public string SipServer
    {
        get => _sipServer;
        set => SetField(ref _sipServer, value);
    }

    public int SipPort

    {
        get => _sipPort;
        set => SetField(ref _sipPort, value);
    }

    public string SipTransport
    {
        get => _sipTransport;
        set => SetField(ref _sipTransport, value);
    }
    public string SipUsername
    {
        get => _sipUsername;
        set => SetField(ref _sipUsername, value);
    }

    public string SipPassword
    {
        get => _sipPassword;
        set => SetField(ref _sipPassword, value);
    }

    public string SipDisplayName
    {
        get => _sipDisplayName;
        set => SetField(ref _sipDisplayName, value);
    }

    public int SipRegistrationExpiry
    {
        get => _sipRegistrationExpiry;
        set => SetField(ref _sipRegistrationExpiry, value);
    }

    public int SelectedInputIndex
    {
        get => _selectedInputIndex;
        set => SetField(ref _selectedInputIndex, value);
    }

    public int SelectedOutputIndex
    {
        get => _selectedOutputIndex;
        set => SetField(ref _selectedOutputIndex, value);
    }

    public int Volume
    {
        get => _volume;
        set => SetField(ref _volume, value);
    }

    public ObservableCollection<AudioDevice> InputDevices { get; } = new();
    public ObservableCollection<AudioDevice> OutputDevices { get; } = new();
    public ObservableCollection<string> TransportOptions { get; } = new() { "UDP", "TCP" };
    private string _webhookUrl = string.Empty, _webhookApiKey = string.Empty, _crmLookupUrl = string.Empty, _recordingUploadUrl = string.Empty, _recordingApiKey = string.Empty;
    public string WebhookUrl
    {
        get => _webhookUrl;
        set => SetField(ref _webhookUrl, value);
    }

    public string WebhookApiKey
    {
        get => _webhookApiKey;
        set => SetField(ref _webhookApiKey, value);
    }

    private bool _crmEnabled;
    public bool CrmEnabled
    {
        get => _crmEnabled;
        set => SetField(ref _crmEnabled, value);
    }

    public string CrmLookupUrl
    {
        get => _crmLookupUrl;
        set => SetField(ref _crmLookupUrl, value);
    }

    private bool _recordingEnabled;
    public bool RecordingEnabled
    {
        get => _recordingEnabled;
        set => SetField(ref _recordingEnabled, value);
    }

    public string RecordingUploadUrl
    {
        get => _recordingUploadUrl;
        set => SetField(ref _recordingUploadUrl, value);
    }

    public string RecordingApiKey
    {
        get => _recordingApiKey;
        set => SetField(ref _recordingApiKey, value);
    }

    private bool _closeToTray = true;
    public bool CloseToTray
    {
        get => _closeToTray;
        set => SetField(ref _closeToTray, value);
    }

    public bool AutoRegister
    {
        get => _autoRegister;
        set => SetField(ref _autoRegister, value);
    }

    private bool _autoRegister = true;
    private string _saveStatus = string.Empty;
    public string SaveStatus
    {
        get => _saveStatus;
        set => SetField(ref _saveStatus, value);
    }
    /// <summary>
    /// The getter reads the clock, so it becomes false on its own once the deadline passes; the
    /// timer is what raises the change event for the UI at that moment.
    /// </summary>
    public bool DiagnosticLogging
    {
        get => _diagnosticUntil.HasValue && _diagnosticUntil.Value > DateTime.UtcNow;
        set
        {
            // Ignoring a repeated "on" keeps a running deadline from being pushed forward by
            // another 24 hours.
            if (value == DiagnosticLogging) return;
            // Example: switching on at 09:00 UTC stores a deadline of 09:00 UTC the next day;
            // switching off stores null.
            var until = value
                ? DateTime.UtcNow.AddHours(24)
                : (DateTime?)null;
            try
            {
                // The deadline is applied locally only after it is stored, so a failed write
                // leaves logging in its old state.
                _settingsService.Update(settings => settings.General.DiagnosticUntilUtc = until);
                ApplyDiagnosticDeadline(until);
            }
            catch (Exception error)
            {
                _log.Error("Save diagnostic logging setting", error);
                SaveStatus = "Could not save the logging setting.";
                // Raised under DiagnosticLogging's own name, so the bound checkbox reads the
                // unchanged value again and goes back to its old state.
                OnPropertyChanged();
            }
        }
    }

    public ICommand SaveCommand { get; }
    public ICommand ExportLogsCommand { get; }
    public ICommand TestAudioCommand { get; }
    public ICommand RefreshDevicesCommand { get; }
    public event EventHandler? SettingsSaved;

    public SettingsViewModel(SettingsService settingsService, AudioService audioService, LogService log)
    {
        _settingsService = settingsService;
        _audioService = audioService;
        _log = log;
        _diagnosticTimer.Tick += (_, _) => ApplyDiagnosticDeadline(_diagnosticUntil);
        ExportLogsCommand = new RelayCommand(ExportLogs);
        SaveCommand = new RelayCommand(Save);
        TestAudioCommand = new RelayCommand(TestAudio);
        RefreshDevicesCommand = new RelayCommand(RefreshDevices);

        // Devices are listed first so the selected indices that LoadSettings sets refer to lists
        // that are already filled.
        RefreshDevices();
        LoadSettings();
    }

    private void LoadSettings()
    {
        var settings = _loaded = _settingsService.GetSettings();
        // A stored deadline that has already passed is dropped here, so logging is off after a
        // restart once its 24 hours are up.
        ApplyDiagnosticDeadline(settings.General.DiagnosticUntilUtc);

        SipServer = settings.Sip.Server;
        SipPort = settings.Sip.Port;
        SipTransport = settings.Sip.Transport;
        SipUsername = settings.Sip.Username;
        SipPassword = settings.Sip.Password;
        SipDisplayName = settings.Sip.DisplayName;
        SipRegistrationExpiry = settings.Sip.RegistrationExpiry;
        SelectedInputIndex = settings.Audio.InputDeviceIndex;
        SelectedOutputIndex = settings.Audio.OutputDeviceIndex;
        Volume = settings.Audio.Volume;
        WebhookUrl = settings.Webhook.EndpointUrl;
        WebhookApiKey = settings.Webhook.ApiKey;
        CrmEnabled = settings.Crm.Enabled;
        CrmLookupUrl = settings.Crm.LookupUrl;
        RecordingEnabled = settings.Recording.Enabled;
        RecordingUploadUrl = settings.Recording.UploadUrl;
        RecordingApiKey = settings.Recording.ApiKey;
        CloseToTray = settings.General.CloseToTray;
        AutoRegister = settings.General.AutoRegister;
    }

    private void ApplyDiagnosticDeadline(DateTime? until)
    {
        // Stopping first means a timer scheduled for an earlier deadline cannot fire after a new
        // one is set.
        _diagnosticTimer.Stop();
        var now = DateTime.UtcNow;
        _diagnosticUntil = until.HasValue && until.Value > now ? until : null;
        _log.SetDiagnosticDeadline(_diagnosticUntil);
        if (_diagnosticUntil.HasValue)
        {
            // The interval is the time left, e.g. a deadline 20 hours away gives a 20-hour
            // interval; if the tick comes a moment early, the remainder is scheduled again on the
            // next pass.
            _diagnosticTimer.Interval = _diagnosticUntil.Value - now;
            _diagnosticTimer.Start();
        }
        // Raised on every call because the getter's value may change even when the stored deadline
        // stays the same.
        OnPropertyChanged(nameof(DiagnosticLogging));
    }

    private void ExportLogs()
    {
        var dialog = new SaveFileDialog
        {
            FileName = "HelixPhone-support.zip",
            Filter = "Zip files (*.zip)|*.zip"
        };
        // A cancelled dialog leaves SaveStatus unchanged.
        if (dialog.ShowDialog() != true) return;
        try
        {
            _log.ExportSupportBundle(dialog.FileName);
            SaveStatus = "Support bundle saved.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only file-system and access errors are handled here; any other exception reaches
            // RelayCommand, which logs it and shows a warning box.
            _log.Error("Export support bundle", error);
            SaveStatus = "Could not save the bundle. Choose another folder.";
        }
    }
    /// <summary>
    /// Rebuilds both lists from the current device count; SelectedInputIndex and
    /// SelectedOutputIndex are kept as they are, even if they now point at a different device or
    /// past the end.
    /// </summary>
    public void RefreshDevices()
    {
        InputDevices.Clear();
        foreach (var d in _audioService.GetInputDevices())
            InputDevices.Add(d);

        OutputDevices.Clear();
        foreach (var d in _audioService.GetOutputDevices())
            OutputDevices.Add(d);
    }

    private void Save()
    {
        try
        {
            // Apply only the fields changed in this form. This preserves
            // diagnostic deadlines, speed dials, and any setting changed
            // elsewhere while the form was open.
            _settingsService.Update(current =>
            {
                if (SipServer != _loaded.Sip.Server) current.Sip.Server = SipServer;
                if (SipPort != _loaded.Sip.Port) current.Sip.Port = SipPort;
                if (SipTransport != _loaded.Sip.Transport) current.Sip.Transport = SipTransport;
                if (SipUsername != _loaded.Sip.Username) current.Sip.Username = SipUsername;
                if (SipPassword != _loaded.Sip.Password) current.Sip.Password = SipPassword;
                if (SipDisplayName != _loaded.Sip.DisplayName) current.Sip.DisplayName = SipDisplayName;
                if (SipRegistrationExpiry != _loaded.Sip.RegistrationExpiry) current.Sip.RegistrationExpiry = SipRegistrationExpiry;
                if (SelectedInputIndex != _loaded.Audio.InputDeviceIndex) current.Audio.InputDeviceIndex = SelectedInputIndex;
                if (SelectedOutputIndex != _loaded.Audio.OutputDeviceIndex) current.Audio.OutputDeviceIndex = SelectedOutputIndex;
                // Example: if Volume is still 100, as in the snapshot, while another window stored
                // 80, the comparison fails and 80 is kept.
                if (Volume != _loaded.Audio.Volume) current.Audio.Volume = Volume;
                if (WebhookUrl != _loaded.Webhook.EndpointUrl) current.Webhook.EndpointUrl = WebhookUrl;
                if (WebhookApiKey != _loaded.Webhook.ApiKey) current.Webhook.ApiKey = WebhookApiKey;
                if (CrmEnabled != _loaded.Crm.Enabled) current.Crm.Enabled = CrmEnabled;
                if (CrmLookupUrl != _loaded.Crm.LookupUrl) current.Crm.LookupUrl = CrmLookupUrl;
                if (RecordingEnabled != _loaded.Recording.Enabled) current.Recording.Enabled = RecordingEnabled;
                if (RecordingUploadUrl != _loaded.Recording.UploadUrl) current.Recording.UploadUrl = RecordingUploadUrl;
                if (RecordingApiKey != _loaded.Recording.ApiKey) current.Recording.ApiKey = RecordingApiKey;
                if (CloseToTray != _loaded.General.CloseToTray) current.General.CloseToTray = CloseToTray;
                if (AutoRegister != _loaded.General.AutoRegister) current.General.AutoRegister = AutoRegister;
            });
            // Reloading resets the baseline so the next save compares against what is now stored,
            // and it brings in changes saved elsewhere.
            LoadSettings();
        }
        catch (Exception error)
        {
            _log.Error("Save settings", error);
            SaveStatus = "Could not save settings.";
            // Returning here skips the success message and the SettingsSaved event.
            return;
        }

        SaveStatus = "Settings saved";
        SettingsSaved?.Invoke(this, EventArgs.Empty);

        // The continuation runs off the UI thread, so the property update is passed through
        // RunOnUI.
        _ = Task.Delay(3000).ContinueWith(_ => RunOnUI(() => SaveStatus = string.Empty));
    }

    private void TestAudio()
    {
        // The selected index is a position in OutputDevices, which is mapped to that device's
        // Index; a position outside the list gives -1, which WaveOut treats as the default output
        // device.
        var idx = SelectedOutputIndex >= 0 && SelectedOutputIndex < OutputDevices.Count
            ? OutputDevices[SelectedOutputIndex].Index
            : -1;
        // True only means playback started; the tone runs and is disposed by AudioService
        // afterwards.
        if (_audioService.TestAudio(idx))
            SaveStatus = "Playing test tone...";
        else
            SaveStatus = "Audio test failed";

        _ = Task.Delay(2000).ContinueWith(_ => RunOnUI(() => SaveStatus = string.Empty));
    }
}
