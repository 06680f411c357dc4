namespace Prinetix.GelGirl.UI
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using Prinetix.GelGirl.ViewModels;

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

        private void _ZoomInButton_Click(object sender, RoutedEventArgs e)
        {
            Zoom(1.25);
        }

        private void _ZoomOutButton_Click(object sender, RoutedEventArgs e)
        {
            Zoom(0.8);
        }

        /// <summary>
        /// Steps the dark room's zoom by the factor, between its minimum and maximum zoom.
        /// </summary>
        private void Zoom(double factor)
        {
            DarkRoomViewModel darkRoom = ((GelManSystemViewModel)DataContext).DarkRoom;
            darkRoom.ZoomLevel = Math.Min(darkRoom.MaximumZoom, Math.Max(darkRoom.MinimumZoom, darkRoom.ZoomLevel * factor));
        }
    }
}
