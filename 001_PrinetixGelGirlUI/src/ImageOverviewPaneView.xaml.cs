namespace Prinetix.GelGirl.UI
{
    using Prinetix.GelGirl.ViewModels;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ImageOverviewPaneView.xaml
    /// </summary>
    public partial class ImageOverviewPaneView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the ImageOverviewPaneView class
        /// </summary>
        public ImageOverviewPaneView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Gets the viewModel for this view
        /// </summary>
        private ImageOverviewPaneViewModel ViewModel
        {
            get
            {
                // Direct cast: gives null while DataContext is unset and throws
                // InvalidCastException if it holds another type, including one inherited from a
                // parent.
                return (ImageOverviewPaneViewModel)this.DataContext;
            }
        }
    }
}
