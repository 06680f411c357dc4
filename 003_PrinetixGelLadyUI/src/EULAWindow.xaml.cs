/*
 * Dialog that records whether the user accepted the license and, only on acceptance, whether the
 * do-not-show-again box was ticked. Callers read both properties after the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using Prinetix.WPF.Controls;
using Prinetix.GelLady.UI.Properties;

namespace Prinetix.GelLady.UI
{
	/// <summary>
	/// Interaction logic for EULAWindow.xaml
	/// </summary>
	public partial class EULAWindow : Window
	{
		#region Fields

		private bool _IsAcceptEULA;
		private bool _IsDoNotShowEULA;

		#endregion Fields

		#region Properties

		public bool IsAcceptEULA
		{
			get
			{
				return _IsAcceptEULA;
			}
			set
			{
				_IsAcceptEULA = value;
			}
		}

		public bool IsDoNotShowEULA
		{
			get
			{
				return _IsDoNotShowEULA;
			}
			set
			{
				_IsDoNotShowEULA = value;
			}
		}

		#endregion Properties

		#region Constructors

		public EULAWindow()
		{
			this.InitializeComponent();
		}

		#endregion Constructors

		#region Event Handlers

		private void _btnDisagreeButton_Click(object sender, RoutedEventArgs e)
		{
			_IsAcceptEULA = false;
			// Disagreeing leaves IsDoNotShowEULA at its previous value. Setting DialogResult
			// closes the window, so it must have been opened with ShowDialog.
			this.DialogResult = false;
		}

		private void _btnAgreeButton_Click(object sender, RoutedEventArgs e)
		{
			_IsAcceptEULA = true;
			// IsChecked is a nullable bool, so unchecked and indeterminate both become false.
			_IsDoNotShowEULA = _DoNotShowEULAAgain.IsChecked == true;
			this.DialogResult = true;
		}

		#endregion Event Handlers
	}
}
