/*
 * Lists recent calls from CallHistoryService and turns a selected entry into a redial request,
 * raised through DialRequested with its number for another view model to handle.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using HelixPhone.Models;
using HelixPhone.Services;

namespace HelixPhone.ViewModels;

/// <summary>
/// Drives the call history screen. Loads the most recent calls from
/// <see cref="CallHistoryService"/> and raises <see cref="DialRequested"/> to call the selected
/// one back.
/// </summary>
public class CallHistoryViewModel : ViewModelBase
{
    private readonly CallHistoryService _callHistoryService;
    private CallRecord? _selectedCall;

    public CallRecord? SelectedCall { get => _selectedCall; set => SetField(ref _selectedCall, value); }

    public ObservableCollection<CallRecord> Calls { get; } = new();

    public ICommand RefreshCommand { get; }
    public ICommand ClearHistoryCommand { get; }
    public ICommand CallSelectedCommand { get; }

    public event EventHandler<string>? DialRequested;

    public CallHistoryViewModel(CallHistoryService callHistoryService)
    {
        _callHistoryService = callHistoryService;

        RefreshCommand = new AsyncRelayCommand(LoadCallsAsync);
        ClearHistoryCommand = new AsyncRelayCommand(ClearHistoryAsync);
        CallSelectedCommand = new RelayCommand(() =>
        {
            // Nothing is raised with no selection or an empty number, so listeners always get a
            // non-empty number.
            if (SelectedCall != null && !string.IsNullOrEmpty(SelectedCall.RemoteNumber))
                DialRequested?.Invoke(this, SelectedCall.RemoteNumber);
        });
    }

    public async Task LoadCallsAsync()
    {
        // The list is capped at 200 entries. The result replaces the whole collection on the UI
        // thread, since a bound ObservableCollection must be changed there.
        var calls = await _callHistoryService.GetCallsAsync(200);
        RunOnUI(() =>
        {
            Calls.Clear();
            foreach (var call in calls)
                Calls.Add(call);
        });
    }

    private async Task ClearHistoryAsync()
    {
        // The stored history is cleared before the list, so if that call throws, the list keeps
        // showing its entries.
        await _callHistoryService.ClearHistoryAsync();
        RunOnUI(() => Calls.Clear());
    }
}
