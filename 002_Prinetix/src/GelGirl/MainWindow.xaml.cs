using System.IO;
using System.Windows;
using Prinetix.GelGirl.UI;
using Prinetix.GelGirl.ViewModels;

namespace GelGirl
{
    /// <summary>
    /// Edition C's main window: a tab for each GelManMode over the imaging system.
    /// </summary>
    public partial class MainWindow : GelManHostWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            CreateSystem();
            _OpenImagesPane.DataContext = new OpenImagesPaneViewModel(ViewModel.ImageGallerySELVEZA);
            _OverviewPane.DataContext = new ImageOverviewPaneViewModel(ViewModel.ImageGallerySELVEZA);
        }

        private void SystemUtilities_Click(object sender, RoutedEventArgs e)
        {
            ShowSystemUtilities(new SystemUtilitiesWindow { ImagingSystemViewModel = ViewModel });
        }

        /// <summary>
        /// Takes the logged-in user's picture into the user's folder.
        /// </summary>
        private void CaptureAvatar_Click(object sender, RoutedEventArgs e)
        {
            string path = Path.Combine(ViewModel.GetLoggedInUserConfigPath(ViewModel.UserSettings.CurrentUser.UserName), "avatar.png");
            CaptureAvatar window = new CaptureAvatar(path);
            window.Owner = this;
            window.ShowDialog();
        }
    }
}
