/*
 * Lets the user build a flat-field correction image for one combination of emission filter,
 * lighting, aperture and tray. The option lists and default selections come from the owning
 * GelManSystemViewModel. The build command looks for an application channel with all four
 * selections to get a focus position, asks the user to confirm, and removes any existing master
 * file for that combination. It then configures a new ImageChannelSettings and moves the filter,
 * aperture and focus motors. For white LED it captures at once at the camera's minimum exposure;
 * otherwise it runs auto-exposure, whose completion handler starts the
 * FlatfieldImageCaptureCommand. IsBuildingFlatField decides whether the build or the cancel
 * command can run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Xml.Linq;
using TaskDialogInterop;
using System.Collections.ObjectModel;

using System.Windows.Threading;
using System.Threading;

using Prinetix.WPF.Framework.Patterns;
using Prinetix.Imaging;
using Prinetix.Imaging.Processing;
using Prinetix.ImagingSystem;
using Prinetix.Common.Interfaces;
using System.ComponentModel;
using System.IO;
using Prinetix.CameraLib;
using Prinetix.CommandLib;


using Microsoft.Win32;


namespace Prinetix.GelGirl.ViewModels
{
    public class BuildFlatFieldViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplies the option lists, applications, camera, dispatcher, master library and data
        /// path. Most members dereference it, so they need the owner constructor.
        /// </summary>
        private GelManSystemViewModel _Owner;
        
        #region Build Flat Field Properties

        private FilterWheelType _SelectedEmissionFilter;
        private ObservableCollection<FilterWheelType> _EmissionFilters;

        private LightingType _SelectedLightType;
        protected ObservableCollection<LightingType> _LightingTypes;

        private ApertureType _SelectedApertureType;
        private ObservableCollection<ApertureType> _ApertureTypes;

        private TrayType _SelectedTrayType;
        private ObservableCollection<TrayType> _TrayTypes;

        private bool _IsBuildingFlatField = false;
        private string _BuildFlatFieldStatus = string.Empty;

        private RelayCommand _BuildFlatFieldCommand;
        private RelayCommand _CancelFlatFieldCommand;

        #endregion Build Flat Field Properties
        #region Build Flat Field Command & Query Variables

        /// <summary>
        /// Settings for the current build run, shared by the build method, both completion handlers
        /// and the white-LED path.
        /// </summary>
        private ImageChannelSettings _ImageChannel;
        /// <summary>
        /// Captured when a build starts, then reused for the motor and lighting helper calls,
        /// including in the auto-exposure completion handler.
        /// </summary>
        private Dispatcher _Dispatcher;

        private AutoExposureCommand _AutoExposureCommand;
        private FlatfieldImageCaptureCommand _FlatfieldImageCaptureCommand;
        /// <summary>
        /// Set when the matching channel belongs to an application named "chemi" (any case).
        /// Lighting is then replaced by UV at position 2, the flag is passed to the capture
        /// command, and it is cleared after the capture completes.
        /// </summary>
        private bool _IsChemiApplication = false;
        /// <summary>
        /// True only on the white-LED path; the capture command receives it, and both capture
        /// setups and the capture completion handler reset it.
        /// </summary>
        private bool _IsFlashLED;

        #endregion Build Flat Field Command & Query Variables
        #region Public Constructor(s)

        public BuildFlatFieldViewModel(GelManSystemViewModel owner)
            : base()
        {
            _Owner = owner;
        }

        public BuildFlatFieldViewModel()
            : base()
        {
        }

        #endregion Public Constructor(s)
        #region Public Properties

        public GelManSystemViewModel Owner
        {
            get { return _Owner; }
        }

        #region Build Flat Field Properties

        public FilterWheelType SelectedEmissionFilter
        {
            get
            {
                // Defaults to the first filter option only when the getter is read with an owner
                // present. The build command checks the backing field, so a selection that no
                // binding has read still counts as missing.
                if (_SelectedEmissionFilter == null && _Owner != null)
                {
                    _SelectedEmissionFilter = _Owner.FilterWheelOptions[0];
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
            // The current choice is saved before EmissionFilters is raised, because bindings then
            // re-read the list. The filter is matched again by Position because the owner's list
            // may hold new objects. If there is no match, null is stored and the getter falls back
            // to the first option.
            FilterWheelType selected = _SelectedEmissionFilter;
            OnPropertyChanged("EmissionFilters");
            if (selected != null)
                SelectedEmissionFilter = Owner.FilterWheelOptions.FirstOrDefault(f => f.Position == selected.Position);
        }

        public ObservableCollection<FilterWheelType> EmissionFilters
        {
            get
            {
                // Every read clears the previous collection and builds a new one from the owner's
                // current options, so raising "EmissionFilters" gives bindings a fresh snapshot.
                if (_EmissionFilters != null)
                {
                    _EmissionFilters.Clear();
                    _EmissionFilters = null;
                }

                _EmissionFilters = new ObservableCollection<FilterWheelType>(Owner.FilterWheelOptions);
                return _EmissionFilters;
            }
        }

        public LightingType SelectedLightType
        {
            get
            {
                if (_SelectedLightType == null && _Owner != null)
                {
                    _SelectedLightType = _Owner.LightingTypeOptions[0];
                }

                return _SelectedLightType;
            }
            set
            {
                if (value != _SelectedLightType)
                {
                    _SelectedLightType = value;
                    OnPropertyChanged("SelectedLightType");
                }
            }
        }

        public ObservableCollection<LightingType> LightingTypes
        {
            get
            {
                if (_LightingTypes != null)
                {
                    _LightingTypes.Clear();
                    _LightingTypes = null;
                }

                _LightingTypes = new ObservableCollection<LightingType>(Owner.LightingTypeOptions);
                return _LightingTypes;
            }
        }

        public ApertureType SelectedApertureType
        {
            get
            {
                if (_SelectedApertureType == null && _Owner != null)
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
                if (_SelectedTrayType == null && _Owner != null)
                {
                    // The tray default is index 1, not 0, so the owner's tray list needs at least
                    // two entries before this getter is read.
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

        public bool IsBuildingFlatField
        {
            get { return _IsBuildingFlatField; }
            set
            {
                // Notifies only on a real change. Both CanExecute methods read this flag to switch
                // between build and cancel.
                if (_IsBuildingFlatField != value)
                {
                    _IsBuildingFlatField = value;
                    OnPropertyChanged("IsBuildingFlatField");
                }
            }
        }

        public string BuildFlatFieldStatus
        {
            get { return _BuildFlatFieldStatus; }
            set
            {
                if (_BuildFlatFieldStatus != value)
                {
                    _BuildFlatFieldStatus = value;
                    OnPropertyChanged("BuildFlatFieldStatus");
                }
            }
        }
        public ICommand BuildFlatFieldCommand
        {
            get
            {
                if (_BuildFlatFieldCommand == null)
                {
                    // Created once on first read and reused after that;
                    // CanExecuteBuildFlatFieldCommand controls whether it is enabled.
                    _BuildFlatFieldCommand = new RelayCommand(ExecuteBuildFlatFieldCommand,
                        CanExecuteBuildFlatFieldCommand);
                }

                return _BuildFlatFieldCommand;
            }
        }

        #endregion Build Flat Field Properties
        #endregion Public Properties
        #region Build Flat Field Query & Command Methods

        protected void ExecuteBuildFlatFieldCommand(object parameter)
        {

            // Uses the backing fields, so the command does nothing unless all four selections have
            // been set or defaulted through their getters.
            if (_SelectedEmissionFilter != null && _SelectedLightType != null && _SelectedApertureType != null && _SelectedTrayType != null)
            {
                int focusPosition = 0;
                bool foundCompatibleSettings = false;
                GelManApplication cApp = null;
                ImageChannelSettings imageChannel = null;
                _IsChemiApplication = false;

                // Applications named "Custom" are skipped. The search stops at the first channel
                // whose four selections match by reference. For example, if channel 0 of "Chemi"
                // matches, focusPosition comes from that channel and _IsChemiApplication becomes
                // true.
                for (int iApp = 0; iApp < _Owner.Applications.Count; iApp++)
                {

                    cApp = _Owner.Applications[iApp];

                    if (cApp.Name == "Custom")
                    {
                        // Do nothing.
                    }
                    else
                    {

                        for (int iChannel = 0; iChannel < cApp.ImageChannels.Count; iChannel++)
                        {

                            imageChannel = cApp.ImageChannels[iChannel];

                            if (_SelectedEmissionFilter == imageChannel.SelectedEmissionFilter &&
                                _SelectedLightType == imageChannel.SelectedLightType &&
                                _SelectedApertureType == imageChannel.SelectedApertureType &&
                                _SelectedTrayType == imageChannel.SelectedTrayType)
                            {
                                focusPosition = imageChannel.FocusPosition;
                                foundCompatibleSettings = true;

                                if (string.Equals(cApp.Name, "chemi", StringComparison.OrdinalIgnoreCase))
                                {
                                    _IsChemiApplication = true;
                                }

                                break;
                            }

                        }

                        // The inner break only leaves the channel loop; this break stops the
                        // search over applications.
                        if (foundCompatibleSettings)
                        {
                            break;
                        }

                    }

                }

                string message = string.Empty;
                string caption = string.Empty;

                // Without a match, the user is told and nothing is moved or deleted.
                if (!foundCompatibleSettings)
                {
                    message = "Did not find a matching application with the selected settings.\nPlease make sure an application with selected settings exist.";
                    caption = "Matching application not found...";
                    MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                message = "Please make sure the selected tray type is properly\nplaced in the system with a plain piece of white\nprinter paper on the tray.\n\nPress 'OK' button to proceed...";
                caption = "Build flat field...";
                // Cancel is the default button, so pressing Enter without choosing does not start
                // the build.
                MessageBoxResult buildResult = MessageBox.Show(message, caption, MessageBoxButton.OKCancel, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);

                if (buildResult == MessageBoxResult.Cancel)
                {
                    return;
                }

                string mastersDirectory = System.IO.Path.Combine(_Owner.CommonAppDataPath, "Masters");
                // The name is made from the four selection positions. For example, positions 1, 2,
                // 0 and 3 give Masters\Flat_1x2x0x3.tif under CommonAppDataPath.
                string flatFieldCompositeName = string.Format("Flat_{0}x{1}x{2}x{3}",
                    _SelectedEmissionFilter.Position, _SelectedLightType.Position, _SelectedApertureType.Position, _SelectedTrayType.Position);

                flatFieldCompositeName = System.IO.Path.Combine(mastersDirectory, flatFieldCompositeName + ".tif");

                if (System.IO.File.Exists(flatFieldCompositeName))
                {
                    message = "The flat-field correction image already exist for the selected settings.\nWould you like to replaced the existing flat-field correction image?\n";
                    caption = "File already exists...";
                    buildResult = MessageBox.Show(message, caption, MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

                    if (buildResult == MessageBoxResult.Cancel || buildResult == MessageBoxResult.No)
                    {
                        return;
                    }

                    // This is the same key without the "Flat_" prefix. The library entries are
                    // removed before the file is deleted, so the library no longer lists the old
                    // image.
                    string key = string.Format("{0}x{1}x{2}x{3}",
                        _SelectedEmissionFilter.Position, _SelectedLightType.Position, _SelectedApertureType.Position, _SelectedTrayType.Position);

                    _Owner.MasterLibrary.AllMasterFiles.Remove(_Owner.MasterLibrary.FlatDictionary[key]);
                    _Owner.MasterLibrary.FlatDictionary.Remove(key);

                    File.Delete(flatFieldCompositeName);
                }

                BuildFlatFieldStatus = "Building flat-field correction image...";

                Thread.Sleep(100);

                // A new channel for each run. Its Owner is taken from the selected application's
                // first channel, which therefore must exist.
                _ImageChannel = new ImageChannelSettings();
                _ImageChannel.Owner = _Owner.SelectedApplication.ImageChannels[0].Owner;

                _Dispatcher = _Owner.ImagingSystemHost.HostDispatcher;

                FilterWheelType emissionFilter = _SelectedEmissionFilter;

                LightingType lightingType = new LightingType();

                // A chemi match replaces the user's lighting with a UV lighting object at position
                // 2. The capture completion handler puts the user's choice back on the channel.
                if (_IsChemiApplication)
                {
                    lightingType.Position = 2;
                    lightingType.DisplayName = "UV";
                }
                else
                {
                    lightingType = _SelectedLightType;
                }

                ApertureType apertureType = _SelectedApertureType;

                TrayType trayType = _SelectedTrayType;

                // 1x1 binning for the flat-field capture.
                BinFactorType binFactorType = new BinFactorType();
                binFactorType.DisplayName = "1x1";
                binFactorType.HorizontalBins = 1;
                binFactorType.VerticalBins = 1;

                _ImageChannel.SelectedLightType = lightingType;
                _ImageChannel.SelectedEmissionFilter = emissionFilter;
                _ImageChannel.SelectedApertureType = apertureType;
                _ImageChannel.SelectedTrayType = trayType;
                _ImageChannel.SelectedBinFactorType = binFactorType;
                _ImageChannel.IsAutoExposure = true;

                // Filter, aperture and focus are moved before any lighting is switched on.
                ImagingSystemHelper.MoveFilterWheel(_ImageChannel, _Dispatcher);



                int aperturePosition = apertureType.MotorPosition;
                ImagingSystemHelper.MoveApertureMotorToPosition(aperturePosition, _ImageChannel, _Dispatcher);
                ImagingSystemHelper.MoveFocusMotorToPosition(focusPosition, _ImageChannel, _Dispatcher);

                // White LED is recognised by display name, in any case. Chemi runs always use
                // "UV", so they never take this path. This path skips switching on the lighting
                // and auto-exposure, and it sets the building flag before the capture starts so
                // cancel is available.
                if (lightingType.DisplayName.Equals("white led", StringComparison.OrdinalIgnoreCase))
                {
                    _ImageChannel.IsAutoExposure = false;
                    IsBuildingFlatField = true;
                    CreateWhiteLEDFlatImage();

                    return;
                }
                else
                {
                    ImagingSystemHelper.TurnOnSystemLighting(_ImageChannel, _Dispatcher);
                }


                List<ImageChannelSettings> imageChannels = new List<ImageChannelSettings>();
                imageChannels.Add(_ImageChannel);

                _Owner.LogMessage("Start building flat-field correction image...");
                _Owner.LogMessage(string.Format("Emission Filter: {0}\n", _SelectedEmissionFilter.DisplayName));
                _Owner.LogMessage(string.Format("\nLighting Type: {0}", _SelectedLightType.DisplayName));
                _Owner.LogMessage(string.Format("Aperture Type: {0}", _SelectedApertureType.DisplayName));
                _Owner.LogMessage(string.Format("\nTray Type: {0}", _SelectedTrayType.DisplayName));

                // Auto-exposure takes a list of channels; here the list holds only this run's
                // channel.
                _AutoExposureCommand = new AutoExposureCommand(_Owner.ImagingSystemHost.HostDispatcher, _Owner.Camera, imageChannels);
                // The handler is attached before the command is queued, so its completion is
                // always seen.
                _AutoExposureCommand.Completed += _AutoExposureCommand_Completed;
                _Owner.ExecuteCommand(_AutoExposureCommand);

                // Set after queuing. This disables the build command and enables cancel until a
                // completion handler or cancel clears it.
                IsBuildingFlatField = true;
            }
        }

        protected bool CanExecuteBuildFlatFieldCommand(object parameter)
        {
            bool retVal = false;

            if (_SelectedEmissionFilter != null && _SelectedLightType != null && _SelectedApertureType != null && _SelectedTrayType != null &&
                _IsBuildingFlatField == false)
            {
                retVal = true;
            }

            return retVal;
        }

        #endregion Build Flat Field Query & Commands Methods

        #region Cancel Flat Field Commands
        public ICommand CancelFlatFieldCommand
        {
            get
            {
                if (_CancelFlatFieldCommand == null)
                {
                    _CancelFlatFieldCommand = new RelayCommand(ExecuteCancelFlatFieldCommand,
                        CanExecuteCancelFlatFieldCommand);
                }

                return _CancelFlatFieldCommand;
            }
        }

        #endregion Cancel Flat Field Commands
        #region Cancel Flat Field Query & Command Methods

        protected void ExecuteCancelFlatFieldCommand(object parameter)
        {
            // Clearing the flag first re-enables the build command. The handlers are detached
            // before Stop, so a stopped auto-exposure cannot start a capture and a stopped capture
            // cannot reload the library.
            IsBuildingFlatField = false;

            if (_AutoExposureCommand != null)
            {
                _AutoExposureCommand.Completed -= _AutoExposureCommand_Completed;
                _AutoExposureCommand.Stop();
                _AutoExposureCommand = null;
            }

            if (_FlatfieldImageCaptureCommand != null)
            {
                _FlatfieldImageCaptureCommand.Completed -= new CommandCompletedHandler(FlatfieldImageCaptureCommand_Completed);
                _FlatfieldImageCaptureCommand.Stop();
                _FlatfieldImageCaptureCommand = null;
            }

            BuildFlatFieldStatus = "Build flat-field correction image cancelled...";
        }

        protected bool CanExecuteCancelFlatFieldCommand(object parameter)
        {
            return _IsBuildingFlatField;
        }

        #endregion Cancel Flat Field Query & Command Methods

        #region Auto Exposure Command Event Handler


        /// <summary>
        /// Only a successful run chains to capture. The lights are turned off on every outcome,
        /// including just after the capture is queued. Error and cancel paths end the build
        /// here.
        /// </summary>
        private void _AutoExposureCommand_Completed(BaseCommand sender, ExecutionState execState)
        {
            // Errors are checked first, so a run that has an error shows the message even if it
            // was also cancelled. The final branch is the successful case.
            if (execState.Error != null)
            {
                IsBuildingFlatField = false;
                MessageBox.Show(execState.Error.Message, "Auto-Exposure Error...");
            }
            else if (execState.Status == ExecutionState.ExecutionStatus.Cancelled)
            {
                IsBuildingFlatField = false;
                BuildFlatFieldStatus = "Build flat-field correction image cancelled...";
            }
            else if (execState.Error == null)
            {
                 Owner.ImagingSystemHost.InvokeOnUI( () =>
                 { 
                     // Exposure time is read from the first channel of the command that raised the
                     // event, for logging.
                     AutoExposureCommand autoExposureCommand = sender as AutoExposureCommand;

                     var exposureTime = autoExposureCommand.ImageChannels[0].ExposureTime;

                     _Owner.LogMessage(string.Format("\nAuto-Exposure Time: {0}", exposureTime));

                     // The capture that follows uses the fixed exposure found by auto-exposure,
                     // not a new auto-exposure; the flash flag stays off on this path.
                     _ImageChannel.IsAutoExposure = false;
                     _IsFlashLED = false;

                     BuildFlatFieldStatus = "Building flat-field correction image...";

                     string mastersPath = System.IO.Path.Combine(_Owner.CommonAppDataPath, "Masters");

                     // Capture settings are the same channel, the masters folder and the chemi
                     // flag from the matched application.
                     _FlatfieldImageCaptureCommand = new FlatfieldImageCaptureCommand(_Owner.ImagingSystemHost.HostDispatcher, _Owner.Camera, _ImageChannel, mastersPath, _IsChemiApplication, _IsFlashLED);
                     _FlatfieldImageCaptureCommand.Completed += new CommandCompletedHandler(FlatfieldImageCaptureCommand_Completed);

                     _Owner.ExecuteCommand(_FlatfieldImageCaptureCommand);
                } );
            }

            ImagingSystemHelper.TurnOffAllSystemLighting(_ImageChannel, _Dispatcher);

            // Detaching, stopping and clearing the command means this handler runs once per build
            // and cancel finds no old command to stop.
            if (_AutoExposureCommand != null)
            {
                _AutoExposureCommand.Completed -= _AutoExposureCommand_Completed;
                _AutoExposureCommand.Stop();
                _AutoExposureCommand = null;
            }
        }

        #endregion Auto Exposure Command Event Handler
        #region Flatfield Image Capture Command Event Handler

        private void FlatfieldImageCaptureCommand_Completed(BaseCommand sender, ExecutionState execState)
        {
            // Runs for every outcome, so the build command is enabled again even after an error.
            IsBuildingFlatField = false;
            _IsFlashLED = false;

            if (execState.Error != null)
            {
                MessageBox.Show(execState.Error.Message, "Build flat-field correction image error...");
            }
            else if (execState.Status == ExecutionState.ExecutionStatus.Cancelled)
            {
                BuildFlatFieldStatus = "Build flat-field corrrection image cancelled...";
            }
            else if (execState.Error == null)
            {
                // On success, the master library is reloaded on the UI thread, so the new file
                // appears in the collections the overwrite path removes entries from.
                Owner.ImagingSystemHost.InvokeOnUI( () =>

                { 
                _Owner.MasterLibrary.LoadLibraryInfo();
                BuildFlatFieldStatus = "Build flat-field corrrection image completed...";
                });
            }
            ImagingSystemHelper.TurnOffAllSystemLighting(_Owner, _Owner.ImagingSystemHost.HostDispatcher);

            // Puts the user's lighting back in place of the UV substitute made for chemi, so the
            // channel matches the selection again.
            if (_IsChemiApplication)
            {
                _ImageChannel.SelectedLightType = _SelectedLightType;
                _IsChemiApplication = false;
            }

            // Same detach, stop and clear pattern as for auto-exposure, so cancel afterwards does
            // nothing to a finished capture.
            if (_FlatfieldImageCaptureCommand != null)
            {
                _FlatfieldImageCaptureCommand.Completed -= FlatfieldImageCaptureCommand_Completed;
                _FlatfieldImageCaptureCommand.Stop();
                _FlatfieldImageCaptureCommand = null;
            }
        }
        #endregion Flatfield Image Capture Command Event Handler

        #region WhiteLED Related Methods

        private void CreateWhiteLEDFlatImage()
        {
            _IsFlashLED = true;

            // White LED uses no auto-exposure. Both the channel and the camera are set to the
            // camera's minimum exposure before the capture is created.
            _ImageChannel.ExposureTime = _Owner.Camera.MinExposureTime;
            _Owner.Camera.ExposureTime = _Owner.Camera.MinExposureTime;

            _Owner.LogMessage(string.Format("\nExposure Time: {0}", _Owner.Camera.ExposureTime));

            BuildFlatFieldStatus = "Building flat-field correction image...";

            string mastersPath = System.IO.Path.Combine(_Owner.CommonAppDataPath, "Masters");

            _FlatfieldImageCaptureCommand = new FlatfieldImageCaptureCommand(_Owner.ImagingSystemHost.HostDispatcher, _Owner.Camera, _ImageChannel, mastersPath, _IsChemiApplication, _IsFlashLED);

            // Completion goes through the same handler as the auto-exposure path, which resets the
            // flash flag and the building state.
            _FlatfieldImageCaptureCommand.Completed += new CommandCompletedHandler(FlatfieldImageCaptureCommand_Completed);

            _Owner.ExecuteCommand(_FlatfieldImageCaptureCommand);
        }

        #endregion WhiteLED Related Methods
    }
}
