using System;
using System.Windows;
using System.Windows.Controls;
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
            ViewModel.ImageGallerySELVEZA.ActiveDocumentChanged += (sender, e) =>
            {
                ImageViewModel document = ViewModel.ImageGallerySELVEZA.ActiveDocument;
                ViewModel.ImageGallery.UpdateSendMailControl();
                ViewModel.ImageGallery.IsMarkerApplied = document != null && document.IsMarkerApplied;
                ViewModel.ImageProcessing.ShowActiveDocument();
            };
            DataContext = ViewModel;
            Loaded += (sender, e) => ViewModel.Connect();
            Closed += (sender, e) =>
            {
                if (ViewModel.IsLiveMode)
                    ViewModel.DarkRoom.EnableLiveMode = false;
                ViewModel.Dispose();
            };
        }

        /// <summary>
        /// Logs in the user of the login tab with the password of its PasswordBox "_PasswordBox", which does not bind.
        /// </summary>
        protected void Login_Click(object sender, RoutedEventArgs e)
        {
            PasswordBox password = (PasswordBox)FindName("_PasswordBox");
            ViewModel.UserSettings.Login(ViewModel.UserSettings.UserName, password.Password);
            password.Clear();
        }

        protected void Logout_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.UserSettings.Logout();
        }

        /// <summary>
        /// Shows the edition's system utilities window over the system's utilities, with the focus position read.
        /// </summary>
        protected void ShowSystemUtilities(Window window)
        {
            window.DataContext = ViewModel.SystemUtilities;
            ViewModel.SystemUtilities.UpdateFocusPosition();
            window.Owner = this;
            window.Show();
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
