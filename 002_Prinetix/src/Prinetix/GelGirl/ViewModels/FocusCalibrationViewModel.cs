/*
 * Runs a focus calibration for one chosen emission filter, aperture and tray, then stores the
 * focus position that the calibration finds. The selection getters default to entries in the
 * owner's option lists, and the list getters rebuild copies of those lists on every read. Starting
 * a run asks the user to confirm and builds a one-off image channel. It then moves the filter
 * wheel and aperture and hands a FocusCalibrationCommand to the owner. While the run lasts, each
 * camera ShutterOpened event pulses the white LED, and ImageGrabCompleted re-arms that handler for
 * the next frame. Completion or cancel clears IsCalibrating; on success the position goes into the
 * matching applications and lens.xml.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.IO;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using System.Xml;
using Prinetix.CameraLib;
using Prinetix.CommandLib;
using Prinetix.ImagingSystem;
using Prinetix.WPF.Framework.Patterns;
using Prinetix.WPF.Framework;
using Prinetix.GelGirl.ViewModels;

namespace Prinetix.GelGirl.ViewModels
{
	public class FocusCalibrationViewModel : ViewModelBase
	{
		#region Private Members
		private GelManSystemViewModel _Owner;
		private string _CalibrationStatus = string.Empty;
		private FilterWheelType _SelectedEmissionFilter = null;
		private ObservableCollection<FilterWheelType> _EmissionFilters;
		private ApertureType _SelectedApertureType = null;
		private ObservableCollection<ApertureType> _ApertureTypes;
		private TrayType _SelectedTrayType = null;
		private ObservableCollection<TrayType> _TrayTypes;
		private bool _IsCalibrating = false;
		/// <summary>
		/// LED delay in milliseconds for TurnWhiteLEDOnOff; each run resets it to 70, or to 10 when
		/// the tray's display name contains "Chemi".
		/// </summary>
		private int _DelayInMsec = 70;
		/// <summary>
		/// Built fresh for each run and kept in a field because Camera_ShutterOpened needs it to
		/// pulse the LED.
		/// </summary>
		private ImageChannelSettings _ImageChannel;
		/// <summary>
		/// The command currently running; it is set to null after a cancel or after completion
		/// cleanup.
		/// </summary>
		private FocusCalibrationCommand _FocusCalibrationCommand;
		#endregion Private members

		#region Constructor
		public FocusCalibrationViewModel(GelManSystemViewModel owner)
		{
			_Owner = owner;
		}

		/// <summary>
		/// With no owner, the Selected getters skip their defaults and return only what has been
		/// set.
		/// </summary>
		public FocusCalibrationViewModel()
		{

		}
		#endregion Constructor

		#region Properties
		public GelManSystemViewModel Owner
		{
			get
			{
				return _Owner;
			}
		}

		public FilterWheelType SelectedEmissionFilter
		{
			get
			{
				// The first filter is taken when none is selected and the owner has filters.
				if ((_SelectedEmissionFilter == null) && (_Owner != null))
				{
					if (_Owner.FilterWheelOptions.Count > 0)
					{
						_SelectedEmissionFilter = _Owner.FilterWheelOptions[0];
					}
				}
				return _SelectedEmissionFilter;
			}

			set
			{
				if (value != _SelectedEmissionFilter)
				{
					_SelectedEmissionFilter = value;
					OnPropertyChanged("SelectedEmissionFilter");
				}
			}
		}

		/// <summary>
		/// Shows the emission filters that EmissionFiltersEditViewModel saved, the selected one matched by position.
		/// </summary>
		public void UpdateEmissionFilters()
		{
			// The old selection is captured before notifying, then picked again from the owner's
			// current options by Position. For example, a filter at position 2 is replaced by
			// whichever object now has position 2, and the selection becomes null when no option
			// has that position.
			FilterWheelType selected = _SelectedEmissionFilter;
			OnPropertyChanged("EmissionFilters");
			if (selected != null)
				SelectedEmissionFilter = Owner.FilterWheelOptions.FirstOrDefault(f => f.Position == selected.Position);
		}

		public ObservableCollection<FilterWheelType> EmissionFilters
		{
			get
			{
				// Each read discards the previous copy and builds a new collection from the
				// owner's options, so a rebind always shows the current list; the old copy is
				// emptied as well.
				if (_EmissionFilters != null)
				{
					_EmissionFilters.Clear();
					_EmissionFilters = null;
				}
				_EmissionFilters = new ObservableCollection<FilterWheelType>(Owner.FilterWheelOptions);
				return _EmissionFilters;
			}
		}

		public ApertureType SelectedApertureType
		{
			get
			{
				// The default is the first aperture option; the getter fills the field without
				// raising PropertyChanged.
				if ((_SelectedApertureType == null) && (_Owner != null))
				{		
					_SelectedApertureType = _Owner.ApertureTypeOptions[0];					
				}
				return _SelectedApertureType;
			}

			set
			{
				if (value != _SelectedApertureType)
				{
					_SelectedApertureType = value;
					OnPropertyChanged("SelectedApertureType");
				}
			}
		}

		public ObservableCollection<ApertureType> ApertureTypes
		{
			get
			{
				if (_ApertureTypes != null)
				{
					_ApertureTypes.Clear();
					_ApertureTypes = null;
				}
				_ApertureTypes = new ObservableCollection<ApertureType>(Owner.ApertureTypeOptions);
				return _ApertureTypes;
			}
		}

		public TrayType SelectedTrayType
		{
			get
			{
				if ((_SelectedTrayType == null) && (_Owner != null))
				{
					// The default tray is the second option (index 1), not the first.
					_SelectedTrayType = _Owner.TrayTypeOptions[1];					
				}
				return _SelectedTrayType;				
			}

			set
			{
				if (value != _SelectedTrayType)
				{
					_SelectedTrayType = value;
					OnPropertyChanged("SelectedTrayType");
				}
			}
		}

		public ObservableCollection<TrayType> TrayTypes
		{
			get
			{
				if (_TrayTypes != null)
				{
					_TrayTypes.Clear();
					_TrayTypes = null;
				}
				_TrayTypes = new ObservableCollection<TrayType>(Owner.TrayTypeOptions);
				return _TrayTypes;
			}
		}

		public bool IsCalibrating
		{
			get
			{
				return _IsCalibrating;
			}

			set
			{
				if (_IsCalibrating != value)
				{
					_IsCalibrating = value;
					OnPropertyChanged("IsCalibrating");
				}
			}
		}

		public string CalibrationStatus
		{
			get
			{
				return _CalibrationStatus;
			}

			set
			{
				if (_CalibrationStatus != value)
				{
					_CalibrationStatus = value;
					OnPropertyChanged("CalibrationStatus");
				}
			}
		}

		#endregion Properties
		#region Commands
		private RelayCommand _GetFocusPositionCommand;
		public ICommand GetFocusPositionCommand
		{
			get
			{
				if (_GetFocusPositionCommand == null)
				{
					_GetFocusPositionCommand = new RelayCommand(
						new Action<object>(ExecuteGetFocusPositionCommand),
						new Predicate<object>(CanExecuteGetFocusPositionCommand)
						);
				}

				return _GetFocusPositionCommand;
			}
		}
		protected  void ExecuteGetFocusPositionCommand(object parameter)
		{
			// Reads the backing fields, which hold the defaults only after the bound getters have
			// run at least once.
			if ((_SelectedApertureType != null)
				&& (_SelectedEmissionFilter != null)
				&& (_SelectedTrayType != null))
			{

				string message = "Please make sure the selected tray type is properly"
					+ "\nplaced in the system. If the selected tray type is"
					+ "\na chemi tray, please do not put a target on the tray."
					+ "\nPress 'OK' button to proceed...";
				string caption = "Focus calibration...";
				MessageBoxResult result =
					MessageBox.Show(message, caption, MessageBoxButton.OKCancel,
					MessageBoxImage.Asterisk, MessageBoxResult.Cancel);

				// Cancel leaves the status text and IsCalibrating untouched.
				if (result == MessageBoxResult.Cancel)
				{
					return;
				}

				CalibrationStatus = "Calibrating focus position...please wait...";
				Thread.Sleep(100);
				
				_ImageChannel = new ImageChannelSettings();
				// The temporary channel borrows its Owner from the first image channel of the
				// owner's selected application.
				_ImageChannel.Owner = _Owner.SelectedApplication.ImageChannels[0].Owner;
				Dispatcher hostDispatcher = _Owner.ImagingSystemHost.HostDispatcher;
				// Calibration always uses a white LED entry at position 3 and 1x1 binning,
				// whatever the user selected.
				LightingType lightChannel = new LightingType();
				lightChannel.DisplayName = "White LED";
				lightChannel.Position = 3;
				FilterWheelType filterChannel = new FilterWheelType();				
				ApertureType apertureChannel = new ApertureType();
				TrayType trayChannel = new TrayType();
				BinFactorType binChannel = new BinFactorType();
				binChannel.DisplayName = "1x1";
				binChannel.HorizontalBins = 1;
				binChannel.VerticalBins = 1;

				filterChannel = _SelectedEmissionFilter;
				apertureChannel = _SelectedApertureType;
				trayChannel = _SelectedTrayType;

				_ImageChannel.SelectedLightType = lightChannel;
				_ImageChannel.SelectedEmissionFilter = filterChannel;
				_ImageChannel.SelectedApertureType = apertureChannel;
				_ImageChannel.SelectedTrayType = trayChannel;
				_ImageChannel.SelectedBinFactorType = binChannel;

				//move the emission filter to the emission filter position
				ImagingSystemHelper.MoveFilterWheel(_ImageChannel, hostDispatcher);

				//move the aperture to the aperture position
				int iApertureMotorPos = apertureChannel.MotorPosition;
				// The aperture moves after the filter wheel, to the selected aperture's
				// MotorPosition.
				ImagingSystemHelper.MoveApertureMotorToPosition(iApertureMotorPos,
					_ImageChannel, hostDispatcher);

				_Owner.LogMessage( 
					string.Format("Emission Filter: {0}\n",
					_SelectedEmissionFilter.DisplayName));
				_Owner.LogMessage(
					string.Format("\nTray Type: {0}",
					_SelectedTrayType.DisplayName));
				_Owner.LogMessage(
					string.Format("Aperture Type: {0}",
					_SelectedApertureType.DisplayName));

				// Every calibration frame uses this fixed exposure.
				_ImageChannel.ExposureTime = 0.120;
				_DelayInMsec = 70;
				// The match is a case-sensitive substring test, so "Chemi Tray" gets the 10 ms
				// delay and "chemi tray" keeps 70 ms.
				if(_SelectedTrayType.DisplayName.Contains("Chemi"))
				{
					_DelayInMsec = 10;
				}
				_FocusCalibrationCommand =
					new FocusCalibrationCommand(_Owner.ImagingSystemHost.HostDispatcher, 
					_Owner.Camera, _ImageChannel);
				// Every handler is attached before ExecuteCommand so that no event from the run is
				// missed. ShutterOpened is hooked here only for the first frame; after that, each
				// call removes itself and ImageGrabCompleted adds it back.
				_FocusCalibrationCommand.Completed += this.FocusCalibrationCommand_Completed;
				_Owner.Camera.ShutterOpened +=new ShutterOpenedCallback(Camera_ShutterOpened);
				_FocusCalibrationCommand.ImageGrabCompleted += this.FocusCalibrationCommand_ImageGrabCompleted;
				_Owner.ExecuteCommand(_FocusCalibrationCommand);
				// Once set, CanExecuteGetFocusPositionCommand returns false and the cancel command
				// becomes available.
				IsCalibrating = true;
			}
		}

		/// <summary>
		/// True only when all three selections are set and no calibration is running.
		/// </summary>
		protected bool CanExecuteGetFocusPositionCommand(object parameter)
		{
			bool canExecute = false;
			if ((_SelectedApertureType != null) && (_SelectedEmissionFilter != null) &&
				 (_SelectedTrayType != null) && !_IsCalibrating)
			{
				canExecute = true;
			}
			return canExecute;
		}

		private RelayCommand _CancelGetFocusPositionCommand;
		public ICommand CancelGetFocusPositionCommand
		{
			get 
			{
				if (_CancelGetFocusPositionCommand == null)
				{
					_CancelGetFocusPositionCommand = new RelayCommand(
						new Action<object>(ExecuteCancelGetFocusPositionCommand),
						new Predicate<object>(CanExecuteCancelGetFocusPositionCommand)
						);
				}
				return _CancelGetFocusPositionCommand; 
			}
		}
		protected void ExecuteCancelGetFocusPositionCommand(object parameter)
		{
			// Only Stop is called here; lighting and event cleanup live in
			// FocusCalibrationCommand_Completed, which finds the field already null if it is
			// raised afterwards and skips its unhooking block.
			IsCalibrating = false;
			if(_FocusCalibrationCommand!=null)
			{
				_FocusCalibrationCommand.Stop();
				_FocusCalibrationCommand = null;
			}
			CalibrationStatus = "Focus calibration cancelled...";
		}

		protected bool CanExecuteCancelGetFocusPositionCommand(object parameter)
		{
			return IsCalibrating;
		}

		#endregion

		#region CommandEventMethods

		/// <summary>
		/// Each of the three outcomes updates the user on its own branch, and the lighting and
		/// event cleanup at the end runs for every outcome.
		/// </summary>
		private void FocusCalibrationCommand_Completed(BaseCommand sender, ExecutionState execState)
		{
			IsCalibrating = false;

			if (execState.Error != null)
			{
				// On error CalibrationStatus is left unchanged, so it still shows the "please
				// wait" text.
				MessageBox.Show(execState.Error.Message, "Focus calibration Error...");
			}
			else  if(execState.Status == ExecutionState.ExecutionStatus.Cancelled)
			{
					CalibrationStatus = "Focus calibrating cancelled...";
			}
			else if (execState.Error == null)
			{
				// update app & config file focuspostion value with this lens setting
				_Owner.ImagingSystemHost.InvokeOnUI(
					new System.Action(()=>
					{
						// The update is marshalled to the UI thread because the applications and
						// their bound properties change there.
						FocusCalibrationCommand fCmd = sender as FocusCalibrationCommand;
						int iFocusPosition = fCmd.FocusPosition;
						if (_SelectedTrayType.DisplayName.Contains("Chemi"))
						{
							// Chemi trays store the found position plus 2; for example, 1500 is
							// saved as 1502.
							iFocusPosition += 2;
						}
						UpdateApplicationFocusPosition(iFocusPosition);
						CalibrationStatus = "Focus calibrating completed...";
					}
					)
					);
			}

			ImagingSystemHelper.TurnOffAllSystemLighting(_Owner,
				_Owner.ImagingSystemHost.HostDispatcher);
			// Removing through a new delegate works because delegates compare by target and
			// method; this also drops a handler that ImageGrabCompleted re-armed but that has not
			// fired yet.
			_Owner.Camera.ShutterOpened -= new ShutterOpenedCallback(Camera_ShutterOpened);
			if (_FocusCalibrationCommand != null)
			{
				_FocusCalibrationCommand.Completed -= this.FocusCalibrationCommand_Completed;
				_FocusCalibrationCommand.ImageGrabCompleted -= this.FocusCalibrationCommand_ImageGrabCompleted;
				_FocusCalibrationCommand.Stop();
				_FocusCalibrationCommand = null;				
			}

		}

		private void Camera_ShutterOpened()
		{
			// The handler removes itself first so that it runs only once per shutter opening,
			// until ImageGrabCompleted adds it back.
			_Owner.Camera.ShutterOpened -= new ShutterOpenedCallback(Camera_ShutterOpened);
			// Without a controller board the handler only unsubscribes and pulses nothing.
			if(_Owner.HasControllerBoard)
			{
				// When called off the dispatcher thread, the LED pulse is queued to the UI and the
				// method returns; on the dispatcher thread it runs inline.
				if(_Owner.ImagingSystemHost.HostDispatcher != null
					&& _Owner.ImagingSystemHost.HostDispatcher.Thread != Thread.CurrentThread)
				{
					_Owner.ImagingSystemHost.BeginInvokeOnUI(
						new System.Action(() =>
						{
							ImagingSystemHelper.TurnWhiteLEDOnOff(_DelayInMsec, _ImageChannel,
									_Owner.ImagingSystemHost.HostDispatcher);
						}
						));
					return;
				}
				ImagingSystemHelper.TurnWhiteLEDOnOff(_DelayInMsec, _ImageChannel,
								_Owner.ImagingSystemHost.HostDispatcher);
			}
		}

		private void FocusCalibrationCommand_ImageGrabCompleted()
		{
			// Re-arms the shutter handler so the next frame's shutter opening pulses the LED
			// again.
			_Owner.Camera.ShutterOpened +=new ShutterOpenedCallback(Camera_ShutterOpened);
		}

		#endregion

		#region Private methods
		/// <summary>
		/// First sets FocusPosition on every application whose selected channel holds these same
		/// three selection objects, then updates lens.xml in CommonAppDataPath.
		/// </summary>
		private void UpdateApplicationFocusPosition(int iFocusPosition)
		{
			string configFolder = Owner.CommonAppDataPath;
			string configFileName = "lens.xml";
			string configFilePath = Path.Combine(configFolder, configFileName);

			foreach (GelManApplication application in _Owner.Applications)
			{
				// These are reference comparisons, so only applications that share the very same
				// option objects match.
				if( (_SelectedTrayType == application.SelectedImageChannel.SelectedTrayType)
					&& (_SelectedApertureType == application.SelectedImageChannel.SelectedApertureType) 
					&& (_SelectedEmissionFilter == application.SelectedImageChannel.SelectedEmissionFilter) )
				{
					application.SelectedImageChannel.FocusPosition = iFocusPosition;

				}

			}

			// When lens.xml does not exist, only the in-memory applications change.
			if (File.Exists(configFilePath))
			{
				XmlDocument xmlDoc = new XmlDocument();
				// With no resolver, external DTDs and entities referenced by the file are not
				// fetched during Load.
				xmlDoc.XmlResolver = null;
				xmlDoc.Load(configFilePath);
				bool bIsFound = false;
				// Entries are matched on the numeric filter, tray and aperture positions. Only the
				// first match is rewritten and saved, and then the loop stops. A missing attribute
				// or a non-numeric value throws out of the method.
				XmlNodeList lensSettings = xmlDoc.GetElementsByTagName("LensSetting");
				for (int i = 0; i < lensSettings.Count; i++)
				{
					string strFilterPosition = lensSettings[i].Attributes["DefaultFilterPosition"].Value;
					string strTrayType = lensSettings[i].Attributes["DefaultTrayType"].Value;
					string strApertureType = lensSettings[i].Attributes["DefaultApertureType"].Value;
					if (_SelectedEmissionFilter.Position == Convert.ToInt32(strFilterPosition)
						&& _SelectedTrayType.Position == Convert.ToInt32(strTrayType)
						&& _SelectedApertureType.Position == Convert.ToInt32(strApertureType))
					{
						lensSettings[i].Attributes["FocusPosition"].Value = iFocusPosition.ToString();
						xmlDoc.Save(configFilePath);
						_Owner.LogMessage(
							string.Format("Value update: FilterPosition = {0}, TrayType = {1}, " +
											"ApertureType = {2} and FocusPosition = {3}",
											_SelectedEmissionFilter.Position, _SelectedTrayType.Position,
											_SelectedApertureType.Position, iFocusPosition.ToString()));
						bIsFound = true;
						break;
					}
				}

				if (!bIsFound)
				{
					//build new lens settings
					XmlNode lensSettingsNode = xmlDoc.GetElementsByTagName("LensSettings").Item(0);
					XmlNode firstLensSetting = xmlDoc.GetElementsByTagName("LensSetting").Item(0);
					XmlElement newLensSetting = xmlDoc.CreateElement("LensSetting");
					newLensSetting.SetAttribute("DefaultFilterPosition", _SelectedEmissionFilter.Position.ToString());
					newLensSetting.SetAttribute("DefaultTrayType", _SelectedTrayType.Position.ToString());
					newLensSetting.SetAttribute("DefaultApertureType", _SelectedApertureType.Position.ToString());
					newLensSetting.SetAttribute("FocusPosition", iFocusPosition.ToString());
					lensSettingsNode.InsertBefore(newLensSetting, firstLensSetting);

					_Owner.LogMessage(
						string.Format("New entry added: FilterPosition = {0}, TrayType = {1}, " +
										"ApertureType = {2} and FocusPosition = {3}",
										_SelectedEmissionFilter.Position, _SelectedTrayType.Position,
										_SelectedApertureType.Position, iFocusPosition.ToString()));
				}

				// Both the matched path and the new-entry path end with a save.
				xmlDoc.Save(configFilePath);
			}
	
		}

		/// <summary>
		/// Scans Application nodes, or Channel nodes when bIsConfigRGB is true, and sets
		/// FocusPosition on every node matching the three selected positions, not only the first.
		/// The file is written only if at least one node changed, and the method returns at once
		/// when the file is absent.
		/// </summary>
		private void UpdateConfigFileFocusPosition(string strConfigFilePath, 
			int iFocusPosition, bool bIsConfigRGB = false)
		{
			if (!File.Exists(strConfigFilePath))
			{
				return;
			}
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(strConfigFilePath);

			XmlNodeList nodes = null;
			bool bIsUpdated = false;
			if (!bIsConfigRGB)
			{
				nodes = xmlDoc.GetElementsByTagName("Application");
			}
			else
			{
				nodes = xmlDoc.GetElementsByTagName("Channel");
			}

			for (int i = 0; i < nodes.Count; i++)
			{
				string strApertureType = nodes[i].Attributes["DefaultApertureType"].Value;
				string strTrayType = nodes[i].Attributes["DefaultTrayType"].Value;
				string strFilterPosition = nodes[i].Attributes["DefaultFilterPosition"].Value;
				if (_SelectedTrayType.Position == Convert.ToInt32(strTrayType)
					&& _SelectedApertureType.Position == Convert.ToInt32(strApertureType)
					&& _SelectedEmissionFilter.Position == Convert.ToInt32(strFilterPosition))
				{
					nodes[i].Attributes["FocusPosition"].Value = iFocusPosition.ToString();
					bIsUpdated = true;
				}
			}

			if (bIsUpdated)
			{
				xmlDoc.Save(strConfigFilePath);
			}
		}
		#endregion
	}




}
