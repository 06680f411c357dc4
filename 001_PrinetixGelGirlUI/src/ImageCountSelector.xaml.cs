namespace Prinetix.GelGirl.UI
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ImageCountSelector.xaml
    /// </summary>
    public partial class ImageCountSelector : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ImageCountSelector"/> class.
        /// </summary>
        public ImageCountSelector()
        {
            // Loads the XAML, which creates _ImageFrameCount and the up, down, left and right
            // buttons.
            this.InitializeComponent();
        }
    }
}
