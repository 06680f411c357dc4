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

        /// <summary>
        /// A PasswordBox does not bind, so the two entries are handed to the admin settings here.
        /// </summary>
        private void _ApplyButton_Click(object sender, RoutedEventArgs e) {
            if (((Prinetix.GelGirl.ViewModels.AdminSettingsViewModel)DataContext).ResetPassword(_NewPasswordBox.Password, _ConfirmPasswordBox.Password))
                _CancelButton_Click(sender, e);
        }

        private void _CancelButton_Click(object sender, RoutedEventArgs e) {
            _NewPasswordBox.Clear();
            _ConfirmPasswordBox.Clear();
        }
    }
}
