/*
 * Builds a number from key presses and places a call with it through SipService. The Call command
 * stays disabled until there is a number, the phone is registered and no call is in progress.
 */
using System.Windows.Input;
using HelixPhone.Services;

namespace HelixPhone.ViewModels;

/// <summary>
/// Drives the Dial pad screen — the <see cref="PhoneNumber"/> text, digit entry, backspace/clear,
/// and the Call command that hands the entered number to <see cref="SipService.MakeCallAsync"/>.
/// </summary>
public class DialPadViewModel : ViewModelBase
{
    private readonly SipService _sipService;
    private string _phoneNumber = string.Empty;
    private string _lastResult = "";

    public string PhoneNumber { get => _phoneNumber; set => SetField(ref _phoneNumber, value); }

    public ICommand DigitCommand { get; }
    public ICommand BackspaceCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand CallCommand { get; }

    public string LastResult
    {
        get => _lastResult;
        set => SetField(ref _lastResult, value);
    }

    public DialPadViewModel(SipService sipService)
    {
        _sipService = sipService;
        DigitCommand = new RelayCommand(p =>
        {
            // Keys arrive as strings and are appended as they are; parameters that are not strings
            // are ignored.
            if (p is string s) PhoneNumber += s;
        });
        BackspaceCommand = new RelayCommand(() =>
        {
            if (PhoneNumber.Length > 0)
                PhoneNumber = PhoneNumber[..^1];
        });
        ClearCommand = new RelayCommand(() => PhoneNumber = string.Empty);
        CallCommand = new AsyncRelayCommand(async () =>
        {
            // Blank numbers stop here as well as in CanExecute, so a direct Execute does nothing
            // for them.
            if (string.IsNullOrWhiteSpace(PhoneNumber)) return;
            await _sipService.MakeCallAsync(PhoneNumber);
        }, () => !string.IsNullOrWhiteSpace(PhoneNumber) && _sipService.IsRegistered && !_sipService.IsInCall);
    }

    /// <summary>
    /// Fills the pad without dialing: redial from history or speed dial lands here and waits for
    /// the user to press Call.
    /// </summary>
    public void SetNumber(string number) => PhoneNumber = number;
}
