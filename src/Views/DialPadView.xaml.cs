/*
 * A user control with no logic beyond loading its markup.
 */
using System.Windows.Controls;

namespace HelixPhone.Views;

public partial class DialPadView : System.Windows.Controls.UserControl
{
    public DialPadView()
    {
        InitializeComponent();
    }
}
