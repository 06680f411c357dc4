/*
 * Shows the licence agreement and records the user's answer in two properties that the caller
 * reads once the dialog ends. Agree sets IsAcceptEULA and copies the "do not show again" checkbox
 * into IsDoNotShowEULA, then sets DialogResult to true. Disagree sets IsAcceptEULA false and
 * DialogResult false.
 */
#region

using System.Windows;
using System.Windows.Controls;

#endregion

namespace Prinetix.GelGirl.UI {
    /// <summary>
    /// Interaction logic for EULAWindow.xaml
    /// </summary>
    public partial class EULAWindow : Window {
        private bool _IsAcceptEULA;
        private bool _IsDoNotShowEULA;
        
        public EULAWindow() {
            InitializeComponent();
        }

        #region Properties

        public bool IsAcceptEULA {
            get { return _IsAcceptEULA; }
            set { _IsAcceptEULA = value; }
        }

        public bool IsDoNotShowEULA {
            get { return _IsDoNotShowEULA; }
            set { _IsDoNotShowEULA = value; }
        }

        #endregion

        #region EULA Agreement buttons

        private void _btnDisagreeButton_Click(object sender, RoutedEventArgs e) {
            // Disagreeing leaves IsDoNotShowEULA at whatever value it already had.
            this._IsAcceptEULA = false;
            this.DialogResult = false;
        }

        private void _btnAgreeButton_Click(object sender, RoutedEventArgs e) {
            this._IsAcceptEULA = true;
            // IsChecked is a nullable bool, so comparing with true counts an unset (null) checkbox
            // as unchecked.
            this._IsDoNotShowEULA = _DoNotShowEULAAgain.IsChecked == true;
            this.DialogResult = true;
        }

        #endregion
    }
}
