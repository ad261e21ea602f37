/*
 * Shared plumbing for the view models: change notification, a helper that moves work onto the WPF
 * dispatcher, and two ICommand types that catch exceptions from their handlers, log them and show
 * a warning instead of letting them escape. Both command types re-evaluate CanExecute through
 * CommandManager.RequerySuggested. The async command also blocks re-entry while its task runs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace HelixPhone.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns false and raises no event when the value is equal by the type's default comparer, so
    /// setting the same value again does not refresh bindings.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Runs inline on the UI thread, otherwise queues the action asynchronously; without a current
    /// Application nothing runs.
    /// </summary>
    protected static void RunOnUI(Action action)
    {
        if (Application.Current?.Dispatcher?.CheckAccess() == true)
            action();
        else
            Application.Current?.Dispatcher?.BeginInvoke(action);
    }
}

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Wraps parameterless delegates so both constructors end up using the same object-parameter
    /// fields.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute != null ? _ => canExecute() : null)
    {
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        try
        {
            _execute(parameter);
        }
        catch (Exception error)
        {
            ReportFailure(error);
        }
    }

    internal static void ReportFailure(Exception error)
    {
        // A new LogService is created on each failure rather than shared with the view models.
        new HelixPhone.Services.LogService().Error("Command failed", error);
        MessageBox.Show(
            "The action could not be completed.",
            "HelixPhone",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }
}

public class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute != null ? _ => canExecute() : null)
    {
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Reports disabled while a run is in progress, so bound buttons grey out until the task ends.
    /// </summary>
    public bool CanExecute(object? parameter) =>
        !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);

    public void Execute(object? parameter)
    {
        // The returned task is discarded; ExecuteAsync catches its own exceptions, so none goes
        // unobserved.
        _ = ExecuteAsync(parameter);
    }

    private async Task ExecuteAsync(object? parameter)
    {
        // Guards re-entry even when Execute is called directly, without checking CanExecute first.
        if (_isExecuting) return;
        _isExecuting = true;
        // Tells WPF to requery at once so the disabled state shows at once instead of at the next
        // input event.
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _execute(parameter);
        }
        catch (Exception error)
        {
            RelayCommand.ReportFailure(error);
        }
        finally
        {
            // Reset in finally so a failed run does not leave the command disabled for good.
            _isExecuting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
