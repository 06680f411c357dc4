/*
 * Drives the capture screen of a gel imaging station as a WPF view model. It exposes bindable
 * state for zoom, progress, status and display toggles, plus lazily built RelayCommands that the
 * view invokes. A capture starts in ExecuteCaptureImageCommand, which builds an
 * ImageCaptureCommand, hands it to the owner to execute, and starts a one-second timer that turns
 * elapsed time into a progress percentage. The completion callbacks move themselves onto the host
 * dispatcher thread, stamp display settings and names onto each image, and push the images into
 * the SELVEZA gallery; for marker applications they chain a second MarkerCaptureCommand before the
 * gallery is shown. Live mode runs a LiveImageCommand whose frames are rendered into ImageSource
 * and can pulse a white LED each time the shutter opens, and most state is shared with the owning
 * GelManSystemViewModel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;

using Prinetix.CameraLib;
using Prinetix.CommandLib;
using Prinetix.Common.Interfaces;
using Prinetix.ImagingSystem;
using Prinetix.WPF.Framework;
using Prinetix.WPF.Framework.Patterns;

using Prinetix.Imaging.Processing;

using SELVEZA.Image;

using System.Diagnostics;

namespace Prinetix.GelGirl.ViewModels
{
    public class DarkRoomViewModel : ViewModelBase
    {
        /// <summary>
        /// Renders an IImage together with an AcquireState into a System.Drawing.Bitmap; the same
        /// instance is reused for every live frame and every intermediate multi-frame preview.
        /// </summary>
        private UpdateImage updateImage = new UpdateImage();

        /// <summary>
        /// Set once in the constructor and then used throughout without null checks; the only guard
        /// against null is at the top of ExecuteCaptureImageCommand.
        /// </summary>
        private GelManSystemViewModel _Owner;

        private string _UserName = "";

        // File View
        private System.Drawing.Bitmap _SELVEZACapturedImageFileVM;

        // Image Display
        private double _ZoomLevel = 0.28;
        /// <summary>
        /// The default lower zoom bound equals the initial ZoomLevel of 0.28. Both bounds have
        /// plain setters with no change notification, and the ZoomLevel setter does not clamp to
        /// them.
        /// </summary>
        private double _minimumZoom = 0.28;
        private double _maximumZoom = 10.0;
        /// <summary>
        /// Typed in by the user and compared with a fixed string in
        /// ExecuteShowFilterWheelControlCommand.
        /// </summary>
        private string _SupportPassword;
        private bool _ShowGrid;

        private int _WindowHeight;
        private int _WindowWidth;

        /// <summary>
        /// Backing field for ImageSource. Some paths clear it directly, which skips the
        /// PropertyChanged event that the setter would raise.
        /// </summary>
        private BitmapSource imageSource;
        /// <summary>
        /// The image currently held for display: the latest live frame, the latest multi-frame
        /// preview, or a simulation sample that is being loaded before it goes to the gallery.
        /// </summary>
        private IImage _iImage;
        private double _ProgressBarBorderHeight;

        /// <summary>
        /// Display toggles for captured images. They are ORed with the application's own flags when
        /// each image's AcquireState is built, applied directly to live frames, and copied into a
        /// custom application when one is saved.
        /// </summary>
        private bool _IsSaturated;
        private bool _IsNegative;
        private bool _IsAutoContrast;

        /// <summary>
        /// Copied from the application's MarkersAllowed when a capture starts; when it is set, a
        /// successful capture is followed by a marker capture.
        /// </summary>
        private bool markerImage = false;

        /// <summary>
        /// Last bitmap produced by updateImage. It is disposed before each replacement so the
        /// unmanaged memory behind it is released.
        /// </summary>
        private System.Drawing.Bitmap _bitmapImage;

        // Status
        private string _Status = "Ready";
        /// <summary>
        /// True from the start of a capture until that capture, or the marker capture chained after
        /// it, completes. The simulation branch of the progress timer only runs while it is set.
        /// </summary>
        private bool _IsCapturingImage = false;
        private bool _IsAutoExposing = false;
        private bool _IsDoorOpen = false;
        private bool _bIsWhiteLightOn = false;
        
        /// <summary>
        /// Width and height of the first image from the main capture. CaptureMarkerImage stores
        /// them so that MarkerCaptureCommand_Completed can resize marker images to the same size.
        /// </summary>
        private int _chemiWidth = 0;
        private int _chemiHeight = 0;

        // Progress Bar
        private string _EstimatedTimeRemaining = "";
        /// <summary>
        /// Progress in percent as computed by the timer; it is reset to 0 when a capture starts and
        /// set to 100 on completion.
        /// </summary>
        private double _PercentComplete = 0.0;
        /// <summary>
        /// Ticks once per second while a capture or a marker capture runs. It is started after the
        /// command is handed over and stopped first thing in each completion handler.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();

        // System View
        private DateTime _LiveModeStartTime;
        /// <summary>
        /// Backing field for ExposureType, which is also exposed as a string through
        /// SelectedExposureType.
        /// </summary>
        private GelManExposureType _GelManExposureType;
        private bool _EnableLiveMode;

        // Exposure Command
        private ImageCaptureCommand _ImageCaptureCommand;
        private MarkerCaptureCommand _MarkerCaptureCommand;
        private LiveImageCommand _LiveImageCommand;

        // Commands
        private RelayCommand _ShowFilterWheelControlCommand = null;
        private RelayCommand _ShowSupportControlCommand = null;
        private RelayCommand _CaptureImageCommand = null;
        private RelayCommand _StopCaptureImageCommand = null;
        private RelayCommand _DisplayExposureEditCommand = null;
        private RelayCommand _CloseExposureEditCommand = null;
        private RelayCommand _NumFrameIncrementCommand = null;
        private RelayCommand _NumFrameDecrementCommand = null;
        private RelayCommand _LeftImageSelectionCommand = null;
        private RelayCommand _RightImageSelectionCommand = null;
        private RelayCommand _DecrementExposureTimeCommand = null;
        private RelayCommand _IncrementExposureTimeCommand = null;

        private bool _ShowExposureEditPanel = false;
        private double _BasicViewerWidth;
        private double _BasicViewerHeight;
        /// <summary>
        /// Zoom state for the basic image viewer. While IsZoomFit is set, the ImageSource getter
        /// overwrites the factor and the minimum with a fit-to-window value.
        /// </summary>
        private double _BasicViewerZoomFactor = 1.0;
        private double _BasicViewerMinimumZoom = 1.0;
        private double _BasicViewerMaximumZoom = 10.0;
        private bool _IsZoomFit = false;
        /// <summary>
        /// The set counters go up by one for each completed Cumulative or Multiple capture and form
        /// the first number of the file name suffix. The per-image indexes are reset to 1 when a
        /// capture starts and form the second number.
        /// </summary>
        private int _CumulativeSetIndex = 0;
        private int _MultipleSetIndex = 0;
        private int _CumulativeIndex = 1;
        private int _MultipleIndex = 1;

        /// <summary>
        /// Read-only access to the system view model that owns the camera, the gallery, the
        /// selected application and the mode flags.
        /// </summary>
        public GelManSystemViewModel Owner
        {
            get { return _Owner; }
        }

        public GelManExposureType ExposureType
        {
            get { return _GelManExposureType; }
            set
            {
                // Also raises SelectedExposureType, because that property returns the same value
                // as a string.
                if (_GelManExposureType != value)
                {
                    _GelManExposureType = value;
                    OnPropertyChanged("ExposureType");
                    OnPropertyChanged("SelectedExposureType");
                }
            }
        }

        /// <summary>
        /// Built fresh from the enum names on every read; Enum.GetNames returns the names ordered
        /// by their underlying values.
        /// </summary>
        public List<String> ExposureTypeOptions
        {
            get 
            {
                return new List<String>(Enum.GetNames(typeof(GelManExposureType)));
            }
        }

        public String SelectedExposureType
        {
            get
            {
                return ExposureType.ToString();
            }
            set
            {
                GelManExposureType exposureType;

                // A string that does not parse is ignored and the current type is kept. TryParse
                // matches case exactly here and also accepts numeric strings such as "1".
                if(Enum.TryParse<GelManExposureType>(value, out exposureType))
                {
                    ExposureType = exposureType;
                }
            }
        }

        public System.Drawing.Bitmap SELVEZACapturedImageFile
        {
            get
            {
                return _SELVEZACapturedImageFileVM; 
            }
            set
            {
                if (_SELVEZACapturedImageFileVM != value)
                {
                    _SELVEZACapturedImageFileVM = value;
                    // This raises "CapturedImageFile", not the property's own name, so bindings to
                    // SELVEZACapturedImageFile are not notified.
                    OnPropertyChanged("CapturedImageFile");
                }
            }
        }

        public string UserName
        {
            get { return _UserName; }
            set
            {   
                // A null value falls back to the current user's full name from the owner's
                // settings; the change event is raised in both cases.
                if(value != null)
                {
                    _UserName = value;
                }
                else
                {
                    _UserName = _Owner.UserSettings.CurrentUser.FullName;
                }

                OnPropertyChanged("UserName");
            }
        }

        public string SupportPassword
        {
            get { return _SupportPassword; }
            set
            {
                // A null value is ignored and the previous password is kept, but PropertyChanged
                // is still raised.
                if (value != null)
                {
                    _SupportPassword = value;
                }

                OnPropertyChanged("SupportPassword");
            }
        }

        public bool ShowGrid
        {
            get { return _ShowGrid; }
            set 
            { 
                _ShowGrid = value;

                OnPropertyChanged("ShowGrid");
                // Also raises ImageSource so the view reads the image again, which runs the
                // ImageSource getter and its zoom-fit logic.
                OnPropertyChanged("ImageSource");
            }
        }

        /// <summary>
        /// The value is stored as given, even if it lies outside MinimumZoom and MaximumZoom.
        /// </summary>
        public double ZoomLevel
        {
            get { return _ZoomLevel; }
            set
            {
                if (_ZoomLevel != value)
                {
                    _ZoomLevel = value;

                    OnPropertyChanged("ZoomLevel");
                }
            }
        }

        public double MinimumZoom
        {
            get { return _minimumZoom; }
            set { _minimumZoom = value; }
        }

        public double MaximumZoom
        {
            get { return _maximumZoom; }
            set { _maximumZoom = value; }
        }

        public string Status
        {
            get { return _Status; }
            set
            {
                _Status = value;
                OnPropertyChanged("Status");
            }
        }

        public string EstimatedTimeRemaining
        {
            get { return _EstimatedTimeRemaining; }
            set
            {
                _EstimatedTimeRemaining = value;
                OnPropertyChanged("EstimatedTimeRemaining");
            }
        }

        public int WindowWidth
        {
            get { return this._WindowWidth; }
            set
            {
                if (_WindowWidth != value)
                {
                    _WindowWidth = value;
                }
            }
        }
        public int WindowHeight
        {
            get { return this._WindowHeight; }
            set
            {
                if (_WindowHeight != value)
                {
                    _WindowHeight = value;
                }
            }
        }

        /// <summary>
        /// The viewer size is pushed in without change notification and is read by the ImageSource
        /// getter to compute a fit-to-window zoom.
        /// </summary>
        public double BasicViewerWidth
        {
            get { return _BasicViewerWidth; }
            set
            {
                if (_BasicViewerWidth != value)
                {
                    _BasicViewerWidth = value;
                }
            }
        }

        public double BasicViewerHeight
        {
            get { return _BasicViewerHeight; }
            set
            {
                if (_BasicViewerHeight != value)
                {
                    _BasicViewerHeight = value;
                }
            }
        }

        public double BasicViewerZoomFactor
        {
            get { return _BasicViewerZoomFactor; }
            set
            {
                if (_BasicViewerZoomFactor != value)
                {
                    _BasicViewerZoomFactor = value;
                    OnPropertyChanged("BasicViewerZoomFactor");
                }
            }
        }

        public double BasicViewerMinimumZoom
        {
            get { return _BasicViewerMinimumZoom; }
            set { _BasicViewerMinimumZoom = value; }
        }

        public double BasicViewerMaximumZoom
        {
            get { return _BasicViewerMaximumZoom; }
            set { _BasicViewerMaximumZoom = value; }
        }
        /// <summary>
        /// Stored without notification. While it is true, the ImageSource getter recomputes a fit
        /// zoom on every read; it is set to true when live mode starts and before each multi-frame
        /// preview.
        /// </summary>
        public bool IsZoomFit
        {
            get { return _IsZoomFit; }
            set 
            { 
                if (_IsZoomFit != value)
                {
                    _IsZoomFit = value;
                }
            }
        }

        /// <summary>
        /// Subtracted from the viewer height when the height ratio decides the fit zoom.
        /// </summary>
        public double ProgressBarBorderHeight
        {
            get { return this._ProgressBarBorderHeight; }
            set { this._ProgressBarBorderHeight = value; }
        }


        /// <summary>
        /// Plain stored flags with no change notification. They are read when an AcquireState is
        /// built and when a custom application is saved.
        /// </summary>
        public bool IsNegative
        {
            get
            {
                return _IsNegative;
            }
            set
            {
                _IsNegative = value;
            }
        }

        public bool IsSaturated
        {
            get
            {
                return _IsSaturated;
            }
            set
            {
                _IsSaturated = value;
            }
        }

        public bool IsAutoContrast
        {
            get
            {
                return _IsAutoContrast;
            }
            set
            {
                _IsAutoContrast = value;
            }
        }

        /// <summary>
        /// Besides returning the image, the getter recomputes the basic viewer zoom whenever fit
        /// mode is on in the basic viewer. It writes the zoom fields directly, so no zoom change
        /// event fires.
        /// </summary>
        public BitmapSource ImageSource
        {
            get
            {
                if (imageSource != null && Owner.GelManMode == GelManMode.BasicImageViewer)
                {
                    if (IsZoomFit == true)
                    {
                        // The fit zoom uses the width ratio unless the height ratio is smaller.
                        // Example: viewer 800×600, image 2000×1600, border 40. The width ratio is
                        // 0.4 and the height ratio 0.375 is smaller, so the zoom becomes (600 −
                        // 40) / 1600 = 0.35.
                        _BasicViewerMinimumZoom = BasicViewerWidth/imageSource.Width;

                        if ((BasicViewerHeight / imageSource.Height) < _BasicViewerMinimumZoom)
                        {
                           // The progress bar border is subtracted only in this height-limited
                           // branch, not in the width-based result.
                           _BasicViewerMinimumZoom = (BasicViewerHeight - ProgressBarBorderHeight)/imageSource.Height;
                        }

                        _BasicViewerZoomFactor = _BasicViewerMinimumZoom;   
                    }
                }

                return imageSource;
            }
            set
            {
                // Assigning the same reference again is skipped, so no PropertyChanged is raised
                // for it.
                if (imageSource == value) return;
                imageSource = value;
                this.OnPropertyChanged("ImageSource");
            }
        }

        public IImage IImage
        {
            get
            {
                return _iImage;
            }
            set
            {
                // Assigning the same reference is a no-op; this property raises no change event in
                // either case.
                if (_iImage == value)
                {
                    return;
                }
                _iImage = value;
            }
        }

        public bool IsCapturingImage
        {
            get
            {
                return _IsCapturingImage;
            }
            set
            {
                if (_IsCapturingImage != value)
                {
                    _IsCapturingImage = value;
                    // Only a real change raises the event, so repeated writes of the same value do
                    // not refresh bindings.
                    OnPropertyChanged("IsCapturingImage");
                }
            }
        }

        /// <summary>
        /// Set at capture start when any channel uses auto exposure and cleared on completion; no
        /// change event is raised.
        /// </summary>
        public bool IsAutoExposing
        {
            get { return _IsAutoExposing; }            
            set 
            {
                if (_IsAutoExposing != value)
                {
                    _IsAutoExposing = value;
                }
            }
        }

        public bool IsDoorOpen
        {
            get { return _IsDoorOpen; }
            private set
            {
                if (_IsDoorOpen != value)
                {
                    _IsDoorOpen = value;
                    OnPropertyChanged("IsDoorOpen");
                }
            }
        }

        public double PercentComplete
        {
            get
            {
                return _PercentComplete;
            }
            set
            {
                if (_PercentComplete != value)
                {
                    _PercentComplete = value;
                    OnPropertyChanged("PercentComplete");
                }
            }
        }

        public bool IsWhiteLightOn
        {
            get { return this._bIsWhiteLightOn; }
            private set
            {
                if (_bIsWhiteLightOn != value)
                {
                    _bIsWhiteLightOn = value;
                }
            }
        }

        /// <summary>
        /// Toggled by DisplayExposureEditCommand and closed by capture start and by
        /// CloseExposureEditCommand. Every set raises notification, even when the value is
        /// unchanged.
        /// </summary>
        public bool ShowExposureEditPanel
        {
            get
            {
                return _ShowExposureEditPanel;
            }
            set
            {
                _ShowExposureEditPanel = value;

                OnPropertyChanged("ShowExposureEditPanel");
            }
        }
        /// <summary>
        /// Turning live mode on or off here updates the owner's live flag, the grid and the
        /// image-processing limits, and starts or stops the live command through Owner.DarkRoom.
        /// The setter only acts when the value actually changes.
        /// </summary>
        public bool EnableLiveMode
        {
            get { return this._EnableLiveMode; }
            set
            {
                if (_EnableLiveMode != value)
                {
                    _EnableLiveMode = value;
                    Owner.IsLiveMode = value;
                    // The grid is shown exactly while live mode is on.
                    Owner.DarkRoom.ShowGrid = Owner.IsLiveMode;

                    if (Owner.IsLiveMode)
                    {
                        Owner.DarkRoom.TurnOnLiveMode();
                    }
                    else
                    {
                        Owner.DarkRoom.TurnOffLiveMode();
                    }

                    // If LiveMode is set to TRUE or FALSE, this tell
                    // ImageProcessing to set it's max width and height
                    // var's based on this value
                    Owner.ImageProcessing.IsLiveEnabled = Owner.IsLiveMode;
                }
            }
        }

        /// <summary>
        /// Incremented in the completion handlers and read into the file name suffix; no change
        /// event is raised.
        /// </summary>
        public int CumulativeSetIndex
        {
            get { return this._CumulativeSetIndex; }
            set
            {
                if (_CumulativeSetIndex != value)
                {
                    _CumulativeSetIndex = value;
                }
            }
        }

        public int MultipleSetIndex
        {
            get { return this._MultipleSetIndex; }
            set
            {
                if (_MultipleSetIndex != value)
                {
                    _MultipleSetIndex = value;
                }
            }
        }

        #region Commands

        /// <summary>
        /// Click counter for the hidden three-click sequence in ExecuteShowSupportControlCommand. A
        /// value of -1 means idle, 0 and 1 count the clicks already made, and a third click within
        /// maxMilliSec of the first reveals the filter wheel.
        /// </summary>
        int filterWheelBtnClickCount = -1;
        /// <summary>
        /// Millisecond timestamp of the first click in the current sequence.
        /// </summary>
        long startMilliSecForFilterWheel;
        /// <summary>
        /// Ten-second window, in milliseconds, for completing the click sequence.
        /// </summary>
        long maxMilliSec = 10000;

        /// <summary>
        /// When true, each shutter opening pulses the white LED through Camera_ShutterOpened.
        /// TurnOnLiveMode and WhiteLEDBlinkEnable write this field directly, so they raise no
        /// change event.
        /// </summary>
        bool _IsLEDBlinkEnabled = true;
        public bool IsLEDBlinkEnabled
        {
            get { return _IsLEDBlinkEnabled; }
            set 
            {
                if (_IsLEDBlinkEnabled != value)
                {
                    _IsLEDBlinkEnabled = value;
                    OnPropertyChanged("IsLEDBlinkEnabled");
                }
            }
        }

        /// <summary>
        /// Visibility flags for the support password entry and the filter wheel panel; every set
        /// raises notification.
        /// </summary>
        bool _ShowSupportPassword = false;
        public bool ShowSupportPassword
        {
            get { return _ShowSupportPassword; }
            set
            {
                _ShowSupportPassword = value;

                OnPropertyChanged("ShowSupportPassword");
            }
        }

        bool _ShowFilterWheel = false;
        public bool ShowFilterWheel
        {
            get { return _ShowFilterWheel; }
            set
            {
                _ShowFilterWheel = value;

                OnPropertyChanged("ShowFilterWheel");
            }
        }

        /// <summary>
        /// Each command property creates its RelayCommand on first read and caches it, so the view
        /// always binds to the same instance.
        /// </summary>
        public ICommand ShowFilterWheelControlCommand
        {
            get
            {
                if (_ShowFilterWheelControlCommand == null)
                {
                    _ShowFilterWheelControlCommand = new RelayCommand(param => this.ExecuteShowFilterWheelControlCommand(param),
                                                      param => this.CanExecuteShowFilterWheelControlCommand(param));
                }
                return _ShowFilterWheelControlCommand;
            }
        }

        public ICommand ShowSupportControlCommand
        {
            get
            {
                if (_ShowSupportControlCommand == null)
                {
                    _ShowSupportControlCommand = new RelayCommand(param => this.ExecuteShowSupportControlCommand(param),
                                                      param => this.CanExecuteShowSupportControlCommand(param));
                }
                return _ShowSupportControlCommand;
            }
        }

        public ICommand CaptureImageCommand
        {
            get
            {
                if (_CaptureImageCommand == null)
                {
                    _CaptureImageCommand = new RelayCommand(param => this.ExecuteCaptureImageCommand(param),
                                                      param => this.CanExecuteCaptureImageCommand(param));
                }
                return _CaptureImageCommand;
            }
        }

        public ICommand StopCaptureImageCommand
        {
            get
            {
                if (_StopCaptureImageCommand == null)
                {
                    _StopCaptureImageCommand = new RelayCommand(param => this.ExecuteStopCaptureImageCommand(param),
                                                      param => this.CanExecuteStopCaptureImageCommand(param));
                }
                return _StopCaptureImageCommand;
            }
        }

        private RelayCommand _saveCustomAppCmd = null;
        /// <summary>
        /// Enabled only while the owner reports IsCustomApp, through CanExecuteCustomAppCommand.
        /// </summary>
        public ICommand SaveCustomAppCommand
        {
            get
            {
                if (_saveCustomAppCmd == null)
                {
                    _saveCustomAppCmd = new RelayCommand(param => this.ExecuteSaveCustomAppCommand(param),
                                                      param => this.CanExecuteCustomAppCommand(param));
                }
                return _saveCustomAppCmd;
            }
        }

        /// <summary>
        /// Saves the selected application, together with the current display toggles, as a new
        /// named custom application and selects it. A validation message ends the save before
        /// anything is changed.
        /// </summary>
        private void ExecuteSaveCustomAppCommand(object parameter)
        {
            if (String.IsNullOrEmpty(_Owner.CustomAppName))
            {
                MessageBox.Show("Application name cannot be empty!", "Empty application name", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            foreach (GelManApplication existingApp in _Owner.Applications)
            {
                // The name comparison ignores case, so names differing only in letter case count
                // as duplicates.
                if (String.Equals(existingApp.Name, Owner.CustomAppName, StringComparison.OrdinalIgnoreCase))
                {
                    String message = String.Format("Application name ({0}) already exists.\nPlease enter a different name.", _Owner.CustomAppName);
                    MessageBox.Show(message, "Duplicate application name...");
                    return;
                }
            }
            // Works on a clone so the selected application itself is left unchanged.
            GelManApplication customApp = (GelManApplication)_Owner.SelectedApplication.Clone();

            // need to update the focus position; we might be able to do this earlier on when we select the STANDARD Application
            // we would just need to use the same position that is set for DEFAULT
            for (int i = 0; i < customApp.ImageChannels.Count; ++i )
            {
                // For each channel, the first lens option whose default filter position, aperture
                // type and tray type all match the channel's selections supplies the focus
                // position. A channel with no match keeps the focus value it was cloned with.
                ImageChannelSettings channel = customApp.ImageChannels[i];
                foreach(LensSettingType lensOption in _Owner.LensSettingTypeOptions)
                {
                    if ((channel.SelectedEmissionFilter.Position == lensOption.DefaultFilterPosition) &&
                        (channel.SelectedApertureType.Position == lensOption.DefaultApertureType) &&
                        (channel.SelectedTrayType.Position == lensOption.DefaultTrayType))
                    {
                        channel.FocusPosition = lensOption.FocusPosition;
                        break;
                    }
                }
            }
            // The current DarkRoom toggles are stored with the new application, and the completion
            // handlers later apply them to images captured with it.
            customApp.ShowSaturation = IsSaturated;
            customApp.NegateImage = IsNegative;
            customApp.AutoContrastImage = IsAutoContrast;
            String customAppName = _Owner.CustomAppName;
            customApp.Name = customAppName;
            
            // Cleared before the entry is created, which also disables SaveCustomAppCommand
            // through CanExecuteCustomAppCommand.
            _Owner.IsCustomApp = false; // to be safe, put this here

            // RGB applications go through the owner's multi-channel entry creation; all other
            // applications use the single-channel one.
            if (customApp.IsCaptureModeRGB)
            {
                _Owner.CreateMultiChannelCustomAppEntry(customApp);
            }
            else
            {
                _Owner.CreateCustomAppEntry(customApp);
            }
            _Owner.CustomAppList.Add(customAppName);
            _Owner.UserCustomAppList.Add(customAppName);
            // True after the Add just above, since the user list then has at least one entry.
            _Owner.HasCustomApplication = (Owner.UserCustomAppList.Count > 0);
            _Owner.Applications.Add(customApp);

            // Rebuilds the collection ordered by the applications' default comparer and assigns it
            // as a new instance. Bindings to Applications therefore see a replaced collection
            // rather than a moved item.
            ObservableCollection<GelManApplication> temp = new ObservableCollection<GelManApplication>(from i in _Owner.Applications orderby i select i);
            _Owner.Applications = temp;

            // Finds the new application by name in the sorted collection and selects it. This is
            // the object added above, because sorting keeps the same references.
            foreach (GelManApplication app in _Owner.Applications)
            {
                if (StringComparer.OrdinalIgnoreCase.Equals(app.Name, customAppName))
                {
                    _Owner.SelectedApplication = app;
                    break;
                }
            }
        }

        private bool CanExecuteCustomAppCommand(object parameter)
        {
            return _Owner.IsCustomApp;
        }

        public ICommand DisplayExposureEditCommand
        {
            get
            {
                if (_DisplayExposureEditCommand == null)
                {
                    _DisplayExposureEditCommand = new RelayCommand(param => this.ExecuteDisplayExposureEditCommand(param),
                                                      param => this.CanExecuteDisplayExposureEditCommand(param));
                }
                return _DisplayExposureEditCommand;
            }
        }

        public ICommand CloseExposureEditCommand
        {
            get
            {
                if (_CloseExposureEditCommand == null)
                {
                    _CloseExposureEditCommand = new RelayCommand(param => this.ExecuteCloseExposureEditCommand(param));
                }
                return _CloseExposureEditCommand;
            }
        }
        public ICommand NumFrameIncrementCommand
        {
            get
            {
                if (_NumFrameIncrementCommand == null)
                {
                    _NumFrameIncrementCommand = new RelayCommand(param => this.ExecuteNumFrameIncrementCommand(param),
                                                      param => this.CanExecuteNumFrameIncrementCommand(param));
                }
                return _NumFrameIncrementCommand;
            }
        }
        public ICommand NumFrameDecrementCommand
        {
            get
            {
                if (_NumFrameDecrementCommand == null)
                {
                    _NumFrameDecrementCommand = new RelayCommand(param => this.ExecuteNumFrameDecrementCommand(param),
                                                      param => this.CanExecuteNumFrameDecrementCommand(param));
                }
                return _NumFrameDecrementCommand;
            }
        }
        public ICommand LeftImageSelectionCommand
        {
            get
            {
                if (_LeftImageSelectionCommand == null)
                {
                    _LeftImageSelectionCommand = new RelayCommand(param => this.ExecuteLeftImageSelectionCommand(param),
                                                      param => this.CanExecuteLeftImageSelectionCommand(param));
                }
                return _LeftImageSelectionCommand;
            }
        }
        public ICommand RightImageSelectionCommand
        {
            get
            {
                if (_RightImageSelectionCommand == null)
                {
                    _RightImageSelectionCommand = new RelayCommand(param => this.ExecuteRightImageSelectionCommand(param),
                                                      param => this.CanExecuteRightImageSelectionCommand(param));
                }
                return _RightImageSelectionCommand;
            }
        }
        public ICommand DecrementExposureTimeCommand
        {
            get
            {
                if (_DecrementExposureTimeCommand == null)
                {
                    _DecrementExposureTimeCommand = new RelayCommand(param => this.ExecuteDecrementExposureTimeCommand(param),
                                                      param => this.CanExecuteDecrementExposureTimeCommand(param));
                }
                return _DecrementExposureTimeCommand;
            }
        }

        public ICommand IncrementExposureTimeCommand
        {
            get
            {
                if (_IncrementExposureTimeCommand == null)
                {
                    _IncrementExposureTimeCommand = new RelayCommand(param => this.ExecuteIncrementExposureTimeCommand(param),
                                                      param => this.CanExecuteIncrementExposureTimeCommand(param));
                }
                return _IncrementExposureTimeCommand;
            }
        }

        #endregion

        /// <summary>
        /// Only records the owner and prepares the progress timer; no command or hardware is
        /// touched until a command runs.
        /// </summary>
        public DarkRoomViewModel(GelManSystemViewModel owner)
        {

            //Set owner of DarkRoomVM to GSVM
            _Owner = owner;

            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // A one-second tick interval for the progress display.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
        }

        /// <summary>
        /// Runs on the finalizer thread when the object is collected. If the owner still reports
        /// live mode, it detaches the LED shutter handler and stops the live command through
        /// TurnOffLiveMode.
        /// </summary>
        ~DarkRoomViewModel()
        {
            if (_Owner.IsLiveMode)
            {
                // when the view model is finalized, live mode is shut down
                TurnOffLiveMode();
            }
        }

        /// <summary>
        /// Hidden support gesture: three clicks within ten seconds of the first open the filter
        /// wheel panel. Click 1 sets the count to 0 and stamps the time. Click 2 sets it to 1 and
        /// restarts at -1 if more than 10 s have passed. Click 3 sets it to 2, shows the wheel if
        /// still within 10 s, and resets to -1 either way.
        /// </summary>
        private void ExecuteShowSupportControlCommand(object parameter)
        {
            // Filter Wheel Read out
            filterWheelBtnClickCount++;
            // DateTime ticks are 100 ns, so dividing by TicksPerMillisecond gives wall-clock
            // milliseconds.
            long currentMilliSec = System.DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

            if (filterWheelBtnClickCount == 0)
            {
                startMilliSecForFilterWheel = currentMilliSec;
                ShowFilterWheel = false;
                ShowSupportPassword = false;
            }
            else if (filterWheelBtnClickCount < 2)
            {
                // After a timeout, the current click does not begin a new sequence; the next click
                // does.
                if (currentMilliSec - startMilliSecForFilterWheel > maxMilliSec)
                {
                    filterWheelBtnClickCount = -1;
                }
                ShowFilterWheel = false;
                ShowSupportPassword = false;
            }
            else if (filterWheelBtnClickCount == 2)
            {
                if (currentMilliSec - startMilliSecForFilterWheel <= maxMilliSec)
                {
                    ShowFilterWheel = true;
                }
                filterWheelBtnClickCount = -1;
            }
        }

        /// <summary>
        /// Compares the entered password with a fixed string. A match shows the filter wheel, and
        /// the password entry is hidden in both cases.
        /// </summary>
        private void ExecuteShowFilterWheelControlCommand(object parameter)
        {
            if (SupportPassword == "<SUPPORT_PASSWORD>")
            {
                ShowFilterWheel = true;
                ShowSupportPassword = false;
            }
            else
            {
                ShowFilterWheel = false;
                ShowSupportPassword = false;
            }
        }

        /// <summary>
        /// Reads through to the selected application's current channel and falls back to the
        /// backing field only when no application is selected.
        /// </summary>
        public FilterWheelType SelectedEmissionFilter
        {
            get
            {
                if (_Owner.SelectedApplication == null)
                {
                    return _SelectedEmissionFilter;
                }
                return _Owner.SelectedApplication.SelectedImageChannel.SelectedEmissionFilter;
            }

            set
            {
                // Changes are accepted only while the filter wheel panel is visible; otherwise the
                // assignment is dropped. An accepted value is written to the channel, and the
                // physical wheel is moved to it through the host dispatcher.
                if (ShowFilterWheel == true)
                {
                    // update MDI image emission filter value 
                    _SelectedEmissionFilter = value;
                    _Owner.SelectedApplication.SelectedImageChannel.SelectedEmissionFilter = value;

                    ImageChannelSettings channel = _Owner.SelectedApplication.SelectedImageChannel;
                    Dispatcher dispatcher = _Owner.ImagingSystemHost.HostDispatcher;
                    ImagingSystemHelper.MoveFilterWheel(channel, dispatcher);
                }
            }
        }
        private FilterWheelType _SelectedEmissionFilter;

        /// <summary>
        /// Starts a capture for the selected application. It returns silently when the owner is
        /// busy, throws if no application is selected, and shows a message and stops when a
        /// non-automatic exposure is below the camera minimum. Otherwise it resets the progress
        /// state, estimates the capture time, builds the ImageCaptureCommand with its handlers,
        /// hands it to the owner and starts the timer. The results arrive in
        /// ImageCaptureCommand_Completed.
        /// </summary>
        protected void ExecuteCaptureImageCommand(object parameter)
        {
            if (_Owner == null || _Owner.IsBusy)
            {
                return;
            }

            if (_Owner.SelectedApplication == null)
            {
                throw new Exception("No application selected.");
            }
            GelManApplication application = _Owner.SelectedApplication;
            // The application name is recorded as the user's last used application before the
            // exposure check, so it is stored even when that check stops the capture.
            Owner.UserSettings.CurrentUser.LastUsedApplication = application.Name;

            List<ImageChannelSettings> channels = _Owner.SelectedApplication.ImageChannels;
            // this is for the name of gallery file; check if the application is chemi (white lighting type) with markers.
            markerImage = application.MarkersAllowed;

            // check for exposure time lower limit
            if (application.SelectedImageChannel.SelectedExposureType != GelManExposureType.Automatic
                && application.SelectedImageChannel.ExposureTime < _Owner.Camera.MinExposureTime)
            {
                String title = "Exposure time too low";
                // MinExposureTime is in seconds; multiplying by 1000 and truncating gives the
                // millisecond figure shown, so 0.05 s appears as 50.
                String message = String.Format("Minimum exposure time is {0} milliseconds", (int)(_Owner.Camera.MinExposureTime * 1000));
                MessageBox.Show(message, title);
                return;
            }
            ShowExposureEditPanel = false;
            PercentComplete = 0;
            Status = string.Format("Capturing Image ...");
            IsCapturingImage = true;
            // Written to the field, so the view shows the cleared text only when a later set of
            // the property raises its notification.
            _EstimatedTimeRemaining = string.Empty;

            // The per-image suffix counters restart at 1 for each capture.
            _CumulativeIndex = 1;
            _MultipleIndex = 1;
            try
            {
                // calc estimated capture time
                if (_Owner.IsSimulationMode)
                {
                    // Simulation uses a fixed 5-second estimate and records the start time here,
                    // for the progress timer to measure against.
                    _Owner.EstimatedCaptureTime = 5.0;
                    _Owner.CaptureStartTime = DateTime.Now;                    
                }

                else
                {
                    // Each channel overwrites the estimate, so the last channel's value is the one
                    // the timer uses. Example: the first channel is Standard at 2 s and the second
                    // is automatic with AutoExposureTime 0.5, which leaves an estimate of 0.5.
                    for (int i = 0; i < channels.Count; ++i)
                    {
                        _Owner.EstimatedCaptureTime = channels[i].ExposureTime;

                        // The Automatic type forces the channel's auto-exposure flag on, even if
                        // it was off before.
                        if (channels[i].SelectedExposureType == GelManExposureType.Automatic)
                            channels[i].IsAutoExposure = true;

                        if (channels[i].IsAutoExposure)
                        {
                            _Owner.EstimatedCaptureTime = channels[i].AutoExposureTime;
                            IsAutoExposing = true;
                            // Applications whose name contains "Faint Bands", in any letter case,
                            // run auto exposure in low-signal mode; all others have that mode
                            // turned off.
                            if (application.Name.IndexOf("Faint Bands", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                channels[i].IsAutoExpLowSignalMode = true;

                            }
                            else
                            {
                                channels[i].IsAutoExpLowSignalMode = false;
                            }
                        }
                        else if (channels[i].SelectedExposureType == GelManExposureType.TimeLapse)
                        {
                            // Time-lapse estimates use the first channel's exposure, whichever
                            // channel the loop is on.
                            _Owner.EstimatedCaptureTime = channels[0].ExposureTime;
                        }
                        else if (channels[i].SelectedExposureType == GelManExposureType.Cumulative)
                        {
                            // Cumulative and Multiple estimates take the first capture frame's
                            // exposure, so CaptureFrames needs at least one entry for these types.
                            _Owner.EstimatedCaptureTime = channels[i].CaptureFrames[0].ExposureTime;
                        }
                        else if (channels[i].SelectedExposureType == GelManExposureType.Multiple)
                        {
                            _Owner.EstimatedCaptureTime = channels[i].CaptureFrames[0].ExposureTime;
                        }
                    }
                }

                // A CorrectionType for Gain Map processing.  For any application that does not have a gain map type 
                // (such as Chemi), only defect correction is done.  This will bypass gain map processing.
                CorrectionType correctionType = CorrectionType.GainMapCorrection;
                // Any application whose name contains "Chemi", in any letter case, gets defect
                // correction only; the else branch assigns the same default again.
                if (application.Name.IndexOf("Chemi", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    correctionType = CorrectionType.DefectCorrectionOnly;
                }
                else // Mono
                {
                    correctionType = CorrectionType.GainMapCorrection;
                }
                

                // All channels are passed, but only the selected channel's capture frames and
                // frame count are passed with them.
                _ImageCaptureCommand = new ImageCaptureCommand(_Owner.ImagingSystemHost.HostDispatcher, _Owner.Camera, channels, application.SelectedImageChannel.CaptureFrames, application.SelectedImageChannel.NumCaptureFrames, false, correctionType, true);    // banding removal when taking preimage
                // The handlers are attached before ExecuteCommand so no event from the run is
                // missed; ImageCaptureCommand_Completed detaches them.
                _ImageCaptureCommand.Completed += ImageCaptureCommand_Completed;
                _ImageCaptureCommand.ImageFrameCapturedStatus += imageCaptureCommand_ImageFrameCapturedStatus;
                _ImageCaptureCommand.MultiCapturedFrameUpdated += ImageCaptureCommand_MultiCapturedFrameUpdated;

                // The timer starts only after the command has been handed over. If ExecuteCommand
                // throws, the catch below resets the progress and the timer is never started.
                _Owner.ExecuteCommand(_ImageCaptureCommand);
                // Start the Timer
                dispatcherTimer.Start();
            }
            catch (Exception ex)
            {
                // Restores the idle progress state before rethrowing, so the UI does not stay in
                // capturing mode.
                PercentComplete = 0;
                IsCapturingImage = false;
                throw ex;
            }
        }

        protected bool CanExecuteShowFilterWheelControlCommand(object parameter)
        {
            return true;
        }

        protected bool CanExecuteShowSupportControlCommand(object parameter)
        {
            return true;
        }

        protected bool CanExecuteCaptureImageCommand(object parameter)
        {
            return true;
        }

        protected void ExecuteStopCaptureImageCommand(object parameter)
        {
            // The command is ignored outside the basic image viewer.
            if (Owner.GelManMode != GelManMode.BasicImageViewer) //not in the capture view
            {
                return;
            }
                
            // While capturing, the user must confirm before both the capture command and the
            // marker command, if present, are stopped. When not capturing but live mode is active,
            // the command turns live mode off instead.
            if (IsCapturingImage)
            {
                MessageBoxResult result = MessageBox.Show("Are you sure you want to stop the image capturing??", "System is acquring image...", MessageBoxButton.YesNo
                    , MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                if (_ImageCaptureCommand != null)
                {
                    _ImageCaptureCommand.Stop();
                }

                if (_MarkerCaptureCommand != null)
                {
                    _MarkerCaptureCommand.Stop();
                }
                // For automatic exposure, the stored auto time is set back to the camera minimum.
                if (_Owner.SelectedApplication.SelectedImageChannel.SelectedExposureType == GelManExposureType.Automatic)
                {
                    _Owner.SelectedApplication.SelectedImageChannel.AutoExposureTime = _Owner.Camera.MinExposureTime;
                }
            }
            else if (Owner.IsLiveMode)
            {
                // Goes through the property so the owner flag, the grid and the live command are
                // all switched off together.
                EnableLiveMode = false;
            }
        }
        protected bool CanExecuteStopCaptureImageCommand(object parameter)
        {
            return true;
        }

        protected void ExecuteDisplayExposureEditCommand(object parameter)
        {
            if (Owner.GelManMode != GelManMode.BasicImageViewer) //not in the capture view
            {
                return;
            }

            // Toggles the panel; outside the basic viewer the command does nothing.
            ShowExposureEditPanel = !ShowExposureEditPanel;

        }

        protected bool CanExecuteDisplayExposureEditCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Closes the exposure editor after raising a too-short exposure. Chemi applications get 10
        /// s and 0 ms; other applications get the camera minimum in milliseconds, so 0.05 s gives
        /// 50.
        /// </summary>
        protected void ExecuteCloseExposureEditCommand(object Parameter)
        {
            if (Owner.SelectedApplication.SelectedImageChannel.ExposureTime < _Owner.Camera.MinExposureTime)
            {
                // if it's CHEMI, only allow exposure times AT LEAST 10 seconds
                if (Owner.SelectedApplication.Name.IndexOf("Chemi", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Owner.SelectedApplication.SelectedImageChannel.TimeMilliseconds = 0;
                    Owner.SelectedApplication.SelectedImageChannel.TimeSeconds = 10;
                }
                else
                {
                    Owner.SelectedApplication.SelectedImageChannel.TimeMilliseconds = (int)(_Owner.Camera.MinExposureTime * 1000);
                }
            }

            ShowExposureEditPanel = false;
        }

        protected void ExecuteNumFrameIncrementCommand(object Parameter)
        {
            // No upper limit is applied to the frame count here.
            Owner.SelectedApplication.SelectedImageChannel.NumCaptureFrames += 1;
        }

        protected bool CanExecuteNumFrameIncrementCommand(object parameter)
        {
            return true;
        }

        protected void ExecuteNumFrameDecrementCommand(object Parameter)
        {
            // Keeps at least one frame; at 1 the command does nothing.
            if (Owner.SelectedApplication.SelectedImageChannel.NumCaptureFrames > 1)
            {
                Owner.SelectedApplication.SelectedImageChannel.NumCaptureFrames -= 1;
            }
        }

        protected bool CanExecuteNumFrameDecrementCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Moves the selected frame down by one, never below frame 1. It refuses with a message
        /// while the current frame's exposure is below the camera minimum.
        /// </summary>
        protected void ExecuteLeftImageSelectionCommand(object Parameter)
        {
            if (Owner.SelectedApplication.SelectedImageChannel.SelectedFrameNumber > 1)
            {
                if (Owner.SelectedApplication.SelectedImageChannel.ExposureTime < _Owner.Camera.MinExposureTime)
                {
                    String title = "Exposure time too low";
                    String message = String.Format("Minimum exposure time is {0} milliseconds", (int)(_Owner.Camera.MinExposureTime * 1000));
                    MessageBox.Show(message, title);
                    return;
                }

                Owner.SelectedApplication.SelectedImageChannel.SelectedFrameNumber -= 1;
            }
        }

        protected bool CanExecuteLeftImageSelectionCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Moves the selected frame up, to at most NumCaptureFrames, with the same minimum-exposure
        /// check as the left command.
        /// </summary>
        protected void ExecuteRightImageSelectionCommand(object Parameter)
        {
            if (Owner.SelectedApplication.SelectedImageChannel.SelectedFrameNumber < Owner.SelectedApplication.SelectedImageChannel.NumCaptureFrames)
            {
                if (Owner.SelectedApplication.SelectedImageChannel.ExposureTime < _Owner.Camera.MinExposureTime)
                {
                    String title = "Exposure time too low";
                    String message = String.Format("Minimum exposure time is {0} milliseconds", (int)(_Owner.Camera.MinExposureTime * 1000));
                    MessageBox.Show(message, title);
                    return;
                }

                Owner.SelectedApplication.SelectedImageChannel.SelectedFrameNumber += 1;
            }
        }

        protected bool CanExecuteRightImageSelectionCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Cuts the exposure by 10%, rounded to milliseconds and held at the camera minimum, then
        /// writes it to the application, the channel and the split minute/second/millisecond
        /// fields. Example: 75.5 s becomes 67.95 s, which gives 1 minute, 7 seconds and 950 ms.
        /// </summary>
        protected void ExecuteDecrementExposureTimeCommand(object Parameter)
        {

            Double minExposureTime = _Owner.Camera.MinExposureTime;
            // At or below the minimum, nothing changes.
            if (Owner.SelectedApplication.SelectedImageChannel.ExposureTime > minExposureTime)
            {
                Double newExposure = _Owner.Camera.MinExposureTime;
                newExposure = Owner.SelectedApplication.SelectedImageChannel.ExposureTime * 0.9;
                newExposure = Math.Round(newExposure, 3);
                // Example with a 0.12 s minimum: 0.13 s × 0.9 = 0.117, which is raised to 0.12.
                if (newExposure < minExposureTime)
                {
                    newExposure = minExposureTime;
                }

                Owner.SelectedApplication.ExposureTime = newExposure;
                Owner.SelectedApplication.SelectedImageChannel.ExposureTime = newExposure;
                // The cast applies before the division, so minutes and seconds come from whole
                // seconds: (int)67.95 = 67 gives 1 minute and 7 seconds.
                Owner.SelectedApplication.SelectedImageChannel.TimeMinutes = (int)newExposure / 60;
                Owner.SelectedApplication.SelectedImageChannel.TimeSeconds = (int)newExposure % 60;
                // Adding 0.5 rounds to the nearest millisecond, and the modulo keeps only the part
                // below one second: (67950 + 0.5) % 1000 truncates to 950.
                Owner.SelectedApplication.SelectedImageChannel.TimeMilliseconds = (int)(((newExposure * 1000) + .5) % 1000); 
   

            }
        }

        protected bool CanExecuteDecrementExposureTimeCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Raises the exposure by 10%, with the same rounding and field split as the decrement and
        /// no upper bound. Example: 1.0 s becomes 1.1 s, which is 0 minutes, 1 second and 100 ms.
        /// </summary>
        protected void ExecuteIncrementExposureTimeCommand(object Parameter)
        {
            Double newExposure = _Owner.Camera.MinExposureTime;

            newExposure =  Owner.SelectedApplication.SelectedImageChannel.ExposureTime * 1.1;
            newExposure = Math.Round(newExposure, 3);

            Owner.SelectedApplication.ExposureTime = newExposure;
            Owner.SelectedApplication.SelectedImageChannel.ExposureTime = newExposure;
            Owner.SelectedApplication.SelectedImageChannel.TimeMinutes = (int)newExposure / 60;
            Owner.SelectedApplication.SelectedImageChannel.TimeSeconds = (int)newExposure % 60;
            Owner.SelectedApplication.SelectedImageChannel.TimeMilliseconds = (int)(((newExposure * 1000) + .5) % 1000); 
        }

        protected bool CanExecuteIncrementExposureTimeCommand(object parameter)
        {
            return true;
        }

        #region Exposure Command Methods
        /// <summary>
        /// Finishes a capture. When reached on another thread, it reposts itself to the host
        /// dispatcher and returns, so the rest always runs on that thread. Without an error, it
        /// loads sample images in simulation or post-processes the command's images into the
        /// gallery. It then turns all lighting off, releases the command, and either starts a
        /// marker capture or returns the screen to idle and the gallery.
        /// </summary>
        private void ImageCaptureCommand_Completed(BaseCommand sender, ExecutionState execState)
        {
            if (_Owner.ImagingSystemHost.HostDispatcher.Thread != Thread.CurrentThread)
            {
                _Owner.ImagingSystemHost.HostDispatcher.BeginInvoke(DispatcherPriority.Normal, new CommandCompletedHandler(ImageCaptureCommand_Completed), sender, execState);
                return;
            }

            // Stop the Timer
            dispatcherTimer.Stop();

            // Resets the selected channel's auto-exposure time to 0.120 after every capture.
            _Owner.SelectedApplication.SelectedImageChannel.AutoExposureTime = 0.120;

            // Read here, before the marker step clears MarkersAllowed, and used to drop the marker
            // flag from images of a cancelled run.
            bool bCapturedWithMarker = _Owner.SelectedApplication.MarkersAllowed;
            int chemiWidth = 0;
            int chemiHeight = 0;

            List<IImage> capturedImages = new List<IImage>();
            AcquireState acquireState = null;

            IImage capturedImage = null;
            GelManApplication application = null;
            String prefixOfMultipleImages = string.Empty;


            // After a Multiple capture of more than one frame, the channel's frame selector
            // returns to the first frame.
            if (_Owner.SelectedApplication.SelectedImageChannel.SelectedExposureType == GelManExposureType.Multiple &&
                _Owner.SelectedApplication.SelectedImageChannel.NumCaptureFrames > 1)
            {
                _Owner.SelectedApplication.SelectedImageChannel.SelectedFrameNumber = 1;
            }

            Stopwatch sw = new Stopwatch();
            sw.Reset();
            sw.Start();

            _Owner.LogMessage("ImageCaptureCommand Completed!");
            // Written to the field, so the view sees this text only when a later property change
            // is raised.
            _EstimatedTimeRemaining = "Processing the captured image...";
            // An error shows a dialog and skips all image handling. A cancellation only changes
            // the status, and any images the command returned are still processed.
            if (execState.Error != null)
            {
                _Owner.ImagingSystemHost.ShowErrorDialog("Image Capture Error...", execState.Error.Message);
            }
            else if (execState.Status == ExecutionState.ExecutionStatus.Cancelled)
            {
                Status = "Cancelled";
            }

            if (execState.Error == null)
            {
                // The image handling runs through InvokeOnUI. An early return inside the lambda
                // leaves only the lambda, and the handler carries on with the cleanup below.
                _Owner.ImagingSystemHost.InvokeOnUI(() =>
                {
                    // The null check covers a null sender; the cast itself throws for a sender of
                    // another type.
                    ImageCaptureCommand cmd = (ImageCaptureCommand)sender;
                    if (cmd == null)
                    {
                        _Owner.ImagingSystemHost.ShowErrorDialog("Error", "Image Capture command is null");
                        return;
                    }


                    if (_Owner.IsSimulationMode)
                    {
                        // With more than two simulated frames and more than 21 documents in total,
                        // the gallery is emptied first. Example: 5 frames with 17 open documents
                        // make 22, so all files are closed.
                        if(cmd.NumCaptureFrames > 2 && cmd.NumCaptureFrames + _Owner.ImageGallerySELVEZA.NumberOfDocuments >21)
                        {
                           _Owner.ImageGallerySELVEZA.CloseAllFiles(false);
                        }

                        for (int i = 0; i < cmd.NumCaptureFrames; i++)
                        {
                            // Picks the sample file by exact application name; names not listed
                            // use the EtBr sample.
                            string strFileName = "EtBrSample.tif";
                            application = _Owner.SelectedApplication;

                            switch (application.Name)
                            {

                                case "EtBr":
                                    strFileName = "EtBrSample.tif";
                                    break;

                                case "Chemi":
                                    strFileName = "ChemiSample.tif";
                                    break;

                                case "Chemi (Faint Bands)":
                                    strFileName = "ChemiFaintSample.tif";
                                    break;

                                case "Coomassie Blue":
                                    strFileName = "CoomassieSample.tif";
                                    break;

                                case "SYBR Safe":
                                    strFileName = "SYBRSafeSample.tif";
                                    break;

                                default:
                                    strFileName = "EtBrSample.tif";
                                    break;
                            }

                            // Sample images are looked up in SimulationImages under the current
                            // working directory, and a missing file is skipped without a message.
                            string sampleImageFileName = Path.Combine(Environment.CurrentDirectory, "SimulationImages\\" + strFileName);

                            if (System.IO.File.Exists(sampleImageFileName))
                            {
                                try
                                {
                                    // Samples are loaded only while the basic viewer is active; in
                                    // any other mode the frame is skipped.
                                    if (this.Owner.GelManMode == GelManMode.BasicImageViewer)
                                    {
                                        if (Path.GetExtension(sampleImageFileName).ToLower() != ".tif")
                                        {
                                            try
                                            {
                                                ImageReader reader = new ImageReader();
                                                _iImage = reader.Load(sampleImageFileName);
                                            }
                                            catch (Exception ex)
                                            {
                                                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            // The TIFF's first frame is decoded with its pixel
                                            // format kept, copied into a managed buffer, pinned,
                                            // and wrapped as a 16-bit grayscale image.
                                            System.IO.Stream imageStreamSource = new FileStream(sampleImageFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                                            TiffBitmapDecoder decoder = new TiffBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                                            BitmapSource frame = decoder.Frames[0];
                                            // Make sure we have enough memory for the image
                                            int stride = (frame.PixelWidth * frame.Format.BitsPerPixel) / 8;
                                            // Example for a 1000×800 frame at 16 bits per pixel:
                                            // the stride is 1000 × 16 / 8 = 2000 bytes, and Size
                                            // is 2000 × 800 × 16 / 8 = 3,200,000 bytes.
                                            long Size = (long)stride * (long)frame.PixelHeight * (long)frame.Format.BitsPerPixel / 8;
                                            byte[] pixels = new byte[Size];
                                            frame.CopyPixels(pixels, stride, 0);
                                            unsafe
                                            {
                                                // fixed pins the array so its address stays valid
                                                // while the reader reads from it; the pointer is
                                                // valid only inside this block.
                                                fixed (byte* p = &pixels[0])    // parameter needs to be IntPtr
                                                {
                                                    System.Drawing.Size imageSize = new System.Drawing.Size(frame.PixelWidth, frame.PixelHeight);
                                                    // The buffer is described as bottom-up, in native
                                                    // byte order, with a destination rectangle covering
                                                    // the whole frame.
                                                    bool topDown = false;
                                                    bool nativeOrder = true;
                                                    System.Drawing.Rectangle destinationRect = new System.Drawing.Rectangle(0, 0, imageSize.Width, imageSize.Height);
                                                    try
                                                    {
                                                        ImageReader reader = new ImageReader();
                                                        _iImage = reader.CreateImageFromUshortBuffer(imageSize, 16, ImageKind.Grayscale, destinationRect, topDown, nativeOrder, new IntPtr(p));
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        MessageBox.Show(ex.Message);
                                                        return;
                                                    }
                                                }
                                            }
                                        }
                                        // Sample images take their display flags only from the
                                        // application, not from the current toggles.
                                        acquireState = new AcquireState();
                                        if (application != null)
                                        {
                                            if (application.AutoContrastImage == true)
                                            {
                                                acquireState.AutoContrast = true;
                                            }
                                            if (application.NegateImage == true)
                                            {
                                                acquireState.NegativeDisplay = true;
                                            }
                                            if (application.ShowSaturation == true)
                                            {
                                                acquireState.SaturationEnabled = true;
                                            }
                                        }
                                        if (_iImage != null)
                                        {
                                            SELVEZAImageMetadata imageMetaData = new SELVEZAImageMetadata();
                                            if (application != null)
                                            {
                                                imageMetaData.Application = application.Name;
                                                imageMetaData.LightSource = application.SelectedImageChannel.SelectedLightType.DisplayName;
                                                imageMetaData.FilterWheel = application.SelectedImageChannel.SelectedEmissionFilter.DisplayName;
                                                imageMetaData.ExposureType = application.SelectedImageChannel.SelectedExposureType.ToString();
                                                imageMetaData.Binning = application.SelectedImageChannel.BinningFactor.DisplayName;
                                                imageMetaData.ExposureTime = application.SelectedImageChannel.ExposureTime;
                                                // Stored as a general date/time string in the
                                                // current culture, and parsed back below to build
                                                // the file name prefix.
                                                imageMetaData.CapturedDateTime = String.Format("{0:G}", System.DateTime.Now);
                                                imageMetaData.Calibration = "None";
                                            }

                                            String user = _Owner.UserSettings.CurrentUser.FullName;

                                            imageMetaData.Author = user;

                                            _iImage.ImageMetadata = imageMetaData;
                                            acquireState.User = _Owner.UserSettings.CurrentUser.FullName;

                                            ((ImageData)_iImage.Data).Info.AcquireState = acquireState;

                                            // Only multi-frame runs get a prefix, taken from the
                                            // first frame's capture time in the form MMddyyyy
                                            // HHmm; single frames pass an empty prefix.
                                            if (i == 0 && cmd.NumCaptureFrames > 1)
                                            {
                                                prefixOfMultipleImages = DateTime.Parse(_iImage.ImageMetadata.CapturedDateTime).ToString("MMddyyyy HHmm");
                                            }
                                            _Owner.ImageGallerySELVEZA.NewImage(user, _iImage, prefixOfMultipleImages);

                                            // Cleared after the image is handed to the gallery so
                                            // the next frame starts fresh; imageSource is cleared
                                            // through its field, without notification.
                                            _iImage = null;
                                            imageSource = null;
                                        }

                                    }
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show("Error occured in image acquisition: " + ex.Message);
                                }
                            }
                        }
                        // Simulation ends the lambda here; the rest of the handler, including
                        // lighting, cleanup and the marker step, still runs.
                        return;
                    }

                    // For real captures, the first image's size is kept for marker resizing, and
                    // its capture time gives the name prefix for every image of the run.
                    if (cmd.CaptureImage.Count > 0)
                    {
                        capturedImages = cmd.CaptureImage;
                        chemiWidth = capturedImages[0].Width;
                        chemiHeight = capturedImages[0].Height;
                        prefixOfMultipleImages = DateTime.Parse(capturedImages[0].ImageMetadata.CapturedDateTime).ToString("MMddyyyy HHmm");
                        application = _Owner.SelectedApplication;

                        // A completed Cumulative or Multiple capture starts a new set number for
                        // the suffix.
                        if (application.SelectedImageChannel.SelectedExposureType == GelManExposureType.Cumulative)
                        {
                            CumulativeSetIndex += 1;
                        }
                        else if (application.SelectedImageChannel.SelectedExposureType == GelManExposureType.Multiple)
                        {
                            MultipleSetIndex += 1;
                        }

                        // For Hi-Res applications, or users with auto-save, a run of more than two
                        // images that would take the gallery past 11 documents closes all files
                        // first.
                        if (application.Name.Contains("Hi-Res") || _Owner.UserSettings.CurrentUser.IsAutoSaveEnabled)
                        {
                            if (capturedImages.Count > 2 && capturedImages.Count + _Owner.ImageGallerySELVEZA.NumberOfDocuments > 11)
                            {
                                _Owner.ImageGallerySELVEZA.CloseAllFiles(false);
                            }
                        }

                        // Forced collections here and after each image reduce memory while many
                        // large images are processed; the log records the memory in use before the
                        // gallery receives them.
                        System.GC.Collect();
                        int capturedImageCount = capturedImages.Count;
                        _Owner.LogMessage(capturedImageCount + " images have been captured, memory occupied before showing them in Gallery is: " + Utility.GetMemoryInfo());


                        for (int i = 0; i < capturedImages.Count; ++i)
                        {
                            // Null entries are skipped without counting toward the suffix indexes.
                            if (capturedImages[i] != null)
                            {
                                acquireState = new AcquireState();
                                capturedImage = capturedImages[i] as Image;

                                // When a marker-enabled run was cancelled, the image is marked as
                                // having no marker image.
                                if (bCapturedWithMarker && execState.Status == ExecutionState.ExecutionStatus.Cancelled)
                                {
                                    capturedImage.HasMarkerImage = false;
                                }

                                if (capturedImage.IsMarkerImage)
                                {
                                    // this is for a Chemi application selected from the PreChemi
                                    int width = chemiWidth;
                                    // Marker images are resized to the first captured image's
                                    // size, as read before cropping.
                                    int height = chemiHeight;
                                    System.Drawing.Size size = new System.Drawing.Size(width, height);
                                    // resize the marker image 
                                    capturedImage.Resize(size);
                                }

                                // Note: E trays must use their own frame rather than the center of E when doing an image capture
                                // thus the use of binning factor object rather than a string?????
                                capturedImage = ImageProcessingHelper.CropOverscanPixels(capturedImage, _Owner.CropRect[application.BinningFactor.VerticalBins]);

                                // After the overscan crop, which uses the owner's rectangle for
                                // the vertical bin count, 1x1-binned images from the RevoTLFSI3
                                // camera are resized to a fixed 2130×2820. The time this step
                                // takes is logged.
                                if (application.BinningFactor.DisplayName == "1x1")
                                {
                                    Stopwatch sw2 = new Stopwatch();
                                    sw2.Reset();
                                    sw2.Start();

                                    if (Owner.Camera.CameraType == CameraType.RevoTLFSI3)
                                    {
                                        System.Drawing.Size size = new System.Drawing.Size(2130, 2820);
                                        capturedImage.Resize(size);
                                    }

                                    sw2.Stop();
                                    _Owner.LogMessage(string.Format("Image resize: {0}", sw2.ElapsedMilliseconds));
                                }

                                // Each display flag is on if either the application or the
                                // matching current toggle asks for it.
                                if (application != null)
                                {
                                    if (application.AutoContrastImage == true || IsAutoContrast)
                                    {
                                        acquireState.AutoContrast = true;
                                    }
                                    if (application.NegateImage == true || IsNegative)
                                    {
                                        acquireState.NegativeDisplay = true;
                                    }
                                    if (application.ShowSaturation == true || IsSaturated)
                                    {
                                        acquireState.SaturationEnabled = true;
                                    }
                                }

                                // Set application name inside the image metadata
                                capturedImage.ImageMetadata.Application = application.Name;

                                // Update the current user
                                capturedImage.ImageMetadata.Author = _Owner.UserSettings.CurrentUser.FullName;

                                // The flags are attached to the image's data info, where they
                                // travel with the image into the gallery.
                                ImageData imageDate = capturedImage.Data as ImageData;
                                imageDate.Info.AcquireState = acquireState;


                                // Add the numbers to the end of the image name
                                if (capturedImage.FileName.IndexOf("Cumulative", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    // the CUMULATIVE number is formatted with 2 digits
                                    capturedImage.FileName = string.Format("{0}_{1:00}-{2:00}", capturedImage.FileName, CumulativeSetIndex, _CumulativeIndex);
                                    // Example: a file name containing "Cumulative" in set 3 gets
                                    // "_03-01" for its first image, then "_03-02"; values above 99
                                    // print with more digits.
                                    _CumulativeIndex++;
                                }
                                // Checked separately, so a name containing both words gets both
                                // suffixes.
                                if (capturedImage.FileName.IndexOf("Multiple", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    // the MULTIPLE number is formatted with 2 digits
                                    capturedImage.FileName = string.Format("{0}_{1:00}-{2:00}", capturedImage.FileName, MultipleSetIndex, _MultipleIndex);
                                    _MultipleIndex++;
                                }

                                // use the file name prefix for multiple case.
                                
                                if (application.Name.Contains("Hi-Res") && i < capturedImageCount-10)
                                {
                                    // Hi-Res runs keep only the last ten images open, and earlier
                                    // ones are saved and closed. Example: with 15 images, indexes
                                    // 0–4 are saved and closed and indexes 5–14 open as new files.
                                    _Owner.ImageGallerySELVEZA.SaveAndCloseFile(capturedImage, prefixOfMultipleImages);
                                }
                                else
                                {
                                    // Create the image and store the IImage object
                                    _Owner.ImageGallerySELVEZA.NewFile(capturedImage, prefixOfMultipleImages);
                                }



                                // Final clean up before switching over to the DarkRoom
                                capturedImage = null;
                                // Drops both references before collecting, so each image can be
                                // freed once the gallery no longer holds it.
                                capturedImages[i] = null;
                                System.GC.Collect();
                            }
                        }
                    }
                });
            }

            sw.Stop();

            // Turn off the all the lighting inside of Gel-Man
            ImagingSystemHelper.TurnOffAllSystemLighting(_Owner, _Owner.ImagingSystemHost.HostDispatcher);

            // Detaches every handler attached at start, stops the command and clears the field, so
            // ExecuteStopCaptureImageCommand no longer sees it.
            if (_ImageCaptureCommand != null)
            {
                _ImageCaptureCommand.Completed -= ImageCaptureCommand_Completed;
                _ImageCaptureCommand.ImageFrameCapturedStatus -= imageCaptureCommand_ImageFrameCapturedStatus;
                _ImageCaptureCommand.MultiCapturedFrameUpdated -= ImageCaptureCommand_MultiCapturedFrameUpdated;
                _ImageCaptureCommand.Stop();
                _ImageCaptureCommand = null;
            }

            // WaitForPendingFinalizers blocks until the finalizers queued by this collection have
            // run.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();

            _Owner.LogMessage(string.Format("ImageCaptureCommanded_Completed: Convert and Display on the screen: {0}", sw.ElapsedMilliseconds));

            // A marker application with captured images chains straight into the marker capture
            // and returns. IsCapturingImage and the status then stay as they are until
            // MarkerCaptureCommand_Completed. CaptureMarkerImage reads MarkersAllowed while it is
            // still true, because the flag is cleared only afterwards.
            if (markerImage && capturedImages != null && capturedImages.Count > 0)
            {
                CaptureMarkerImage(chemiWidth, chemiHeight);
                _Owner.SelectedApplication.MarkersAllowed = false;
                return;
            }
            else
            {
                IsCapturingImage = false;
                IsAutoExposing = false;
                PercentComplete = 100;
                Status = "Ready";

                // capturedImages always holds a list at this point, so this branch switches the
                // screen to the gallery.
                if (capturedImages != null)
                {
                    // Reset the image pointers vector again
                    capturedImages = new List<IImage>();
                    System.GC.Collect();

                    // Update the Darkroom View with the new image
                    Owner.GelManMode = GelManMode.ImageGallerySELVEZA;
                }
            }

            // Cleared through the property so the view updates.
            EstimatedTimeRemaining = string.Empty;
        }

        /// <summary>
        /// Moves the colour samples of a 48-bit image by the x/y offsets configured on the filter
        /// wheel options named "Red" and "Blue", writing into a clone while the source is read. An
        /// image of any other depth is returned unchanged.
        /// </summary>
        public IImage AdjustRGBOffset(IImage image)
        {
            if (image.BitsPerPixel != 48)
            {
                return image;
            }
            IImage imageDst = (IImage)((ICloneable)image).Clone();
            unsafe
            {
                byte* pSrc = (byte*)image.Data.Scan0.ToPointer();
                byte* pDest = (byte*)imageDst.Data.Scan0.ToPointer();

                ushort nSrcRed = 0;
                ushort nSrcGreen = 0;
                ushort nSrcBlue = 0;

                int xOffsetRedPixels = 0; // Offset of Red relative to green in positive x-pixel direction
                int yOffsetRedPixels = 0; // Offset of Red relative to green in negative y-pixel direction (pixels are counted from top to bottom)
                int xOffsetBluePixels = 0; // Offset of Blue relative to green in positive x-pixel direction
                int yOffsetBluePixels = 0; // Offset of Blue relative to green in negative y-pixel direction (pixels are counted from top to bottom)

                int imageWidth = image.Width;
                int imageHeight = image.Height;
                // Six bytes per pixel, holding three 16-bit samples.
                int pixelBytes = 6;
                // Rows are padded to a multiple of 4 bytes. Example: a width of 101 gives 606
                // bytes; (606 + 3) / 4 = 152, and 152 × 4 = 608.
                int linebytes = 4 * ((imageWidth * pixelBytes + 3) / 4); // Round bytes in a line to an integer multiple of 4
                // Options with other names leave the offsets at 0, and if several options share a
                // name the last one wins.
                for (int i = 0; i < _Owner.FilterWheelOptions.Count; i++)
                {
                    if (_Owner.FilterWheelOptions[i].DisplayName == "Red")
                    {
                        xOffsetRedPixels = _Owner.FilterWheelOptions[i].xOffset;
                        yOffsetRedPixels = _Owner.FilterWheelOptions[i].yOffset;
                    }
                    else if (_Owner.FilterWheelOptions[i].DisplayName == "Blue")
                    {
                        xOffsetBluePixels = _Owner.FilterWheelOptions[i].xOffset;
                        yOffsetBluePixels = _Owner.FilterWheelOptions[i].yOffset;
                    }
                }
                for (int ix = 0; ix < imageWidth; ix++)
                {
                    for (int iy = 0; iy < imageHeight; iy++)
                    {
                        // Rows are addressed bottom-up, so iy 0 maps to the last row in memory.
                        // Samples are read at byte offsets 0, 2 and 4 within the pixel.
                        nSrcBlue = *(ushort*)(pSrc + (imageHeight - iy - 1) * linebytes + ix * 6 + 2);//Get Blue

                        nSrcRed = *(ushort*)(pSrc + (imageHeight - iy - 1) * linebytes + ix * 6);//Get Red
                        nSrcGreen = *(ushort*)(pSrc + (imageHeight - iy - 1) * linebytes + ix * 6 + 4);//Get Green

                        // The sample at byte 0 is written to the pixel displaced by the Blue
                        // offsets, but only when that pixel lies inside the image. Destination
                        // pixels that no shifted sample reaches keep the clone's values.
                        if ((ix + xOffsetBluePixels) >= 0 && (ix + xOffsetBluePixels) < imageWidth
                         && (iy + yOffsetBluePixels) >= 0 && (iy + yOffsetBluePixels) < imageHeight)
                        {
                            // don't try to write outside the image boundaries!
                            *(ushort*)(pDest + (imageHeight - iy - yOffsetBluePixels - 1) * linebytes + (ix + xOffsetBluePixels) * 6) = nSrcRed;//Set Red
                        }
                        // The sample at byte 4 is moved by the Red offsets, with the same bounds
                        // check.
                        if ((ix + xOffsetRedPixels) >= 0 && (ix + xOffsetRedPixels) < imageWidth
                         && (iy + yOffsetRedPixels) >= 0 && (iy + yOffsetRedPixels) < imageHeight)
                        {
                            // don't try to write outside the image boundaries!
                            *(ushort*)(pDest + (imageHeight - iy - yOffsetRedPixels - 1) * linebytes + (ix + xOffsetRedPixels) * 6 + 4) = nSrcGreen;//Set Green
                        }
                        *(ushort*)(pDest + (imageHeight - iy - 1) * linebytes + ix * 6 + 2) = nSrcBlue;//Set Blue
                    }
                }
            }
            return imageDst;
        }

        #endregion

        #region Marker Image Capture
        /// <summary>
        /// Starts the single-frame marker capture that follows a main capture and stores the main
        /// image size for MarkerCaptureCommand_Completed. It uses the same Chemi-based correction
        /// choice as the main capture and reuses the multi-frame preview handler.
        /// </summary>
        private void CaptureMarkerImage(int width, int height)
        {
            GelManApplication application = _Owner.SelectedApplication;

            CorrectionType correctionType = CorrectionType.GainMapCorrection;
            if (application.Name.IndexOf("Chemi", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                correctionType = CorrectionType.DefectCorrectionOnly;
            }

            _chemiHeight = height;
            _chemiWidth = width;

            // The frame count is fixed at 1, and the application's MarkersAllowed is passed
            // through; it is still true when this is called from ImageCaptureCommand_Completed.
            _MarkerCaptureCommand = new MarkerCaptureCommand(_Owner.ImagingSystemHost.HostDispatcher, _Owner.Camera, application.ImageChannels, application.SelectedImageChannel.CaptureFrames, 1, application.MarkersAllowed, correctionType, true);
            _MarkerCaptureCommand.Completed += MarkerCaptureCommand_Completed;
            _MarkerCaptureCommand.ImageFrameCapturedStatus += markerCaptureCommand_ImageFrameCapturedStatus;
            _MarkerCaptureCommand.MultiCapturedFrameUpdated += ImageCaptureCommand_MultiCapturedFrameUpdated;

            _Owner.ExecuteCommand(_MarkerCaptureCommand);

            // Start the Timer
            dispatcherTimer.Start();
        }

        /// <summary>
        /// Finishes the marker capture on the host dispatcher thread. It resets the capture state
        /// first, then adds the marker images, or a simulation sample, to the gallery and switches
        /// to the gallery. Finally it turns lighting off and releases the command.
        /// </summary>
        private void MarkerCaptureCommand_Completed(BaseCommand sender, ExecutionState execState)
        {
            if (_Owner.ImagingSystemHost.HostDispatcher.Thread != Thread.CurrentThread)
            {
                _Owner.ImagingSystemHost.HostDispatcher.BeginInvoke(DispatcherPriority.Normal, new CommandCompletedHandler(MarkerCaptureCommand_Completed), sender, execState);
                return;
            }

            // Unlike the main handler, this one resets the capture state and the status before any
            // image handling.
            IsCapturingImage = false;
            IsAutoExposing = false;


            // Stop the Timer
            dispatcherTimer.Stop();

            _Owner.SelectedApplication.SelectedImageChannel.AutoExposureTime = 0.120;

            // Set to true here, so images from a cancelled marker run always lose their marker
            // flag.
            bool bCapturedWithMarker = true;
            _Owner.SelectedApplication.MarkersAllowed = false;
            PercentComplete = 100;

            Status = "Ready";
            List<IImage> capturedImages = null;
            AcquireState acquireState = null;
            IImage capturedImage =null;
            GelManApplication application = null;

            if (_Owner.SelectedApplication.SelectedImageChannel.SelectedExposureType == GelManExposureType.Multiple &&
                _Owner.SelectedApplication.SelectedImageChannel.NumCaptureFrames > 1)
            {
                _Owner.SelectedApplication.SelectedImageChannel.SelectedFrameNumber = 1;
            }

            Stopwatch sw = new Stopwatch();

            sw.Reset();
            sw.Start();
            
            _Owner.LogMessage("MarkerCaptureCommand Completed!");
            _EstimatedTimeRemaining = "Processing the captured marker image...";
            if (execState.Error != null)
            {
                _Owner.ImagingSystemHost.ShowErrorDialog("Marker image Capture Error...", execState.Error.Message);
            }
            else if (execState.Status == ExecutionState.ExecutionStatus.Cancelled)
            {
                Status = "Cancelled";
            }
            

            if (execState.Error == null)
            {
                _Owner.ImagingSystemHost.InvokeOnUI(() =>
                {
                    MarkerCaptureCommand cmd = (MarkerCaptureCommand)sender;
                    if (cmd == null)
                    {
                        _Owner.ImagingSystemHost.ShowErrorDialog("Error", "Marker image Capture command is null");
                    }
                    else if(_Owner.IsSimulationMode)
                    {
                        // In simulation a single sample is loaded. Names not listed keep the
                        // default marker sample name, since the switch has no default case.
                        string strFileName = "MarkerSample.tif";
                        application = _Owner.SelectedApplication;

                        switch (application.Name)
                        {

                            case "EtBr":
                                strFileName = "EtBrSample.tif";
                                break;

                            case "Chemi":
                                strFileName = "ChemiSample.tif";
                                break;

                            case "Chemi (Faint Bands)":
                                strFileName = "ChemiFaintSample.tif";
                                break;

                            case "Coomassie Blue":
                                strFileName = "CoomassieSample.tif";
                                break;

                            case "SYBR Safe":
                                strFileName = "SYBRSafeSample.tif";
                                break;

                        }


                        string sampleImageFileName = Path.Combine(Environment.CurrentDirectory, "SimulationImages\\" + strFileName);
                        if (System.IO.File.Exists(sampleImageFileName))
                        {
                            // Any exception while loading the simulation sample is caught and
                            // ignored.
                            try
                            {
                                if (this.Owner.GelManMode == GelManMode.BasicImageViewer)
                                {
                                    if (Path.GetExtension(sampleImageFileName).ToLower() != ".tif")
                                    {
                                        try
                                        {
                                            ImageReader reader = new ImageReader();
                                            _iImage = reader.Load(sampleImageFileName);
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        System.IO.Stream imageStreamSource = new FileStream(sampleImageFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                                        TiffBitmapDecoder decoder = new TiffBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                                        BitmapSource frame = decoder.Frames[0];
                                        // Make sure we have enough memory for the image
                                        int stride = (frame.PixelWidth * frame.Format.BitsPerPixel) / 8;
                                        long Size = (long)stride * (long)frame.PixelHeight * (long)frame.Format.BitsPerPixel / 8;
                                        byte[] pixels = new byte[Size];
                                        frame.CopyPixels(pixels, stride, 0);
                                        unsafe
                                        {
                                            fixed (byte* p = &pixels[0])// parameter needs to be IntPtr
                                            {
                                                System.Drawing.Size imageSize = new System.Drawing.Size(frame.PixelWidth, frame.PixelHeight);
                                                bool topDown = false;
                                                bool nativeOrder = true;
                                                System.Drawing.Rectangle destinationRect = new System.Drawing.Rectangle(0, 0, imageSize.Width, imageSize.Height);
                                                try
                                                {
                                                    ImageReader reader = new ImageReader();
                                                    _iImage = reader.CreateImageFromUshortBuffer(imageSize, 16, ImageKind.Grayscale, destinationRect, topDown, nativeOrder, new IntPtr(p));
                                                }
                                                catch (Exception ex)
                                                {
                                                    MessageBox.Show(ex.Message);
                                                    return;
                                                }
                                            }
                                        }
                                    }
                                    acquireState = new AcquireState();
                                    if (application != null)
                                    {
                                        if (application.AutoContrastImage == true)
                                        {
                                            acquireState.AutoContrast = true;
                                        }
                                        if (application.NegateImage == true)
                                        {
                                            acquireState.NegativeDisplay = true;
                                        }
                                        if (application.ShowSaturation == true)
                                        {
                                            acquireState.SaturationEnabled = true;
                                        }
                                    }
                                    if (_iImage != null)
                                    {
                                        SELVEZAImageMetadata imageMetaData = new SELVEZAImageMetadata();
                                        if (application != null)
                                        {
                                            imageMetaData.Application = application.Name;
                                            imageMetaData.LightSource = application.SelectedImageChannel.SelectedLightType.DisplayName;
                                            imageMetaData.FilterWheel = application.SelectedImageChannel.SelectedEmissionFilter.DisplayName;
                                            imageMetaData.ExposureType = application.SelectedImageChannel.SelectedExposureType.ToString();
                                            imageMetaData.Binning = application.SelectedImageChannel.BinningFactor.DisplayName;
                                            imageMetaData.ExposureTime = application.SelectedImageChannel.ExposureTime;
                                            imageMetaData.CapturedDateTime = String.Format("{0:G}", System.DateTime.Now);
                                            imageMetaData.Calibration = "None";
                                        }

                                        String user = _Owner.UserSettings.CurrentUser.FullName;

                                        imageMetaData.Author = user;

                                        _iImage.ImageMetadata = imageMetaData;
                                        acquireState.User = _Owner.UserSettings.CurrentUser.FullName;

                                        ((ImageData)_iImage.Data).Info.AcquireState = acquireState;

                                        // Simulation marker samples get no name prefix and switch
                                        // the screen to the gallery right away.
                                        _Owner.ImageGallerySELVEZA.NewImage(user, _iImage, string.Empty);

                                        Owner.GelManMode = GelManMode.ImageGallerySELVEZA;

                                        _iImage = null;
                                        imageSource = null;
                                    }

                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    else if (cmd.CaptureImage.Count > 0)
                    {
                        application = _Owner.SelectedApplication;

                        capturedImages = cmd.CaptureImage;

                        if (application.SelectedImageChannel.SelectedExposureType == GelManExposureType.Cumulative)
                        {
                            CumulativeSetIndex += 1;
                        }
                        else if (application.SelectedImageChannel.SelectedExposureType == GelManExposureType.Multiple)
                        {
                            MultipleSetIndex += 1;
                        }


                        // Processes each marker image as the main handler does, but resizes to the
                        // stored main-image size, uses an empty name prefix, and switches to the
                        // gallery after each image.
                        foreach (IImage cimage in capturedImages)
                        {
                            if (cimage != null)
                            {

                                acquireState = new AcquireState();
                                capturedImage = new Image();
                                capturedImage = cimage as Image;

                                if (bCapturedWithMarker && execState.Status == ExecutionState.ExecutionStatus.Cancelled)
                                {
                                    capturedImage.HasMarkerImage = false;
                                }

                                if (capturedImage.IsMarkerImage)
                                {
                                    // this is for a Chemi application selected from the PreChemi
                                    int width = _chemiWidth;
                                    // Uses the size that CaptureMarkerImage stored from the main
                                    // capture's first image.
                                    int height = _chemiHeight;
                                    System.Drawing.Size size = new System.Drawing.Size(width, height);
                                    // resize the marker image 
                                    capturedImage.Resize(size);
                                }

                                // Note: E trays must use their own frame rather than the center of E when doing an image capture
                                // thus the use of binning factor object rather than a string?????
                                capturedImage = ImageProcessingHelper.CropOverscanPixels(capturedImage, _Owner.CropRect[application.BinningFactor.VerticalBins]);

                                if (application.BinningFactor.DisplayName == "1x1")
                                {
                                    Stopwatch sw2 = new Stopwatch();
                                    sw2.Reset();
                                    sw2.Start();

                                    if (Owner.Camera.CameraType == CameraType.RevoTLFSI3)
                                    {
                                        System.Drawing.Size size = new System.Drawing.Size(2130, 2820);
                                        capturedImage.Resize(size);
                                    }

                                    sw2.Stop();
                                    _Owner.LogMessage(string.Format("Image resize: {0}", sw2.ElapsedMilliseconds));

                                }

                                if (application != null)
                                {
                                    if (application.AutoContrastImage == true || IsAutoContrast)
                                    {
                                        acquireState.AutoContrast = true;
                                    }
                                    if (application.NegateImage == true || IsNegative)
                                    {
                                        acquireState.NegativeDisplay = true;
                                    }
                                    if (application.ShowSaturation == true || IsSaturated)
                                    {
                                        acquireState.SaturationEnabled = true;
                                    }
                                }

                                // Set application name inside the image metadata
                                capturedImage.ImageMetadata.Application = application.Name;

                                // Update the current user
                                capturedImage.ImageMetadata.Author = _Owner.UserSettings.CurrentUser.FullName;

                                ImageData imageDate = capturedImage.Data as ImageData;
                                imageDate.Info.AcquireState = acquireState;


                                // Add the numbers to the end of the image name
                                if (capturedImage.FileName.IndexOf("Cumulative", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    capturedImage.FileName = string.Format("{0}_{1:00}-{2:00}", capturedImage.FileName, CumulativeSetIndex, _CumulativeIndex);
                                    _CumulativeIndex++;
                                }
                                if (capturedImage.FileName.IndexOf("Multiple", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    capturedImage.FileName = string.Format("{0}_{1:00}-{2:00}", capturedImage.FileName, MultipleSetIndex, _MultipleIndex);
                                    _MultipleIndex++;
                                }

                                // this mimics the end of the 16-bit loop above
                                _Owner.ImageGallerySELVEZA.NewFile(capturedImage, string.Empty);

                                // The log line is written once per marker image added.
                                _Owner.LogMessage("New marker image document created.");

                                // Update the Darkroom View with the new image
                                _Owner.GelManMode = GelManMode.ImageGallerySELVEZA;
                                EstimatedTimeRemaining = string.Empty;
                            }
                        }
                    }



                });
            }

            sw.Stop();

            ImagingSystemHelper.TurnOffAllSystemLighting(_Owner, _Owner.ImagingSystemHost.HostDispatcher);

            if (_MarkerCaptureCommand != null)
            {
                _MarkerCaptureCommand.Completed -= MarkerCaptureCommand_Completed;
                _MarkerCaptureCommand.ImageFrameCapturedStatus -= markerCaptureCommand_ImageFrameCapturedStatus;
                _MarkerCaptureCommand.MultiCapturedFrameUpdated -= ImageCaptureCommand_MultiCapturedFrameUpdated;
                _MarkerCaptureCommand.Stop();
                _MarkerCaptureCommand = null;
            }

            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();

            _Owner.LogMessage(string.Format("MarkerCaptureCommanded_Completed: Convert and Display on the screen: {0}", sw.ElapsedMilliseconds));
        }
        #endregion

        #region Preview Captured Image
        /// <summary>
        /// Progress text from the marker command is posted asynchronously to the UI, and the status
        /// always reads as a marker capture.
        /// </summary>
        private void markerCaptureCommand_ImageFrameCapturedStatus(BaseCommand sender, string strStatus, String channelName)
        {
            if (_Owner.ImagingSystemHost != null)
            {
                _Owner.ImagingSystemHost.BeginInvokeOnUI(() =>
                {
                    EstimatedTimeRemaining = strStatus;
                    Status = string.Format("Capturing marker image");
                });
            }
        }

        /// <summary>
        /// Shows the command's status text and a frame counter. ImageFrameSequence is shown plus 1,
        /// so a sequence value of 2 with five frames reads "Image 3 of 5".
        /// </summary>
        private void imageCaptureCommand_ImageFrameCapturedStatus(BaseCommand sender, string strStatus, String channelName)
        {
            if (_Owner.ImagingSystemHost != null)
            {
                _Owner.ImagingSystemHost.BeginInvokeOnUI(() =>
                {
                    EstimatedTimeRemaining = strStatus;

                    ImageCaptureCommand cmd = sender as ImageCaptureCommand;

                    Status = string.Format("Capturing {0} Image {1} of {2}", channelName, cmd.ImageFrameSequence + 1, cmd.NumCaptureFrames);
                });
            }
        }
        #endregion

        /// <summary>
        /// Renders each live frame. It reposts itself to the host dispatcher when called from
        /// another thread and ignores frames outside the basic viewer. Otherwise it replaces the
        /// displayed image with the new frame, cropped and processed with the current display
        /// toggles.
        /// </summary>
        private void _LiveImageCommand_ImageUpdated(
            ushort[] imageData, int imageHeight, int imageWidth)
        {
            if (_Owner.ImagingSystemHost.HostDispatcher.Thread != Thread.CurrentThread)
            {
                _Owner.ImagingSystemHost.HostDispatcher.BeginInvoke(DispatcherPriority.Normal, new ImageUpdatedHandler(_LiveImageCommand_ImageUpdated), imageData, imageHeight, imageWidth);
                return;
            }

            if (this.Owner.GelManMode != GelManMode.BasicImageViewer)
            {
                return;
            }

            try
            {
                // Update the Darkroom View with the new image
                if (_iImage != null)
                {
                    ((IDisposable)_iImage).Dispose();
                    // The previous frame is disposed before the new one is built, so only one live
                    // IImage is held at a time.
                    _iImage = null;
                }
                // The raw 16-bit data is wrapped, then cropped with the overscan rectangle for the
                // live bin count.
                _iImage = Utility.SBIGImage2IImage(imageData, imageWidth, imageHeight);
                _iImage = ImageProcessingHelper.CropOverscanPixels(_iImage, _Owner.CropRect[Owner.LiveModeSettings.VertAndHorzBins]);
 
                AcquireState acquireState = new AcquireState();
                acquireState.SaturationEnabled = Owner.DarkRoom.IsSaturated;
                acquireState.NegativeDisplay = Owner.DarkRoom.IsNegative;
                acquireState.AutoContrast = Owner.DarkRoom.IsAutoContrast;
                // Live frames use a fixed gamma string of 2.2 together with the current toggles.
                acquireState.GammaValue = "2.2";

                if (_bitmapImage != null)
                {
                    // Need to call BitMap.Dispose() to release the memory that's associated with the bitmap pointer.  Very important!
                    _bitmapImage.Dispose();
                }
                _bitmapImage = updateImage.UpdateDisplayImage(_iImage, acquireState);

                // Setting the property raises ImageSource, and because live mode turns IsZoomFit
                // on, the getter fits the frame to the viewer.
                ImageSource = Utility.Bitmap2BitmapImage(_bitmapImage);

                // While blinking is enabled, the shutter handler is attached again after every
                // frame, and the handler detaches itself each time it runs.
                if(_IsLEDBlinkEnabled)
                {
                    _Owner.Camera.ShutterOpened += Camera_ShutterOpened;
                }
                
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\n\nStack Tace:\n" + ex.StackTrace, "Error: Unhandled Application Exception", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Cleans up after the live command ends: it clears the image, the live flags and the grid,
        /// detaches and stops the command, turns lighting off and sets the status to Ready.
        /// _EnableLiveMode is written directly so the EnableLiveMode setter's start/stop logic does
        /// not run again.
        /// </summary>
        private void _LiveImageCommand_Completed(BaseCommand sender, ExecutionState execState)
        {
            if (_Owner.ImagingSystemHost.HostDispatcher.Thread != Thread.CurrentThread)
            {
                _Owner.ImagingSystemHost.HostDispatcher.BeginInvoke(DispatcherPriority.Normal, new CommandCompletedHandler(_LiveImageCommand_Completed), sender, execState);
                return;
            }

            ImageSource = null;
            _iImage = null;
            Owner.IsLiveMode = false;
            _EnableLiveMode = false;
            Owner.ImageProcessing.IsLiveEnabled = false;
            ShowGrid = false;

            if (_LiveImageCommand != null)
            {
                _LiveImageCommand.ImageUpdated -= _LiveImageCommand_ImageUpdated;
                _LiveImageCommand.Completed -= _LiveImageCommand_Completed;
                _LiveImageCommand.Stop();
                _LiveImageCommand = null;
            }
            ImagingSystemHelper.TurnOffAllSystemLighting(_Owner, _Owner.ImagingSystemHost.HostDispatcher);


            this.Status = "Ready";

        }

        /// <summary>
        /// Shows each intermediate frame of a multi-frame capture on the dispatcher thread, using
        /// the current toggles. IsZoomFit is set before ImageSource so the getter fits the new
        /// image to the viewer.
        /// </summary>
        private void ImageCaptureCommand_MultiCapturedFrameUpdated(IImage image)
        {
            if (_Owner.ImagingSystemHost.HostDispatcher.Thread != Thread.CurrentThread)
            {
                _Owner.ImagingSystemHost.HostDispatcher.BeginInvoke(DispatcherPriority.Normal, new MultiCapturedFrameUpdatedDelegate(ImageCaptureCommand_MultiCapturedFrameUpdated), image);
                return;
            }

            try
            {
                // Update the Darkroom View with the new image
                if (image != null)
                {
                    AcquireState acquireState = new AcquireState();
                    acquireState.SaturationEnabled = Owner.DarkRoom.IsSaturated;
                    acquireState.NegativeDisplay = Owner.DarkRoom.IsNegative;
                    acquireState.AutoContrast = Owner.DarkRoom.IsAutoContrast;

                    // Need to call BitMap.Dispose() to release the memory that's associated with the bitmap pointer.  Very important!
                    if(_bitmapImage != null)
                    {
                        _bitmapImage.Dispose();
                    }
                    _iImage = image;
                    _bitmapImage = updateImage.UpdateDisplayImage(_iImage, acquireState);

                    IsZoomFit = true;
                    ImageSource = Utility.Bitmap2BitmapImage(_bitmapImage);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\n\nStack Tace:\n" + ex.StackTrace, "Error: Unhandled Application Exception", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Starts live mode unless the owner is busy, with everything running inside InvokeOnUI.
        /// With hardware, it needs an open control board port; it sets up lighting, filter and
        /// motors and builds a square-binned Live channel. Stand-alone, it skips the hardware, and
        /// outside the basic viewer it stops live mode instead. Both paths start a LiveImageCommand
        /// whose frames arrive in _LiveImageCommand_ImageUpdated.
        /// </summary>
        public void TurnOnLiveMode()
        {
            if (Owner.IsBusy)
            {
                return;             //busy 
            }

            _Owner.ImagingSystemHost.InvokeOnUI(() =>
            {
                if (!Owner.IsStandAloneMode)   //app mode.
                {

                    // With the serial port closed nothing happens, and IsLiveMode is left
                    // unchanged.
                    if (_Owner.ControlBoardSerialPort.IsOpen)
                    {
                        ImageChannelSettings settings = new ImageChannelSettings("Live", _Owner);

                        // All lights are switched off first, so the live channel starts from a
                        // known state.
                        ImagingSystemHelper.TurnOffAllSystemLighting(settings, _Owner.ImagingSystemHost.HostDispatcher);

                        if (_Owner.HasControllerBoard)
                        { 
                            ImageChannelSettings channel = _Owner.SelectedApplication.SelectedImageChannel;
                            Dispatcher dispatcher = _Owner.ImagingSystemHost.HostDispatcher;

                            // Chemi applications keep lighting off and rely on the white LED
                            // pulsed at each shutter opening; other applications light the
                            // selected channel continuously.
                            if (_Owner.IsChemiApplication)
                            {
                                _IsLEDBlinkEnabled = true;
                            }
                            else
                            {
                                _IsLEDBlinkEnabled = false;
                                ImagingSystemHelper.TurnOnSystemLighting(channel, dispatcher);
                            }

                            Status = "Preparing to go to live mode...";

                            // give some time for light things to simmer down...
                            Thread.Sleep(20);

                            // After a 20 ms pause, the filter wheel moves to the selected
                            // channel's filter.
                            ImagingSystemHelper.MoveFilterWheel(channel, dispatcher);

                            // Focus and aperture motors are positioned only for the SBIG camera
                            // type, and the aperture only when one is selected.
                            if (_Owner.Camera.CameraType == CameraType.SBIG)
                            {
                                ImagingSystemHelper.MoveFocusMotorToPosition(channel.FocusPosition, channel, dispatcher);

                                if (channel.SelectedApertureType != null)
                                {
                                    ImagingSystemHelper.MoveApertureMotorToPosition(channel.SelectedApertureType.MotorPosition, channel, dispatcher);
                                }
                            }
                        }

                        BinFactorType binType = new BinFactorType();

                        // Live binning is square. Example: VertAndHorzBins 2 gives 2 vertical and
                        // 2 horizontal bins and the name "2x2".
                        binType.VerticalBins = Owner.LiveModeSettings.VertAndHorzBins;
                        binType.HorizontalBins = Owner.LiveModeSettings.VertAndHorzBins;
                        binType.DisplayName = Owner.LiveModeSettings.VertAndHorzBins.ToString() + "x" + Owner.LiveModeSettings.VertAndHorzBins.ToString();
                        binType.Position = 1;
                        settings.SelectedBinFactorType = binType;

                        settings.ExposureTime = Owner.LiveModeSettings.ExposureTime;
                        settings.ExposureType = Prinetix.ImagingSystem.ExposureType.Standard;

                        _LiveImageCommand = new LiveImageCommand(_Owner.ImagingSystemHost.HostDispatcher, _Owner.Camera, settings);
                        _LiveImageCommand.ImageUpdated += _LiveImageCommand_ImageUpdated;
                        _LiveImageCommand.Completed += _LiveImageCommand_Completed;
                        _LiveModeStartTime = DateTime.Now;
                        // The command is told to leave lighting alone, since lighting was already
                        // set up above.
                        _LiveImageCommand.IgnoreSystemLighting = true;

                        // For Chemi applications, the next shutter opening triggers an LED pulse.
                        if (_Owner.IsChemiApplication)
                        {
                            _Owner.Camera.ShutterOpened += Camera_ShutterOpened;
                        }

                        _Owner.ExecuteCommand(_LiveImageCommand);

                        Status = "Live";
                        Owner.IsLiveMode = true;

                        IsZoomFit = true;

                        return;
                    }
                }
                else   //standAlone mode 
                {
                    // Outside the basic viewer, stand-alone mode detaches and stops an existing
                    // live command and clears the owner's live flag instead of starting.
                    if (Owner.GelManMode != GelManMode.BasicImageViewer)     // when in Gallery in live mode
                    {
                        if (_LiveImageCommand != null)
                        {
                            _LiveImageCommand.ImageUpdated -= _LiveImageCommand_ImageUpdated;
                            _LiveImageCommand.Stop();
                        }
                        Owner.IsLiveMode = false;
                        return;
                    }
                    ImageChannelSettings settings = new ImageChannelSettings("Live", _Owner);

                    ImagingSystemHelper.TurnOffAllSystemLighting(settings, _Owner.ImagingSystemHost.HostDispatcher);

                    BinFactorType binType = new BinFactorType();

                    binType.VerticalBins = Owner.LiveModeSettings.VertAndHorzBins;
                    binType.HorizontalBins = Owner.LiveModeSettings.VertAndHorzBins;
                    binType.DisplayName = Owner.LiveModeSettings.VertAndHorzBins.ToString() + "x" + Owner.LiveModeSettings.VertAndHorzBins.ToString();

                    binType.Position = 1;

                    settings.SelectedBinFactorType = binType;
                    settings.ExposureTime = Owner.LiveModeSettings.ExposureTime;
                    settings.ExposureType = Prinetix.ImagingSystem.ExposureType.Standard;

                    // Stand-alone mode passes the main window's dispatcher instead of the host
                    // dispatcher.
                    _LiveImageCommand = new LiveImageCommand(Application.Current.MainWindow.Dispatcher, _Owner.Camera, settings);
                    

                    _LiveImageCommand.ImageUpdated += _LiveImageCommand_ImageUpdated;
                    _LiveImageCommand.Completed += _LiveImageCommand_Completed;

                    _LiveModeStartTime = DateTime.Now;

                    _LiveImageCommand.IgnoreSystemLighting = true;

                    _Owner.ExecuteCommand(_LiveImageCommand);

                    Status = "Live";
                    Owner.IsLiveMode = true;

                    IsZoomFit = true;

                    return;
                }
            });
        }


        /// <summary>
        /// Detaches the LED shutter handler and asks the live command to stop; the flags and the
        /// image are reset by _LiveImageCommand_Completed.
        /// </summary>
        public void TurnOffLiveMode()
        {

            _Owner.Camera.ShutterOpened -= Camera_ShutterOpened;

            if (_LiveImageCommand != null)
            {
                _LiveImageCommand.Stop();
            }
        }

        #region Progress Bar

        /// <summary>
        /// Updates the progress bar once a second. On hardware it does nothing while auto exposure
        /// is being calculated or when not acquiring; while acquiring, it compares the elapsed time
        /// with EstimatedCaptureTime. In simulation it runs only while IsCapturingImage is set.
        /// </summary>
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            double estTimeRemain = 0;
            double totalEstTime = 0;
            double percentComplete = 0;

            if ( Owner.IsSimulationMode == false )
            {
                if (_Owner.IsCalculatingAutoExposure)
                {
                    return;
                }

                if (_Owner.IsAcquiring)
                {
                    TimeSpan elapsed = DateTime.Now - _Owner.CaptureStartTime;
                    double totalCalculatedSeconds = _Owner.EstimatedCaptureTime;
                    totalEstTime = totalCalculatedSeconds;
                    if (totalCalculatedSeconds > 0)
                    {
                        // Example: a 5 s estimate after 2 s gives 3.0 s remaining and 40%. The
                        // remaining time stops at 0, while the percentage is not capped and goes
                        // past 100 if the capture takes longer than estimated.
                        estTimeRemain = Math.Max(0, (totalCalculatedSeconds - elapsed.TotalSeconds));
                        percentComplete = 100 * (elapsed.TotalSeconds / totalCalculatedSeconds);
                    }
                    else
                    {
                        // A zero or negative estimate shows 0 rather than dividing by it.
                        estTimeRemain = 0;
                        percentComplete = 0;
                    }

                    if (_Owner.ImagingSystemHost != null)
                    {
                        // Posted to the UI thread; the lambda captures the values computed on this
                        // tick.
                        _Owner.ImagingSystemHost.BeginInvokeOnUI(() =>
                        {
                            EstimatedTimeRemaining = "Capturing Image... Estimated Time Remaining: " + estTimeRemain.ToString("F1") + " [sec]";
                            PercentComplete = percentComplete;
                        });
                    }

                    // Asks WPF to query CanExecute again for all commands.
                    CommandManager.InvalidateRequerySuggested();

                    return;
                }
            }
            else if (IsCapturingImage == true && Owner.IsSimulationMode == true)
            {

                TimeSpan elapsed = DateTime.Now - _Owner.CaptureStartTime;
                totalEstTime = _Owner.EstimatedCaptureTime;

                estTimeRemain = Math.Max(0, (totalEstTime - elapsed.TotalSeconds));
                // Uses the 5 s estimate and the start time that ExecuteCaptureImageCommand set for
                // simulation.
                percentComplete = 100 * (elapsed.TotalSeconds / totalEstTime);

                if (_Owner.ImagingSystemHost != null)
                {
                    _Owner.ImagingSystemHost.BeginInvokeOnUI(() =>
                    {
                        EstimatedTimeRemaining = "Capturing Image... Estimated Time Remaining: " + estTimeRemain.ToString("F1") + " [sec]";
                        PercentComplete = percentComplete;
                    });
                }
            }

        }
        #endregion

        /// <summary>
        /// A one-shot handler that detaches itself first. With a controller board, it then pulses
        /// the white LED with a 10 ms delay, moving to the UI thread when called from another
        /// thread.
        /// </summary>
        private void Camera_ShutterOpened()
        {
            _Owner.Camera.ShutterOpened -= Camera_ShutterOpened;

            if (_Owner.HasControllerBoard)
            {
                int iDelayInMsec = 10;

                if ((_Owner.ImagingSystemHost.HostDispatcher != null) && (_Owner.ImagingSystemHost.HostDispatcher.Thread != Thread.CurrentThread))
                {
                    _Owner.ImagingSystemHost.BeginInvokeOnUI(() =>
                    {
                        ImagingSystemHelper.TurnWhiteLEDOnOff(iDelayInMsec, _Owner, _Owner.ImagingSystemHost.HostDispatcher);
                    });
                }
                else
                {
                    ImagingSystemHelper.TurnWhiteLEDOnOff(iDelayInMsec, _Owner, _Owner.ImagingSystemHost.HostDispatcher);
                }
            }
        }

        /// <summary>
        /// Toggles the LED behaviour. When blinking was enabled, it stops blinking and turns the
        /// white LED on steadily through a cloned mono channel; otherwise it arms the shutter
        /// handler again and enables blinking. The field is written directly, so IsLEDBlinkEnabled
        /// raises no change event.
        /// </summary>
        public void WhiteLEDBlinkEnable()
        {
            if (_IsLEDBlinkEnabled)
            {
                _Owner.Camera.ShutterOpened -= Camera_ShutterOpened;
                
                // The lighting type is built by hand, with display name "White LED" and position
                // 3, and applied to a clone so the application's own channel keeps its light type.
                LightingType lightingType = new LightingType();
                lightingType.DisplayName = "White LED";
                lightingType.Position = 3;
                ImageChannelSettings channel = (ImageChannelSettings)_Owner.SelectedApplication.MonoImageChannelViewModel.Clone();
                
                channel.SelectedLightType = lightingType;

                ImagingSystemHelper.TurnOnSystemLighting(channel, _Owner.ImagingSystemHost.HostDispatcher);

                _IsLEDBlinkEnabled = false;
            }
            else
            {
                _Owner.Camera.ShutterOpened += Camera_ShutterOpened;
                _IsLEDBlinkEnabled = true;
            }
        }
    }
}
