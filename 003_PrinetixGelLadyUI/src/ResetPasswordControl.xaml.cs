using System.Windows;
using System.Windows.Controls;

namespace Prinetix.GelLady.UI
{
	/// <summary>
	/// Interaction logic for ResetPasswordControl.xaml
	/// </summary>
	public partial class ResetPasswordControl : UserControl
	{
		#region Constructors

		/// <summary>
		/// Loads the XAML; the password boxes exist only after this.
		/// </summary>
		public ResetPasswordControl()
		{
			this.InitializeComponent();
		}

		#endregion Constructors
	}
}
