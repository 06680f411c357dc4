/*
 * Window for system utilities, whose imaging system view model is set by the caller through
 * ImagingSystemViewModel. If UVT leveling has started when the window begins closing, it is
 * cancelled through the view model.
 */
#region

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Prinetix.GelGirl.ViewModels;
using Prinetix.ImagingSystem;

#endregion

namespace Prinetix.GelGirl.UI {
    /// <summary>
    /// Interaction logic for SystemUtilitiesWindow.xaml
    /// </summary>
    public partial class SystemUtilitiesWindow : Window  {
        #region Public properties
        public GelManSystemViewModel ImagingSystemViewModel { get; set; }
        #endregion
        public SystemUtilitiesWindow() {
            this.InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // ImagingSystemViewModel must be set before the window closes. The close always goes
            // ahead, because e.Cancel is never set here.
            if (ImagingSystemViewModel.SystemUtilities.IsUVTLevelingStarted)
                ImagingSystemViewModel.CancelCommand();
        }
    }
}
