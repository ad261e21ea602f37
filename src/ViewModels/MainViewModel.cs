/*
 * Ties the screens to the SIP service. It builds the child view models on one shared SipService,
 * switches CurrentView between them, and turns call controller changes into the incoming and
 * waiting prompts and the active call screen. Registration events update the status line and the
 * Connect/Disconnect label, and service notices go to the call screen during a call and to the
 * dial pad otherwise. Presence and do-not-disturb go through SetUserStatus, which saves DND, hands
 * it to the SIP service and publishes the idle status. InitializeOnStartup restores DND before
 * starting registration and the heartbeat.
 */
using System.Diagnostics;
using System.Windows.Input;
using HelixPhone.Models;
using HelixPhone.Services;

namespace HelixPhone.ViewModels;

/// <summary>
/// The shell ViewModel: owns the active screen (<see cref="CurrentView"/>), the registration
/// status line, the presence and do-not-disturb state, the incoming and waiting call prompts,
/// and the child ViewModels for every screen. A ringing call shows the incoming prompt; an
/// answered call switches to the active call.
/// </summary>
public class MainViewModel : ViewModelBase
{
    private readonly SipService _sipService;
    private readonly WebhookService _webhookService;
    private readonly SettingsService _settingsService;

    private ViewModelBase? _currentView;
    private UserPresenceStatus _userStatus;
    /// <summary>
    /// The presence held before entering do-not-disturb, which ToggleDndCommand returns to.
    /// </summary>
    private UserPresenceStatus _beforeQuiet;

    private bool _isInCall;
    private bool _isDoNotDisturb;
    private bool _showIncomingCall;
    private bool _showCallWaiting;
    /// <summary>
    /// The ringing active leg and the ringing second leg. RefreshCalls resets both on every
    /// controller change, and the answer and reject commands act on them.
    /// </summary>
    private CallLeg? _incoming, _waiting;

    private string _incomingCallerName = string.Empty;
    private string _incomingCallerNumber = string.Empty;
    private string _waitingCallerName = string.Empty;
    private string _waitingCallerNumber = string.Empty;

    public ViewModelBase? CurrentView { get => _currentView; set => SetField(ref _currentView, value); }

    public UserPresenceStatus UserStatus
    {
        get => _userStatus;
        set
        {
            SetField(ref _userStatus, value);
            // StatusText follows every assignment, including one that leaves the value unchanged.
            StatusText = value.ToDisplayString();
        }
    }

    private string _statusText = "Available";
    public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }

    /// <summary>
    /// Uses the field keyword for its backing store and reads "Not registered" until the service
    /// reports a state.
    /// </summary>
    public string RegistrationStatus
    {
        get => field;
        set => SetField(ref field, value);
    } = "Not registered";

    public bool IsInCall { get => _isInCall; set => SetField(ref _isInCall, value); }
    /// <summary>True while an unanswered call is ringing.</summary>
    public bool ShowIncomingCall { get => _showIncomingCall; set => SetField(ref _showIncomingCall, value); }
    /// <summary>True while a call waits on a call already in progress (call waiting).</summary>
    public bool ShowCallWaiting { get => _showCallWaiting; set => SetField(ref _showCallWaiting, value); }
    public bool IsDoNotDisturb { get => _isDoNotDisturb; set => SetField(ref _isDoNotDisturb, value); }

    /// <summary>The call the prompt is showing: the ringing call, else the waiting one.</summary>
    internal CallLeg? Prompt => _incoming ?? _waiting;

    public string IncomingCallerName { get => _incomingCallerName; set => SetField(ref _incomingCallerName, value); }
    public string IncomingCallerNumber { get => _incomingCallerNumber; set => SetField(ref _incomingCallerNumber, value); }
    public string WaitingCallerName { get => _waitingCallerName; set => SetField(ref _waitingCallerName, value); }
    public string WaitingCallerNumber { get => _waitingCallerNumber; set => SetField(ref _waitingCallerNumber, value); }

    public DialPadViewModel DialPadVM { get; }
    public ActiveCallViewModel ActiveCallVM { get; }
    public CallHistoryViewModel CallHistoryVM { get; }
    public SettingsViewModel SettingsVM { get; }
    public SpeedDialViewModel SpeedDialVM { get; }

    public ICommand ShowDialPadCommand { get; }
    public ICommand ShowCallHistoryCommand { get; }
    public ICommand ShowSettingsCommand { get; }
    public ICommand ShowSpeedDialCommand { get; }
    public ICommand AnswerIncomingCommand { get; }
    public ICommand RejectIncomingCommand { get; }
    public ICommand SetStatusCommand { get; }
    public ICommand RegisterCommand { get; }

    /// <summary>
    /// Computed, so it is announced by hand when the registration state changes.
    /// </summary>
    public string ConnectionAction => _sipService.ConnectionEnabled ? "Disconnect" : "Connect";

    public ICommand ToggleDndCommand { get; }
    public ICommand AnswerWaitingCommand { get; }
    public ICommand RejectWaitingCommand { get; }

    public MainViewModel(SipService sipService, AudioService audioService,
                         WebhookService webhookService, CallHistoryService callHistoryService,
                         SettingsService settingsService, LogService logService)
    {
        _sipService = sipService;
        _webhookService = webhookService;
        _settingsService = settingsService;

        DialPadVM = new DialPadViewModel(sipService);
        ActiveCallVM = new ActiveCallViewModel(sipService);
        CallHistoryVM = new CallHistoryViewModel(callHistoryService);
        SettingsVM = new SettingsViewModel(settingsService, audioService, logService);
        SpeedDialVM = new SpeedDialViewModel(settingsService);

        ShowDialPadCommand = new RelayCommand(() => CurrentView = DialPadVM);
        // Switches the screen first and then reloads, so the history is fetched again each time
        // the screen opens.
        ShowCallHistoryCommand = new AsyncRelayCommand(
            async () => { CurrentView = CallHistoryVM; await CallHistoryVM.LoadCallsAsync(); });
        ShowSettingsCommand = new RelayCommand(() => CurrentView = SettingsVM);
        ShowSpeedDialCommand = new RelayCommand(() => CurrentView = SpeedDialVM);

        AnswerIncomingCommand = new AsyncRelayCommand(() => AnswerAsync(_incoming));
        RejectIncomingCommand = new RelayCommand(() => _sipService.Reject(_incoming));
        SetStatusCommand = new RelayCommand(p =>
        {
            if (p is string s && Enum.TryParse<UserPresenceStatus>(s, out var status))
                SetUserStatus(status);
        });
        // Leaving DND goes back to the saved status. Entering it goes through SetUserStatus, which
        // saves the current status first.
        ToggleDndCommand = new RelayCommand(
            () => SetUserStatus(IsDoNotDisturb ? _beforeQuiet : UserPresenceStatus.DoNotDisturb));
        AnswerWaitingCommand = new AsyncRelayCommand(() => AnswerAsync(_waiting));
        RejectWaitingCommand = new RelayCommand(() => _sipService.Reject(_waiting));
        RegisterCommand = new RelayCommand(() =>
        {
            // Acts on whether the connection is enabled, not on registration, so a connection that
            // is enabled but not yet registered disconnects.
            if (_sipService.ConnectionEnabled) _sipService.Unregister();
            else _sipService.Register();
        });

        _sipService.RegistrationStateChanged += (_, status) =>
        {
            RegistrationStatus = status;
            OnPropertyChanged(nameof(ConnectionAction));
        };
        _sipService.Calls.Changed += RefreshCalls;
        // Routes a message to the screen in use: the call screen during a call, the dial pad
        // otherwise.
        _sipService.Notice += msg =>
        {
            if (_sipService.IsInCall) ActiveCallVM.ShowError(msg);
            else DialPadVM.LastResult = msg;
        };

        // Both redial sources only fill the dial pad; the call is placed from there.
        CallHistoryVM.DialRequested += (_, number) => ShowNumber(number);
        SpeedDialVM.DialRequested += (_, number) => ShowNumber(number);

        // Saved settings are applied by reinitializing the SIP service.
        SettingsVM.SettingsSaved += (_, _) => _sipService.Reinitialize();

        CurrentView = DialPadVM;
    }

    private void ShowNumber(string number)
    {
        RunOnUI(() =>
        {
            DialPadVM.SetNumber(number);
            CurrentView = DialPadVM;
        });
    }

    /// <summary>Restores the saved do-not-disturb state, publishes the presence and starts the phone.</summary>
    public void InitializeOnStartup()
    {
        var settings = _settingsService.GetSettings();

        // Applied before Reinitialize so the service starts with the saved DND state. Without
        // saved DND, the presence keeps its current value.
        IsDoNotDisturb = settings.General.DoNotDisturb;
        _sipService.IsDoNotDisturb = IsDoNotDisturb;
        if (IsDoNotDisturb)
            UserStatus = UserPresenceStatus.DoNotDisturb;
        _sipService.SetIdleStatus(UserStatus.ToWebhookString());
        _sipService.Reinitialize();
        _webhookService.StartHeartbeat();
    }

    private void RefreshCalls()
    {
        var calls = _sipService.Calls;

        // Read before the legs are reassigned, so a change in the prompted call can be detected
        // below.
        var prompt = Prompt;    // before the legs change

        // Only legs still in the Incoming state become prompts. Once a leg is answered or gone,
        // the field turns null and its prompt hides.
        _incoming = calls.Active?.State == LegState.Incoming ? calls.Active : null;
        // Example: with one call connected and a second ringing as the other leg, _waiting is set
        // and ShowCallWaiting is true. IsInCall stays true, so the active call screen remains.
        _waiting = calls.Other?.State == LegState.Incoming ? calls.Other : null;
        IncomingCallerName = _incoming?.Name ?? "";
        IncomingCallerNumber = _incoming?.Number ?? "";
        WaitingCallerName = _waiting?.Name ?? "";
        WaitingCallerNumber = _waiting?.Number ?? "";
        ShowIncomingCall = _incoming != null;
        ShowCallWaiting = _waiting != null;
        // Prompt has no setter, so its change is raised by hand, and only when the leg it points
        // at differs.
        if (!ReferenceEquals(Prompt, prompt))
            OnPropertyChanged(nameof(Prompt));

        // A ringing active leg is not yet a call; only an answered or outgoing one brings up the
        // active call screen.
        IsInCall = calls.Active != null && _incoming == null;
        if (IsInCall)
        {
            // The last call attempt is over — its result must not linger into the next one.
            DialPadVM.LastResult = "";
            CurrentView = ActiveCallVM;
        }
        else if (ReferenceEquals(CurrentView, ActiveCallVM))
        {
            // Only the call screen is left; another screen the user opened stays when the call
            // ends.
            CurrentView = DialPadVM;
        }
    }

    internal void Reject(CallLeg? caller) => _sipService.Reject(caller);

    /// <summary>Answers the call and, when enabled, opens the caller in the CRM.</summary>
    internal async Task AnswerAsync(CallLeg? caller)
    {
        if (caller == null) return;
        // The number is taken before answering, and the CRM is opened only when AnswerAsync
        // returns true.
        var number = caller.Number;
        if (!await _sipService.AnswerAsync(caller)) return;

        var crm = _settingsService.GetSettings().Crm;
        if (crm.Enabled)
        {
            // No page opens when Build returns null. Otherwise the address goes to the shell,
            // which opens it with the default handler for its scheme.
            var url = CrmLookup.Build(crm.LookupUrl, number);
            if (url != null)
                Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Sets the presence. Do-not-disturb is persisted in the settings and handed to the SIP
    /// service; the status before it is kept so the DND toggle can go back to it.
    /// </summary>
    public void SetUserStatus(UserPresenceStatus status)
    {
        var quiet = status == UserPresenceStatus.DoNotDisturb;
        // Settings are written only when DND actually changes, so switching between two non-DND
        // statuses saves nothing.
        if (quiet != IsDoNotDisturb)
            _settingsService.Update(s => s.General.DoNotDisturb = quiet);

        // Saved only on entering DND, so choosing DND again while already in it keeps the earlier
        // status instead of storing DND itself.
        if (quiet && !IsDoNotDisturb)
            _beforeQuiet = UserStatus;   // restore target for the DND toggle

        // Both checks above compare against the old value, so this update must come after them.
        // Example: going from Available to DND saves true and keeps Available; the toggle then
        // calls back with Available and saves false.
        IsDoNotDisturb = _sipService.IsDoNotDisturb = quiet;

        UserStatus = status;

        // Every status change, DND or not, is published to the SIP service as its idle status.
        _sipService.SetIdleStatus(status.ToWebhookString());
    }
}
