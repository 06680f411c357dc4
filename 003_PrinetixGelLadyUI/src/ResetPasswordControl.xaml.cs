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

		#region Event Handlers

		/// <summary>
		/// A PasswordBox does not bind, so the two entries are handed to the admin settings here.
		/// </summary>
		private void _ApplyButton_Click(object sender, RoutedEventArgs e)
		{
			if (((Prinetix.GelGirl.ViewModels.AdminSettingsViewModel)DataContext).ResetPassword(_NewPasswordBox.Password, _ConfirmPasswordBox.Password))
			{
				_NewPasswordBox.Clear();
				_ConfirmPasswordBox.Clear();
			}
		}

		private void _CancelButton_Click(object sender, RoutedEventArgs e)
		{
			_NewPasswordBox.Clear();
			_ConfirmPasswordBox.Clear();
		}

		#endregion Event Handlers
	}
}
