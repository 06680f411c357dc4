namespace Prinetix.GelGirl.UI
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ImageProcessingPanelSELVEZA.xaml
    /// </summary>
    public partial class ImageProcessingPanelSELVEZA : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ImageProcessingPanelSELVEZA"/> class.
        /// </summary>
        public ImageProcessingPanelSELVEZA()
        {
            // Loads the XAML; the toggle and repeat buttons exist only after this call.
            this.InitializeComponent();
        }
    }
}
