/*
 * Code-behind for a user control whose layout and behavior come entirely from its XAML; it only
 * loads that markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Prinetix.GelLady.UI
{
	/// <summary>
	/// Interaction logic for MultiChannelExposureControl.xaml
	/// </summary>
	public partial class MultiChannelExposureControl : UserControl
	{
		#region Constructors

		public MultiChannelExposureControl()
		{
			this.InitializeComponent();
		}

		#endregion Constructors
	}
}
