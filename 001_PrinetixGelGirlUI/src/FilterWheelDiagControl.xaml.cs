using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Prinetix.Interfaces;

namespace Prinetix.GelGirl.UI
{
    /// <summary>
    /// Interaction logic for FilterWheelDiagControl.xaml
    /// </summary>
    public partial class FilterWheelDiagControl : UserControl, IBaseView
    {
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
            // Drop any running animation first so a second click restarts the bar from 0.
            _FilterDiagProgBar.BeginAnimation(RangeBase.ValueProperty, null);
            Duration duration = new Duration(TimeSpan.FromSeconds(58));
            // Runs from 0 to 100, the bar's Minimum and Maximum, over 58 seconds; e.g. it shows 50
            // after 29 s.
            DoubleAnimation doubleanimation = new DoubleAnimation(0, 100, duration);
            _FilterDiagProgBar.BeginAnimation(RangeBase.ValueProperty, doubleanimation);
        }

        private void _btnDiagCancel_Click(object sender, RoutedEventArgs e)
        {
            // Removing the animation returns Value to its base value, 0 here.
            _FilterDiagProgBar.BeginAnimation(RangeBase.ValueProperty, null);
        }
	}
}
