/*
 * Window that, as it closes, calls the imaging system view model's cancel command if UVT leveling
 * has started.
 */
using System.Windows;
using System.ComponentModel;
using Prinetix.GelGirl.ViewModels;
using Prinetix.ImagingSystem;

namespace Prinetix.GelLady.UI
{
	/// <summary>
	/// Interaction logic for SystemUtilitiesWindow.xaml
	/// </summary>
	public partial class SystemUtilitiesWindow : Window
	{
		#region Properties

		/// <summary>
		/// Must be assigned before the window closes, because Window_Closing dereferences it
		/// without a null check.
		/// </summary>
		public GelManSystemViewModel ImagingSystemViewModel { get; set; }

		#endregion Properties

		#region Constructors

		public SystemUtilitiesWindow()
		{
			this.InitializeComponent();
		}

		#endregion Constructors

		#region Event Handlers

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			if (ImagingSystemViewModel.SystemUtilities.IsUVTLevelingStarted)
			{
				ImagingSystemViewModel.CancelCommand();
			}
		}

		#endregion Event Handlers
	}
}
