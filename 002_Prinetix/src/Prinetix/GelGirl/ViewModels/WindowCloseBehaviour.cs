/*
 * Lets a view model close a window through a binding: setting the attached Close property to true
 * on a window, or on any element inside one, runs OnClose, which finds the owning window and
 * closes it.
 */
using System.Windows;

namespace Prinetix.GelGirl.ViewModels
{
    public static class WindowCloseBehaviour
    {
        /// <summary>
        /// Default is false, and the change callback runs only when the value changes, so staying
        /// at true does not close again until it is reset.
        /// </summary>
        public static readonly DependencyProperty CloseProperty =
            DependencyProperty.RegisterAttached("Close",
                typeof(bool), typeof(WindowCloseBehaviour),
                new UIPropertyMetadata(false, OnClose));

        public static void SetClose(DependencyObject target, bool value)
        {
            target.SetValue(CloseProperty, value);
        }

        private static void OnClose(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a true value closes; false and non-bool values return.
            if (!(e.NewValue is bool) || !(bool)e.NewValue)
            {
                return;
            }
            // Close the window if the relevant
            // attached property is marked true
            var window = GetWindow(sender);
            if (window != null)
            {
                window.Close();
            }
        }

        private static Window GetWindow(DependencyObject sender)
        {
            Window window = null;
            // A window uses itself; any other element is walked up to its hosting window, which
            // can be null.
            if (sender is Window)
            {
                window = (Window)sender;
            }

            if (window == null)
            {
                window = Window.GetWindow(sender);
            }
            return window;
        }
    }
}
