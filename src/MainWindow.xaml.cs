/*
 * Hosts the main window together with a Windows Forms tray icon. Once SetViewModel is called, the
 * tray menu sets presence and opens or quits the window. The icon's colour and tooltip follow the
 * view model's status and registration. Changes to Prompt show a corner popup and a balloon tip
 * while the window is hidden. When the close-to-tray setting is on, closing or minimizing hides
 * the window unless Quit set the force flag. A real close tears down the popup, the tray icon and
 * its menu.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using HelixPhone.Services;
using HelixPhone.ViewModels;
using HelixPhone.Views;
using Forms = System.Windows.Forms;
using UserStatus = HelixPhone.Models.UserPresenceStatus;

namespace HelixPhone;

public partial class MainWindow : Window
{
    private Forms.NotifyIcon? _trayIcon;
    private Forms.ContextMenuStrip? _trayMenu;
    private MainViewModel? _viewModel;
    /// <summary>
    /// Only the Quit menu item sets this, so that Window_Closing lets the close go ahead even when
    /// close-to-tray is on.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Holds at most one popup, because showing a new one first closes the previous one.
    /// </summary>
    private IncomingCallPopup? _activePopup;

    public MainWindow()
    {
        InitializeComponent();
    }

    public void SetViewModel(MainViewModel vm)
    {
        _viewModel = vm;
        DataContext = vm;
        // The field is assigned first because SetupTrayIcon reads _viewModel to hook its status
        // handler; if _viewModel were still null, the tray would never update.
        SetupTrayIcon();
        vm.PropertyChanged += ViewModel_PropertyChanged;
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.Prompt))
            HandleIncomingCallVisibility();
    }

    private void SetupTrayIcon()
    {
        _trayMenu = new Forms.ContextMenuStrip();
        _trayMenu.Items.Add("Available", null, (_, _) => _viewModel?.SetUserStatus(UserStatus.Available));
        _trayMenu.Items.Add("Busy", null, (_, _) => _viewModel?.SetUserStatus(UserStatus.Busy));
        _trayMenu.Items.Add("Away", null, (_, _) => _viewModel?.SetUserStatus(UserStatus.Away));
        _trayMenu.Items.Add("Lunch", null, (_, _) => _viewModel?.SetUserStatus(UserStatus.Lunch));
        _trayMenu.Items.Add("Do Not Disturb", null, (_, _) => _viewModel?.SetUserStatus(UserStatus.DoNotDisturb));
        _trayMenu.Items.Add(new Forms.ToolStripSeparator());
        _trayMenu.Items.Add("Open", null, (_, _) => ShowFromTray());
        _trayMenu.Items.Add("Quit", null, (_, _) => ForceClose());

        // The icon starts with the Available colour and text whatever the current status is, and
        // changes only on the next StatusText change.
        _trayIcon = new Forms.NotifyIcon
        {
            Icon = CreateTrayIcon(Color.FromArgb(0xa6, 0xe3, 0xa1)),
            ContextMenuStrip = _trayMenu,
            Visible = true,
            Text = "HelixPhone - Available"
        };
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();

        if (_viewModel != null)
        {
            _viewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.StatusText))
                {
                    if (_trayIcon != null)
                    {
                        _trayIcon.Text = $"HelixPhone - {_viewModel.StatusText}\n{_viewModel.RegistrationStatus}";
                        UpdateTrayIconColor();
                    }
                }
                // A registration change updates only the tooltip text; the colour changes only
                // when StatusText changes.
                if (e.PropertyName == nameof(MainViewModel.RegistrationStatus) && _trayIcon != null)
                {
                    _trayIcon.Text = $"HelixPhone - {_viewModel.StatusText}\n{_viewModel.RegistrationStatus}";
                }
            };
        }
    }

    private void UpdateTrayIconColor()
    {
        if (_trayIcon == null || _viewModel == null)
            return;

        var status = _viewModel.UserStatus;

        // Busy and Do Not Disturb share one colour, as do Away and Lunch; any status not listed
        // falls back to the Available colour.
        var color = status switch
        {
            UserStatus.Available => Color.FromArgb(0xA6, 0xE3, 0xA1),
            UserStatus.Busy or UserStatus.DoNotDisturb => Color.FromArgb(0xF3, 0x8B, 0xA8),
            UserStatus.Away or UserStatus.Lunch => Color.FromArgb(0xF9, 0xE2, 0xAF),
            UserStatus.Offline => Color.FromArgb(0x58, 0x5B, 0x70),
            _ => Color.FromArgb(0xA6, 0xE3, 0xA1)
        };
        var replaced = _trayIcon.Icon;
        _trayIcon.Icon = CreateTrayIcon(color);
        replaced?.Dispose();
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    /// <summary>
    /// Draws a 16x16 filled circle, inset one pixel and outlined in a dark colour, then copies the
    /// bitmap's icon into one that owns its handle; the bitmap and its own handle are freed.
    /// </summary>
    private static Icon CreateTrayIcon(Color color)
    {
        using var bmp = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(color);
        g.FillEllipse(brush, 1, 1, 14, 14);
        using var borderPen = new Pen(Color.FromArgb(0x1e, 0x1e, 0x2e), 1f);
        g.DrawEllipse(borderPen, 1, 1, 14, 14);
        var handle = bmp.GetHicon();
        using var wrapper = System.Drawing.Icon.FromHandle(handle);
        var icon = (Icon)wrapper.Clone();
        DestroyIcon(handle);
        return icon;
    }

    private void ShowFromTray()
    {
        Show();
        // The window may have been hidden while minimized, so its state is reset to Normal;
        // otherwise Show would bring it back minimized.
        WindowState = WindowState.Normal;
        Activate();
    }

    private void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    /// <summary>
    /// A popup appears only when a caller is being prompted and the window is hidden. Any other
    /// case, including Prompt becoming null, closes an open popup.
    /// </summary>
    private void HandleIncomingCallVisibility()
    {
        if (_viewModel == null) return;

        var caller = _viewModel.Prompt;
        if (caller != null && !IsVisible)
        {
            ShowIncomingCallPopup(caller);
            // The balloon asks for a 10000 ms display and shows the caller's Party value.
            _trayIcon?.ShowBalloonTip(10000, "Incoming call", caller.Party, Forms.ToolTipIcon.Info);
            return;
        }

        CloseIncomingCallPopup();
    }

    private void ShowIncomingCallPopup(CallLeg caller)
    {
        CloseIncomingCallPopup();
        var vm = _viewModel!;
        _activePopup = new IncomingCallPopup(caller.Name, caller.Number);

        // Both handlers capture this caller, so a later prompt cannot redirect them. Answer
        // restores the window before running AnswerAsync through the command.
        var answer = new AsyncRelayCommand(() => vm.AnswerAsync(caller), null);
        _activePopup.CallAnswered += (_, _) =>
        {
            ShowFromTray();
            answer.Execute(null);
        };
        _activePopup.CallRejected += (_, _) => vm.Reject(caller);
        _activePopup.Show();
    }

    private void CloseIncomingCallPopup()
    {
        if (_activePopup is not null)
        {
            // DismissQuietly detaches the popup's handlers before closing it, so closing from here
            // never answers or rejects the call.
            _activePopup.DismissQuietly();
            _activePopup = null;
        }
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!_forceClose && _viewModel?.SettingsVM.CloseToTray is true)
        {
            // Cancelling the close keeps the window and tray alive; the window is only hidden.
            e.Cancel = true;
            Hide();
        }
        else
        {
            // On a real close the popup, tray icon and menu are released; without this, the tray
            // icon would not be removed.
            CloseIncomingCallPopup();
            _trayIcon?.Dispose();
            _trayIcon = null;
            _trayMenu?.Dispose();
        }
    }

    private void StatusBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A left click opens the element's own context menu anchored to it, and marking the event
        // handled stops the click from routing further.
        if (sender is FrameworkElement elem && elem.ContextMenu != null)
        {
            elem.ContextMenu.PlacementTarget = elem;
            elem.ContextMenu.IsOpen = true;
            e.Handled = true;
        }
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        // Minimizing hides the window to the tray under the same setting that controls closing.
        if (WindowState == WindowState.Minimized && _viewModel?.SettingsVM.CloseToTray is true)
            Hide();
    }
}
