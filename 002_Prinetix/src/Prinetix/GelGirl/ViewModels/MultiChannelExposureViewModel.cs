/*
 * Exposes the selected RGB application's red, green and blue channel settings as bindable
 * properties, each read from the owner on every access rather than stored, and raises change
 * notifications for all three whenever the owner's selection changes.
 */
using Prinetix.ImagingSystem;
using Prinetix.WPF.Framework.Patterns;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// The red, green and blue channels of the selected RGB application, whose exposure types the
    /// multi-channel exposure control sets before an RGB capture.
    /// </summary>
    public class MultiChannelExposureViewModel : ViewModelBase
    {
        private readonly GelManSystemViewModel _Owner;

        public MultiChannelExposureViewModel(GelManSystemViewModel owner)
        {
            _Owner = owner;
            // Without this relay, bindings would keep showing the previous application's channels,
            // because the getters hold no state of their own that could raise a notification.
            _Owner.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "SelectedApplication")
                {
                    OnPropertyChanged("RedChannel");
                    OnPropertyChanged("GreenChannel");
                    OnPropertyChanged("BlueChannel");
                }
            };
        }

        public ImageChannelSettings RedChannel
        {
            // Null while no application is selected, so bound controls show nothing.
            get { return _Owner.SelectedApplication == null ? null : _Owner.SelectedApplication.RedImageChannelViewModel; }
        }

        public ImageChannelSettings GreenChannel
        {
            get { return _Owner.SelectedApplication == null ? null : _Owner.SelectedApplication.GreenImageChannelViewModel; }
        }

        public ImageChannelSettings BlueChannel
        {
            get { return _Owner.SelectedApplication == null ? null : _Owner.SelectedApplication.BlueImageChannelViewModel; }
        }
    }
}
