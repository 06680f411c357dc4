using System.IO;
using System.Windows;
using Prinetix.GelGirl.ViewModels;

namespace Prinetix.GelLady.UI
{
    /// <summary>
    /// Edition W's main window: a tab for each GelManMode over the imaging system, with the RGB applications
    /// of MultiChannel.xml.
    /// </summary>
    public partial class MainWindow : GelManHostWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            CreateSystem();
            ViewModel.LoadMultiChannelConfigurationFile(Path.Combine(ViewModel.CommonAppDataPath, "MultiChannel.xml"));
            _OpenImagesPane.DataContext = new OpenImagesPaneViewModel(ViewModel.ImageGallerySELVEZA);
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.UserSettings.Login(ViewModel.UserSettings.UserName, _PasswordBox.Password);
            _PasswordBox.Clear();
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.UserSettings.Logout();
        }

        private void SystemUtilities_Click(object sender, RoutedEventArgs e)
        {
            SystemUtilitiesWindow window = new SystemUtilitiesWindow();
            window.ImagingSystemViewModel = ViewModel;
            window.DataContext = ViewModel.SystemUtilities;
            ViewModel.SystemUtilities.UpdateFocusPosition();
            window.Owner = this;
            window.Show();
        }
    }
}
