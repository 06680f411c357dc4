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

        private void SystemUtilities_Click(object sender, RoutedEventArgs e)
        {
            ShowSystemUtilities(new SystemUtilitiesWindow { ImagingSystemViewModel = ViewModel });
        }
    }
}
