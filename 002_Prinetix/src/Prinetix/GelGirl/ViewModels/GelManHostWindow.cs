using System;
using System.Windows;
using System.Windows.Threading;
using Prinetix.Common.Interfaces;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// The base of both editions' main windows: it hosts the imaging system on its UI thread, connects to the
    /// hardware when loaded, and stops live mode and closes the system when closed.
    /// </summary>
    public class GelManHostWindow : Window, IImagingSystemHost
    {
        protected GelManSystemViewModel ViewModel { get; private set; }

        /// <summary>
        /// Creates the imaging system (GelManStart.CreateSystem) and shows it in this window.
        /// </summary>
        protected void CreateSystem()
        {
            ViewModel = GelManStart.CreateSystem(this);
            ViewModel.EmissionFiltersEdit.Initialize();
            ViewModel.ImageGallerySELVEZA.ActiveDocumentChanged += (sender, e) => ViewModel.ImageGallery.UpdateSendMailControl();
            DataContext = ViewModel;
            Loaded += (sender, e) => ViewModel.Connect();
            Closed += (sender, e) =>
            {
                if (ViewModel.IsLiveMode)
                    ViewModel.DarkRoom.EnableLiveMode = false;
                ViewModel.Dispose();
            };
        }

        public Dispatcher HostDispatcher
        {
            get { return Dispatcher; }
        }

        public void InvokeOnUI(Action action)
        {
            if (Dispatcher.CheckAccess())
                action();
            else
                Dispatcher.Invoke(action);
        }

        public void BeginInvokeOnUI(Action action)
        {
            Dispatcher.BeginInvoke(action);
        }

        public void ShowErrorDialog(string caption, string message)
        {
            MessageBox.Show(this, message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
