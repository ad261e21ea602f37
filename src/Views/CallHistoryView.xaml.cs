/*
 * A user control with no logic beyond loading its markup.
 */
using System.Windows.Controls;

namespace HelixPhone.Views;

public partial class CallHistoryView : System.Windows.Controls.UserControl
{
    public CallHistoryView()
    {
        InitializeComponent();
    }
}
