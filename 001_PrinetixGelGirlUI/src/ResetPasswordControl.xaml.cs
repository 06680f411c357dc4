using System.Windows;
using System.Windows.Controls;

namespace Prinetix.GelGirl.UI {
    /// <summary>
    /// Interaction logic for ResetPasswordControl.xaml
    /// </summary>
    public partial class ResetPasswordControl : UserControl {
        public ResetPasswordControl() {
            // Creates the named password boxes and buttons; they are null before this runs.
            this.InitializeComponent();
        }
    }
}
