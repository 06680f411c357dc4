/*
 * Forwards the pane's close-selected and close-all button clicks to the view model held in the
 * control's DataContext, which does the closing.
 */
using System.Windows;
using System.Windows.Controls;
using Prinetix.GelGirl.ViewModels;

namespace Prinetix.GelLady.UI
{
	/// <summary>
	/// Interaction logic for OpenImagesPaneView.xaml
	/// </summary>
	public partial class OpenImagesPaneView : UserControl
	{
		#region Constructors

		public OpenImagesPaneView()
		{
			this.InitializeComponent();
		}

		#endregion Constructors

		private OpenImagesPaneViewModel ViewModel
		{
			get
			{
				// An unset DataContext yields null here and another type makes the cast throw, so
				// clicks need this view model assigned first.
				return (OpenImagesPaneViewModel)DataContext;
			}
		}

		private void CloseSelected_Click(object sender, RoutedEventArgs e)
		{
			ViewModel.CloseSelected();
		}

		private void CloseAll_Click(object sender, RoutedEventArgs e)
		{
			ViewModel.CloseAll();
		}
	}
}
