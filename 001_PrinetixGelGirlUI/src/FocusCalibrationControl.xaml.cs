/*
 * A user control whose code-behind does nothing beyond loading its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Prinetix.Interfaces;

namespace Prinetix.GelGirl.UI
{
	/// <summary>
	/// Interaction logic for FocusCalibrationControl.xaml
	/// </summary>
    public partial class FocusCalibrationControl : UserControl,IBaseView
    {
        public FocusCalibrationControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The IBaseView members are left empty, so a data-context request, user name or admin
        /// permission passed in has no effect here.
        /// </summary>
        public void SetDataContext()
        {
        }

        public void SetLoggedInUserName(string loginUser)
        {
        }

        public void SetAdminPermission(string adminPermission)
        {
        }
	}
}
