/*
 * Code-behind that only loads the control's XAML markup; any behavior comes from that markup and
 * its bindings.
 */
using System.Windows;
using System.Windows.Controls;
using Prinetix.GelLady.UI.Properties;
using Prinetix.GelGirl.ViewModels;

namespace Prinetix.GelLady.UI
{
	/// <summary>
	/// Interaction logic for SendMailControl.xaml
	/// </summary>
	public partial class SendMailControl : UserControl
	{
		#region Constructors

		public SendMailControl()
		{
			this.InitializeComponent();
		}

		#endregion Constructors
	}
}
