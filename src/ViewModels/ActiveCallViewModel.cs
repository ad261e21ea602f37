/*
 * Shows and controls the call leg that the call controller marks as active, and rebuilds its
 * display each time the controller raises Changed. Refresh copies party, mute, hold and state from
 * that leg and clears per-call input when the leg changes. It also starts a one-second timer once
 * the leg has a connect time, and UpdateDuration then reads the same leg through _displayed. User
 * commands go straight to SipService or its Calls controller, so the screen only changes after the
 * controller reports back.
 */
using System.Windows.Input;
using System.Windows.Threading;
using HelixPhone.Services;

namespace HelixPhone.ViewModels;

/// <summary>
/// Drives the ActiveCall view — mute, hold, hangup, and the transfer tools. It renders whichever
/// call leg `CallController.Active` points at: the single call normally, or the connected one
/// while the other is held. Swap/Transfer/Complete are handed straight to the call controller;
/// this only keeps the display in step.
/// </summary>
public class ActiveCallViewModel : ViewModelBase
{
    private readonly SipService _sipService;

    private string _remoteParty = string.Empty;
    private string _callStatus = string.Empty;
    private string _duration = "00:00";
    /// <summary>
    /// Ticks once a second while the displayed leg has a ConnectedAt; Refresh turns it on and off.
    /// </summary>
    private readonly DispatcherTimer _durationTimer;
    /// <summary>
    /// The leg last rendered. Refresh compares against it by reference to spot a switch to another
    /// leg, and UpdateDuration times it.
    /// </summary>
    private CallLeg? _displayed;

    private bool _isMuted;
    private bool _isOnHold;
    private bool _showTransferPanel;
    private bool _isInAttendedTransfer;
    private bool _hasHeldCall;
    private string _heldPartyInfo = string.Empty;
    private string _transferNumber = string.Empty;
    private bool _showDtmfPad;
    private string _dtmfInput = string.Empty;

    public string RemoteParty { get => _remoteParty; set => SetField(ref _remoteParty, value); }
    public string CallStatus { get => _callStatus; set => SetField(ref _callStatus, value); }
    public string Duration { get => _duration; set => SetField(ref _duration, value); }

    public bool IsMuted { get => _isMuted; set => SetField(ref _isMuted, value); }
    public bool IsOnHold { get => _isOnHold; set => SetField(ref _isOnHold, value); }
    public bool ShowTransferPanel { get => _showTransferPanel; set => SetField(ref _showTransferPanel, value); }
    public bool IsInAttendedTransfer { get => _isInAttendedTransfer; set => SetField(ref _isInAttendedTransfer, value); }
    public bool HasHeldCall { get => _hasHeldCall; set => SetField(ref _hasHeldCall, value); }
    public string HeldPartyInfo { get => _heldPartyInfo; set => SetField(ref _heldPartyInfo, value); }
    public string TransferNumber { get => _transferNumber; set => SetField(ref _transferNumber, value); }
    public string DtmfInput { get => _dtmfInput; set => SetField(ref _dtmfInput, value); }
    public bool ShowDtmfPad { get => _showDtmfPad; set => SetField(ref _showDtmfPad, value); }

    public ICommand MuteCommand { get; }
    public ICommand HoldCommand { get; }
    public ICommand HangupCommand { get; }
    public ICommand ToggleTransferPanelCommand { get; }
    public ICommand BlindTransferCommand { get; }
    public ICommand AttendedTransferCallCommand { get; }
    public ICommand CompleteTransferCommand { get; }
    public ICommand CancelTransferCommand { get; }
    public ICommand SwapCallsCommand { get; }
    public ICommand DtmfCommand { get; }
    public ICommand ToggleDtmfPadCommand { get; }

    public ActiveCallViewModel(SipService sipService)
    {
        _sipService = sipService;
        _durationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _durationTimer.Tick += (_, _) =>
        {
            // Exceptions are logged here instead of escaping the tick handler onto the dispatcher.
            try { UpdateDuration(); }
            catch (Exception ex) { new LogService().Error("Call duration timer", ex); }
        };

        MuteCommand = new RelayCommand(_sipService.Calls.ToggleMute);
        HoldCommand = new RelayCommand(_sipService.Calls.ToggleHold);
        HangupCommand = new RelayCommand(_sipService.Hangup);
        ToggleTransferPanelCommand = new RelayCommand(() => ShowTransferPanel = !ShowTransferPanel);
        // Both transfer commands are enabled only when the controller allows a second leg and a
        // non-blank target number has been typed.
        BlindTransferCommand = new AsyncRelayCommand(
            () => _sipService.BlindTransferAsync(TransferNumber),
            () => _sipService.Calls.CanAddSecond && !string.IsNullOrWhiteSpace(TransferNumber));
        AttendedTransferCallCommand = new AsyncRelayCommand(
            () => _sipService.StartAttendedTransferAsync(TransferNumber),
            () => _sipService.Calls.CanAddSecond && !string.IsNullOrWhiteSpace(TransferNumber));
        CompleteTransferCommand = new AsyncRelayCommand(_sipService.CompleteAttendedTransferAsync);
        CancelTransferCommand = new RelayCommand(_sipService.CancelConsultation);
        SwapCallsCommand = new RelayCommand(_sipService.Calls.Swap);
        DtmfCommand = new AsyncRelayCommand(async p =>
        {
            // Keys arrive as strings and are appended to DtmfInput as typed. The value sent is the
            // digit itself for a digit key, 10 for * and 11 for #, so pressing "7" sends 7 and "#"
            // sends 11.
            if (p is not string s) return;
            DtmfInput += s;
            byte digit = s switch
            {
                "*" => 10,
                "#" => 11,
                _ => byte.TryParse(s, out var n) ? n : (byte)0
            };
            await _sipService.SendDtmfAsync(digit);
        });
        ToggleDtmfPadCommand = new RelayCommand(() => ShowDtmfPad = !ShowDtmfPad);

        // Every state change in the call controller repaints this screen.
        sipService.Calls.Changed += Refresh;
    }

    /// <summary>
    /// Repaints from the call state — whichever leg is active right now. A transfer panel left
    /// open is dismissed when the call moves to the other leg, where it would act on the wrong
    /// call; a consultation in progress keeps it, since that is its whole point.
    /// </summary>
    private void Refresh()
    {
        var calls = _sipService.Calls;
        var leg = calls.Active;

        // A reference check, not equality: a swap or a new call puts another leg object here, and
        // the typed DTMF and transfer number belonged to the old one.
        if (!ReferenceEquals(leg, _displayed))
        {
            DtmfInput = TransferNumber = "";
            ShowDtmfPad = false;
            ShowTransferPanel = calls.Consulting;
            _displayed = leg;
        }

        // The consultation view appears only once the consulted leg has connected. The held-call
        // banner is the other case: no consultation, the other leg held, and this one connected.
        IsInAttendedTransfer = calls.Consulting && leg?.State == LegState.Connected;
        HasHeldCall = !calls.Consulting && calls.Other?.Held == true && leg?.State == LegState.Connected;
        HeldPartyInfo = calls.Other?.Party ?? "";

        RemoteParty = leg?.Party ?? "";
        IsMuted = leg?.Muted ?? false;
        // Hold from either side counts, so a call the far end has held also reads "On hold" below.
        IsOnHold = leg?.Held == true || leg?.RemoteHeld == true;

        // The Connected cases rely on IsOnHold having been set just above.
        CallStatus = leg?.State switch
        {
            LegState.Calling => "Calling…",
            LegState.Ringing => "Ringing",
            LegState.Answering => "Answering…",
            LegState.Connected when IsOnHold => "On hold",
            LegState.Connected => "Connected",
            _ => ""
        };
        UpdateDuration();
        // The timer is off with no leg or before connect, so the display stays at zero until the
        // call is answered.
        _durationTimer.IsEnabled = leg?.ConnectedAt != null;
    }

    private void UpdateDuration()
    {
        // Elapsed time since the connect instant, both in UTC; 65 seconds after ConnectedAt reads
        // 00:01:05.
        var duration = _displayed?.ConnectedAt.HasValue == true ? DateTime.UtcNow - _displayed.ConnectedAt!.Value : TimeSpan.Zero;
        Duration = _displayed?.ConnectedAt.HasValue == true ? duration.ToString(@"hh\:mm\:ss") : "00:00";
    }

    public void ShowError(string message)
    {
        // The message stays until the next Refresh overwrites CallStatus from the leg state.
        CallStatus = message;
    }
}
