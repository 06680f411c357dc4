/*
 * Code-behind for the open images pane that passes its two close buttons to the view model held in
 * DataContext.
 */
#region

using System.Windows;
using System.Windows.Controls;
using Prinetix.GelGirl.ViewModels;

#endregion

namespace Prinetix.GelGirl.UI {
    /// <summary>
    /// Interaction logic for OpenImagesPaneView.xaml
    /// </summary>
    public partial class OpenImagesPaneView : UserControl {
        public OpenImagesPaneView() {
            InitializeComponent();
        }

        /// <summary>
        /// Casts DataContext on every access, so it must already be an OpenImagesPaneViewModel when
        /// a button is clicked.
        /// </summary>
        private OpenImagesPaneViewModel ViewModel {
            get { return (OpenImagesPaneViewModel) DataContext; }
        }

        private void CloseSelected_Click(object sender, RoutedEventArgs e) {
            ViewModel.CloseSelected();
        }

        private void CloseAll_Click(object sender, RoutedEventArgs e) {
            ViewModel.CloseAll();
        }
    }
}
