/*
 * A small window that shows a caller's name and number in the bottom-right corner of the work
 * area, 8 pixels in from each edge. Answer and Reject each raise their event and then close the
 * window. DismissQuietly clears both events first, so an owner can close the popup without either
 * event firing.
 */
using System.Windows;

namespace HelixPhone.Views;

public partial class IncomingCallPopup : Window
{
    public IncomingCallPopup(string name, string number)
    {
        InitializeComponent();
        CallerName = name;
        CallerNumber = number;
        DataContext = this;
        PositionBottomRight();
    }

    public event EventHandler? CallAnswered;
    public event EventHandler? CallRejected;

    public string CallerName { get; }
    public string CallerNumber { get; }

    private void PositionBottomRight()
    {
        var workArea = SystemParameters.WorkArea;
        Left = workArea.Right - Width - 8;
        Top = workArea.Bottom - Height - 8;
    }

    private void Answer_Click(object sender, RoutedEventArgs e)
    {
        CallAnswered?.Invoke(this, EventArgs.Empty);
        // A handler may already have closed the window, so Close runs only while it is still
        // visible.
        if (IsVisible)
            Close();
    }

    private void Reject_Click(object sender, RoutedEventArgs e)
    {
        CallRejected?.Invoke(this, EventArgs.Empty);
        if (IsVisible)
            Close();
    }

    public void DismissQuietly()
    {
        CallAnswered = null;
        CallRejected = null;
        Close();
    }
}
