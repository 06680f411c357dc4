/*
 * Code-behind for a user control whose layout and behavior come entirely from its XAML; it only
 * loads that markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Prinetix.GelLady.UI
{
	/// <summary>
	/// Interaction logic for RGBChannelContrastControl.xaml
	/// </summary>
	public partial class RGBChannelContrastControl : UserControl
	{
		#region Constructors

		public RGBChannelContrastControl()
		{
			this.InitializeComponent();
		}

		#endregion Constructors
	}
}
