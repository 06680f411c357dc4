/*
 * A user control whose code-behind only loads its XAML layout and satisfies IBaseView.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Prinetix.Interfaces;

namespace Prinetix.GelGirl.UI
{
	/// <summary>
	/// Interaction logic for BuildFlatFieldControl.xaml
	/// </summary>
    public partial class BuildFlatFieldControl : UserControl, IBaseView
    {
        public BuildFlatFieldControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The three IBaseView members have empty bodies, so calling them leaves this control
        /// unchanged.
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
