/*
 * Starts and cancels the filter wheel diagnostics from two buttons. Start restarts a progress-bar
 * animation, builds the diagnostics command over the imaging-system view model in DataContext and
 * hands it to that view model to execute. On completion the bar stops and the status text shows
 * the error or both directions' results. Cancel stops the bar and the command kept in the shared
 * field.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Prinetix.Interfaces;
using Prinetix.ImagingSystem;

namespace Prinetix.GelGirl.UI
{
    /// <summary>
    /// Interaction logic for FilterWheelDiagControl.xaml
    /// </summary>
    public partial class FilterWheelDiagControl : UserControl, IBaseView
    {
        /// <summary>
        /// Latest command started by the start button; null until the first start, which the cancel
        /// handler checks before stopping.
        /// </summary>
        private FilterWheelDiagnosticsCommand _Diagnostics;

        public FilterWheelDiagControl()
        {
            this.InitializeComponent();
        }

        public void SetDataContext()
        {
        }

        public void SetLoggedInUserName(string loginUser)
        {
        }

        public void SetAdminPermission(string adminPermission)
        {
        }
        private void _btnStartDiag_Click(object sender, RoutedEventArgs e)
        {
            _FilterDiagProgBar.BeginAnimation(RangeBase.ValueProperty, null);
            // The bar is timed, filling 0 to 100 over 58 seconds whatever the command's real
            // progress.
            Duration duration = new Duration(TimeSpan.FromSeconds(58));
            DoubleAnimation doubleanimation = new DoubleAnimation(0, 100, duration);
            _FilterDiagProgBar.BeginAnimation(RangeBase.ValueProperty, doubleanimation);

            // The control sits in the imaging system's DataContext; the diagnostics run as its command.
            BaseImagingSystemViewModel imagingSystem = (BaseImagingSystemViewModel)DataContext;
            _Diagnostics = new FilterWheelDiagnosticsCommand(imagingSystem, Dispatcher);
            // The handler posts its work through the Dispatcher so the bar and status text are
            // updated on the UI thread.
            _Diagnostics.Completed += (command, state) => Dispatcher.BeginInvoke((Action)(() =>
            {
                _FilterDiagProgBar.BeginAnimation(RangeBase.ValueProperty, null);
                FilterWheelDiagnosticsCommand diagnostics = (FilterWheelDiagnosticsCommand)command;
                _FilterDiagStatusTextBlock.Text = state.Error != null ? state.Error.Message
                    : String.Format("Clockwise: {0}, counterclockwise: {1} ({2})", diagnostics.IsCWDiagSuccessful ? "passed" : "failed",
                        diagnostics.IsCCWDiagSuccessful ? "passed" : "failed", state.Status);
            }));
            imagingSystem.ExecuteCommand(_Diagnostics);
        }

        private void _btnDiagCancel_Click(object sender, RoutedEventArgs e)
        {
            _FilterDiagProgBar.BeginAnimation(RangeBase.ValueProperty, null);
            if (_Diagnostics != null)
                _Diagnostics.Stop();
        }
	}
}
