using System;
using System.Windows.Threading;

namespace Prinetix.Common.Interfaces
{
    /// <summary>
    /// The window that hosts the imaging system: its UI thread, and the dialogs shown there.
    /// </summary>
    public interface IImagingSystemHost
    {
        Dispatcher HostDispatcher { get; }

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        void InvokeOnUI(Action action);

        /// <summary>Queues the action on the UI thread.</summary>
        void BeginInvokeOnUI(Action action);

        void ShowErrorDialog(string caption, string message);
    }
}
