/*
 * Keeps the PasswordBox and the view model's SipPassword in step by hand, because a PasswordBox's
 * password is not a bindable property. Typing copies the password into the view model. A
 * view-model change, a new data context or loading copies it back to the box. The weak handler on
 * SipPassword is added on Loaded and removed on Unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using HelixPhone.ViewModels;

namespace HelixPhone.Views;

public partial class SettingsView : System.Windows.Controls.UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        PasswordField.PasswordChanged += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                vm.SipPassword = PasswordField.Password;
        };
        DataContextChanged += (_, _) => SyncPassword();
        Loaded += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                System.ComponentModel.PropertyChangedEventManager.AddHandler(vm, PasswordChanged, nameof(SettingsViewModel.SipPassword));
            SyncPassword();
        };
        Unloaded += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                System.ComponentModel.PropertyChangedEventManager.RemoveHandler(vm, PasswordChanged, nameof(SettingsViewModel.SipPassword));
        };
    }

    private void PasswordChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) => SyncPassword();

    private void SyncPassword()
    {
        // Comparing the two values first stops the update loop: setting the box fires
        // PasswordChanged, which would write the same value back.
        if (DataContext is SettingsViewModel vm && PasswordField.Password != vm.SipPassword)
            PasswordField.Password = vm.SipPassword;
    }
}
