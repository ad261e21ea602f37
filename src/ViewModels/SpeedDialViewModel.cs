/*
 * Mirrors the stored speed-dial list in an observable collection: entries are read once at
 * construction, and add and remove write through SettingsService.Update before the collection
 * changes. Dialing does not call anyone itself; it raises DialRequested with the entry's number
 * for other code to handle.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using HelixPhone.Models;
using HelixPhone.Services;

namespace HelixPhone.ViewModels;

public class SpeedDialViewModel : ViewModelBase
{
    private readonly SettingsService _settingsService;
    private string _newName = string.Empty, _newNumber = string.Empty;
    public string NewName
    {
        get => _newName;
        set => SetField(ref _newName, value);
    }

    public string NewNumber
    {
        get => _newNumber;
        set => SetField(ref _newNumber, value);
    }

    public ObservableCollection<SpeedDialEntry> Entries { get; } = [];

    public ICommand AddCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand DialCommand { get; }

    public event EventHandler<string>? DialRequested;

    public SpeedDialViewModel(SettingsService settingsService)
    {
        _settingsService = settingsService;

        AddCommand = new RelayCommand(() =>
        {
            // Checked again because CanExecute is only re-evaluated when WPF requeries commands,
            // so Execute can run with a blank number.
            if (string.IsNullOrWhiteSpace(NewNumber)) return;
            var entry = new SpeedDialEntry { Name = NewName.Trim(), Number = NewNumber.Trim() };
            // Stored before the collection changes; if Update throws, RelayCommand catches it and
            // the visible list and input boxes stay as they were.
            _settingsService.Update(current => current.SpeedDials.Add(entry));
            Entries.Add(entry);
            NewName = string.Empty;
            NewNumber = string.Empty;
        }, () => !string.IsNullOrWhiteSpace(NewNumber));

        RemoveCommand = new RelayCommand(p =>
        {
            if (p is SpeedDialEntry entry)
            {
                _settingsService.Update(current =>
                {
                    // Matches by name and number instead of by instance, because the stored list
                    // may hold different objects; with two identical entries only the first stored
                    // one is removed.
                    var index = current.SpeedDials.FindIndex(existing => existing.Name == entry.Name && existing.Number == entry.Number);
                    if (index >= 0) current.SpeedDials.RemoveAt(index);
                });
                Entries.Remove(entry);
            }
        });

        DialCommand = new RelayCommand(p =>
        {
            // Entries with a blank number are ignored without raising the event.
            if (p is SpeedDialEntry entry && !string.IsNullOrWhiteSpace(entry.Number))
                DialRequested?.Invoke(this, entry.Number);
        });

        LoadEntries();
    }

    private void LoadEntries()
    {
        var settings = _settingsService.GetSettings();
        Entries.Clear();
        foreach (var entry in settings.SpeedDials)
            Entries.Add(entry);
    }
}
