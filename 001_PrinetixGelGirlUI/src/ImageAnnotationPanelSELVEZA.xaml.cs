namespace Prinetix.GelGirl.UI
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ImageAnnotationPanelSELVEZA.xaml
    /// </summary>
    public partial class ImageAnnotationPanelSELVEZA : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ImageAnnotationPanelSELVEZA"/> class.
        /// </summary>
        public ImageAnnotationPanelSELVEZA()
        {
            // Loads the XAML layout; named buttons such as _CropButton stay null until this runs.
            this.InitializeComponent();
        }
    }
}
