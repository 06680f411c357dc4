/*
 * Sets up and holds the shared state of an imaging workstation view model. Initialize moves older
 * application data folders into the one named by its argument, opens the log, creates the camera
 * and configures the controller serial port. LoadConfigurationFile then fills the option
 * collections and system settings from filter.xml, lens.xml and the main config XML. Commands run
 * through one CommandMediator, whose state changes become IsBusy, IsIdle and IsConnected
 * notifications for bound views. Images are saved and loaded with their per-frame
 * ImageInfoViewModel carried as XML in each frame's metadata comment, and subclasses extend
 * configuration loading through two empty virtual hooks. Initialize must run before
 * LoadConfigurationFile, because that method writes to the logger directly.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.AccessControl;
using System.Xml;
using System.Xml.XPath;

using Prinetix.CameraLib;
using Prinetix.CommandLib;
using Prinetix.WPF.Framework;
using Prinetix.WPF.Framework.Patterns;
using dotFurther.Imaging;
using dotFurther.Imaging.Interfaces;

namespace Prinetix.ImagingSystem
{
    public class BaseImagingSystemViewModel : ViewModelBase, INavigationMediator
    {
        #region Member Variables

        /// <summary>
        /// Null until Initialize opens it and again after OnDispose. The public Log helpers check
        /// for null, so they do nothing outside that window, while both configuration loaders call
        /// it directly.
        /// </summary>
        protected Logger _Logger = null;
        protected string _CommonAppDataPath = null;
        protected string _LogFilePath = null;

        // Camera
        protected Camera _Camera = null;

        /// <summary>
        /// Created in Initialize with this view model and the application data path, then told to
        /// load its library info before the logger is opened.
        /// </summary>
        protected MasterLibraryViewModel _MasterLibraryViewModel = null;

        // Imaging View
        protected bool _IsLiveMode = false;
        /// <summary>
        /// RGB and fluorescence capture flags. IsCaptureMonochrome reports only the inverse of the
        /// RGB flag, so fluorescence capture with RGB off still counts as monochrome.
        /// </summary>
        protected bool _IsCaptureModeRGB = false;
        protected bool _IsCaptureModeFluorescence = false;
        protected bool _IsAcquiring = false;
        protected bool _IsCalculatingAutoExposure = false;
        protected DateTime _CaptureStartTime;
        protected double _EstimatedCaptureTime = 0.0;
        protected double _DelayBetweenFrames = 0.0;
        protected int _RGBChannelIndex = 0;
        /// <summary>
        /// Both settings objects are created in the constructor and then filled in place by the
        /// LiveMode and MarkerSettings sections of the config file, rather than replaced.
        /// </summary>
        protected LiveModeSettings _LiveModeSettings = null;
        protected MarkerSettings _MarkerSettings = null;

        // Filter Wheel
        protected ObservableCollection<FilterWheelType> _FilterWheelOptions = new ObservableCollection<FilterWheelType>();

        // Lens
        protected ObservableCollection<LensSettingType> _LensSettingTypeOptions = new ObservableCollection<LensSettingType>();
        protected ObservableCollection<LensType> _LensTypeOptions = new ObservableCollection<LensType>();
        protected ObservableCollection<LightingType> _LightingTypeOptions = new ObservableCollection<LightingType>();
        protected ObservableCollection<BinFactorType> _BinFactorOptions = new ObservableCollection<BinFactorType>();
        protected ObservableCollection<ApertureType> _ApertureTypeOptions = new ObservableCollection<ApertureType>();

        // Master Library
        protected ObservableCollection<TrayType> _TrayTypeOptions = new ObservableCollection<TrayType>();

        // Command Mediator
        protected CommandMediator _CommandMediator = new CommandMediator();

        // Camera
        protected CameraSettings _CameraSettings = new CameraSettings();

        // System Configuration
        protected SysConfigSettingsViewModel _SysConfigSettingsViewModel = new SysConfigSettingsViewModel();
        /// <summary>
        /// Starts true. LoadConfigurationFile forces it false when standalone or simulation mode is
        /// on, which makes IsConnected stop looking at the serial port.
        /// </summary>
        protected bool _HasControllerBoard = true;
        /// <summary>
        /// Default port name. It is replaced by the Port attribute of the config file's SerialPort
        /// element, or by a scan of the machine's ports when that element is absent.
        /// </summary>
        protected string _ControlBoardPortName = "COM1";
        /// <summary>
        /// One port object for the controller board. Initialize sets its line parameters, and every
        /// change of the port name is pushed into it.
        /// </summary>
        protected SerialPort _ControlBoardSerialPort = new SerialPort();

        /// <summary>
        /// Camera cooling setpoint in degrees Celsius, read from CCDTemperatureControl/SetPointDegC
        /// and set to -10.0 when that element is missing.
        /// </summary>
        protected double _SetpointTempDegC = 0.0;

        protected List<ImageChannelSettings> _ImageChannels = new List<ImageChannelSettings>();

        protected bool _IsExpandedView = true;

        protected bool _IsStandAloneMode = false;
        
        /// <summary>
        /// Set only by LoadConfigurationFile from ApplyMeanFilter/Value, defaulting to true; the
        /// public property is read-only.
        /// </summary>
        protected bool _ApplyMeanFilter = true;

        protected bool _IsFilterWheelHoming = false;

        protected int _multiCaptureSequenceCount = 1;

        protected System.Drawing.Rectangle[] _CropRect = null;

        // Windows 7 / 8 check for menu display.
        protected bool _IsWin8 = false;

        #endregion Member Variables

        #region Constructors

        /// <summary>
        /// Only the two settings objects are created here. Everything that touches disk, camera or
        /// registry is left to Initialize.
        /// </summary>
        public BaseImagingSystemViewModel() : base()
        {
            _LiveModeSettings = new LiveModeSettings();
            _MarkerSettings = new MarkerSettings();
        }
        #endregion Constructors

        #region Public Properties

        public ObservableCollection<FilterWheelType> FilterWheelOptions
        {
            get { return _FilterWheelOptions; }
            set { _FilterWheelOptions = value; }
        }

        public ObservableCollection<LensSettingType> LensSettingTypeOptions { get { return _LensSettingTypeOptions; } }
        public ObservableCollection<LensType> LensTypeOptions { get { return _LensTypeOptions; } }
        public ObservableCollection<LightingType> LightingTypeOptions { get { return _LightingTypeOptions; } }
        public ObservableCollection<BinFactorType> BinFactorOptions { get { return _BinFactorOptions; } }
        public ObservableCollection<ApertureType> ApertureTypeOptions { get { return _ApertureTypeOptions; } }
        public ObservableCollection<TrayType> TrayTypeOptions { get { return _TrayTypeOptions; } }

        public Camera Camera { get { return _Camera; } }
        public CameraSettings CameraSettings { get { return _CameraSettings; } }

        public SysConfigSettingsViewModel SysConfigSettings { get { return _SysConfigSettingsViewModel; } }

        public MasterLibraryViewModel MasterLibrary { get { return _MasterLibraryViewModel; } }

        public bool HasControllerBoard
        {
            get { return _HasControllerBoard; }
            set
            {
                _HasControllerBoard = value;
                OnPropertyChanged("HasControllerBoard");
            }
        }

        public SerialPort ControlBoardSerialPort { get { return _ControlBoardSerialPort; } }

        /// <summary>
        /// Also writes the name into the serial port. SerialPort throws InvalidOperationException
        /// when PortName changes while the port is open, so change it only with the port closed.
        /// </summary>
        public string ControllerBoardPortName
        {
            get { return _ControlBoardPortName; }
            set
            {
                _ControlBoardPortName = value;
                _ControlBoardSerialPort.PortName = _ControlBoardPortName;
                OnPropertyChanged("ControllerBoardPortName");
            }
        }

        public string CommonAppDataPath { get { return _CommonAppDataPath; } }
        public string LogFilePath { get { return _LogFilePath; } }

        /// <summary>
        /// Both read the mediator state live, so bindings refresh only when PropertyChanged is
        /// raised for them. ExecuteCommand, CancelCommand and the StateChanged handler raise it.
        /// </summary>
        public bool IsBusy { get { return (_CommandMediator.State == CommandMediatorState.Busy); } }
        public bool IsIdle { get { return (_CommandMediator.State == CommandMediatorState.Idle); } }
        /// <summary>
        /// Simulation mode counts as connected. Otherwise a camera type other than None is
        /// required, plus an open controller port when a board is expected. This reads _Camera
        /// directly, so outside simulation it needs Initialize to have created the camera.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (_CommandMediator.IsSimulationMode)
                    return true;
                else if (_HasControllerBoard)
                    return (_ControlBoardSerialPort.IsOpen && (_Camera.CameraType != CameraType.None));
                else
                    return (_Camera.CameraType != CameraType.None);
            }
        }
        public bool IsSimulationMode { get { return _CommandMediator.IsSimulationMode; } }
        public bool IsExpandedView
        {
            get { return _IsExpandedView; }
            set
            {
                _IsExpandedView = value;
                OnPropertyChanged("IsExpandedView");
            }
        }
        public bool IsCaptureMonochrome { get { return (!_IsCaptureModeRGB); } }
        /// <summary>
        /// Raises a change notification only when the value actually differs.
        /// </summary>
        public bool IsLiveMode
        {
            get { return _IsLiveMode; }
            set
            {
                if (_IsLiveMode != value)
                {
                    _IsLiveMode = value;
                    OnPropertyChanged("IsLiveMode");
                }
            }
        }
        public bool IsAcquiring
        {
            get { return _IsAcquiring; }
            set
            {
                _IsAcquiring = value;
                OnPropertyChanged("IsAcquiring");
            }
        }
        public bool IsCalculatingAutoExposure
        {
            get { return _IsCalculatingAutoExposure; }
            set
            {
                _IsCalculatingAutoExposure = value;
                OnPropertyChanged("IsCalculatingAutoExposure");
            }
        }
        public DateTime CaptureStartTime
        {
            get { return _CaptureStartTime; }
            set
            {
                if (_CaptureStartTime != value)
                {
                    _CaptureStartTime = value;

                }
            }
        }
        public double EstimatedCaptureTime
        {
            get { return _EstimatedCaptureTime; }
            set
            {
                _EstimatedCaptureTime = value;
                OnPropertyChanged("EstimatedCaptureTime");
            }
        }
        /// <summary>
        /// Negative values are clamped to zero: setting -2.5 stores 0.0. The equality test uses the
        /// unclamped value, so with 0.0 stored, setting -2.5 passes the test, stores 0.0 again and
        /// raises a notification.
        /// </summary>
        public double DelayBetweenFrames
        {
            get { return _DelayBetweenFrames; }
            set
            {
                if (_DelayBetweenFrames != value)
                {
                    _DelayBetweenFrames = Math.Max(0.0, value);
                    OnPropertyChanged("DelayBetweenFrames");
                }
            }
        }
        public int RGBChannelIndex
        {
            get { return _RGBChannelIndex; }
            set
            {
                if (_RGBChannelIndex != value)
                {
                    _RGBChannelIndex = value;
                    OnPropertyChanged("RGBChannelIndex");
                }
            }
        }
        public LiveModeSettings LiveModeSettings { get { return _LiveModeSettings; } }
        public MarkerSettings MarkerSettings { get { return _MarkerSettings; } }

        public bool ApplyMeanFilter { get { return _ApplyMeanFilter; } }

        /// <summary>
        /// Plain setter with no notification; LoadConfigurationFile overwrites the value on each
        /// load.
        /// </summary>
        public double SetpointTempDegC
        {
            get { return _SetpointTempDegC; }
            set { _SetpointTempDegC = value; }
        }

        /// <summary>
        /// No notification. LoadConfigurationFile sets it from StandAloneMode/Value and clears it
        /// again when simulation mode is on.
        /// </summary>
        public bool IsStandAloneMode
        {
            get { return _IsStandAloneMode; }
            set { _IsStandAloneMode = value; }
        }

        public bool IsFilterWheelHoming
        {
            get { return _IsFilterWheelHoming; }
            set
            {
                _IsFilterWheelHoming = value;
                OnPropertyChanged("IsFilterWheelHoming");
            }
        }

        public System.Drawing.Rectangle[] CropRect
        {
            get { return _CropRect; }
            set { _CropRect = value; }
        }

        /// <summary>
        /// Initialize sets the backing field from the OS version without going through this setter,
        /// so that assignment raises no notification.
        /// </summary>
        public bool IsWin8
        {
            get { return _IsWin8; }
            set
            {
                if (_IsWin8 != value)
                {
                    _IsWin8 = value;
                    OnPropertyChanged("IsWindows8");
                }
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Runs once at startup, in this order: move older data folders into the folder named by
        /// application, create the master library, open the log and hook the mediator events,
        /// create the camera, set the serial line parameters, force the camera driver's overscan
        /// registry value, and detect the OS version. The application string names both the data
        /// folder and the log file.
        /// </summary>
        public void Initialize(string application)
        {

            // The first two paths are fixed legacy folder names under the machine-wide
            // CommonApplicationData folder; the third is the folder for the application being
            // started. Data moves from the first to the second, then from the second to the third.
            string commonAppDataPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Prinetix\GelMan");
            string commonAppDataPath2 = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Prinetix\OmegaLum");
            string commonAppDataPath3 = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Prinetix\" + application);

            //
            // In case uninstaller was run on machine with program exe's not installed in the same folder for 
            // each of the Imaging Solution apps, do a manual cleanup of the folders in Common Application Data.
            // Also, do file renaming in case old GelMan app data paths are present.
            //
            if (Directory.Exists(commonAppDataPath) && !Directory.Exists(commonAppDataPath2))
            {
                // A move, not a copy, so the oldest folder disappears and its log is renamed after
                // the application. The block runs only while the intermediate folder does not yet
                // exist, so a later start finds nothing to do here.
                Directory.Move(commonAppDataPath, commonAppDataPath2);

                string oldLogFilePath = commonAppDataPath2 + "\\GelMan.log";
                string newLogFilePath = commonAppDataPath2 + "\\" + application + ".log";
                if(File.Exists(oldLogFilePath))
                    File.Move(oldLogFilePath, newLogFilePath);
            }
            // Runs when the intermediate folder exists but the application's own folder does not.
            // When application equals the intermediate folder's name, the third path equals the
            // second, it already exists, and nothing is copied.
            if (Directory.Exists(commonAppDataPath2) && !Directory.Exists(commonAppDataPath3))
            {
                // A recursive copy that leaves the source in place, so an application started
                // later under a different name copies from the same intermediate folder.
                DirectoryCopy(commonAppDataPath2, commonAppDataPath3, true);

                string oldLogFilePath = commonAppDataPath3 + "\\OmegaLum.log";
                string newLogFilePath = commonAppDataPath3 + "\\" + application + ".log";
                if (File.Exists(oldLogFilePath))
                {
                    File.Move(oldLogFilePath, newLogFilePath);
                    // Each carried-over file that exists gets its access rights changed by
                    // GrantAccess; missing files are skipped.
                    GrantAccess(newLogFilePath);
                }
                string configFile = commonAppDataPath3 + "\\config.xml";
                if(File.Exists(configFile))
                    GrantAccess(configFile);

                string userFile = commonAppDataPath3 + "\\user.xml";
                if (File.Exists(userFile))
                    GrantAccess(userFile);

                string filterFile = commonAppDataPath3 + "\\filter.xml";
                if (File.Exists(filterFile))
                    GrantAccess(filterFile);

                string lensFile = commonAppDataPath3 + "\\lens.xml";
                if (File.Exists(lensFile))
                    GrantAccess(lensFile);

                // The multi-channel file is carried over only for this one application name.
                if (application == "OmegaLumW")
                {
                    string multiChannelFile = commonAppDataPath3 + "\\MultiChannel.xml";
                    if (File.Exists(multiChannelFile))
                        GrantAccess(multiChannelFile);
                }
            }

            // The same path as the third migration path. The field feeds the public property, the
            // master library and the log path.
            _CommonAppDataPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Prinetix\" + application);
            CommonApplicationData commonAppData = new CommonApplicationData("Prinetix", application, true);
            CommonApplicationData commonAppMasterData = new CommonApplicationData("Prinetix", application + @"\Masters", true);
            _MasterLibraryViewModel = new MasterLibraryViewModel(this, _CommonAppDataPath);
			_MasterLibraryViewModel.LoadLibraryInfo();

            // The log file is named after application and sits in its data folder: application App
            // gives App.log there.
            _LogFilePath = System.IO.Path.Combine(_CommonAppDataPath, application + ".log");
            _Logger = new Logger();
            _Logger.Open(_LogFilePath);
            _Logger.LogAppConfigSettings();
            // The mediator writes to the same logger. Its Exception and StateChanged events are
            // wired here, so state notifications start only after Initialize.
            _CommandMediator.SetLogger(_Logger);
            _CommandMediator.Exception += new ExceptionDelegate(_CommandMediator_Exception);
            _CommandMediator.StateChanged += new StateChangedDelegate(_CommandMediator_StateChanged);

            _Logger.LogAppConfigSettings();
            _Logger.LogMessage("Creating camera driver class...");
            _Camera = new Camera();

            // SerialPort initialization
            _ControlBoardSerialPort.PortName = _ControlBoardPortName;
            // Controller link: 19200 baud, 8 data bits, no parity, one stop bit, no handshaking,
            // ASCII text. Reads and writes throw TimeoutException after 5000 ms. The port is
            // configured here but not opened.
            _ControlBoardSerialPort.BaudRate = 19200;
            _ControlBoardSerialPort.Parity = Parity.None;
            _ControlBoardSerialPort.DataBits = 8;
            _ControlBoardSerialPort.StopBits = StopBits.One;
            _ControlBoardSerialPort.Handshake = Handshake.None;
            _ControlBoardSerialPort.Encoding = System.Text.Encoding.ASCII;
            _ControlBoardSerialPort.WriteTimeout = 5000;
            _ControlBoardSerialPort.ReadTimeout = 5000;


            // This will modify the registry to use the 128 rows of overscan for the CCDs. This is necessary because
            // we cannot get dark frames to work with the current firmware for the CCD boards.
            //

            //get registry value
            const string regUserPath = @"Software\SBIG\SBIGUDRV\Readout";
            const string actualRegValue = "OverscanRows";
            try
            {
                // Opened writable under the current user hive. When the key is missing it is
                // created, so hklm is non-null from here on.
                Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regUserPath, true);
                //if the key does not exist, subkey would be null. In that case, we need to create the key. 
                if (hklm == null)
                    hklm = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(regUserPath);

                // An existing value is rewritten only when it is not already 128, and an absent
                // value is written. Either way the result is 128, and a log line appears only when
                // something changed.
                if (hklm.GetValue(actualRegValue) != null)
                {
                    // The cast expects an integer value. A value of another registry type throws
                    // InvalidCastException, which the catch below rethrows as a plain Exception
                    // with the same message, ending Initialize before the OS check.
                    int regValue = (int)hklm.GetValue(actualRegValue);
                    //if the value is 128, then no need to do anything
                    if (regValue != 128)
                    {
                        //otherwise set it to 128.
                        hklm.SetValue(actualRegValue, 128);
                        _Logger.LogMessage(string.Format("Setting Readout OverscanRows to {0}", 128));
                    }
                }
                else
                {
                    hklm.SetValue(actualRegValue, 128);
                    _Logger.LogMessage(string.Format("Setting Readout OverscanRows to {0}", 128));
                }
                if(hklm != null)
                    hklm.Close();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            // Determine if Windows 7 or Windows 8 for Open File menu settings.
            OperatingSystem os = Environment.OSVersion;
            // Version 6.2 identifies Windows 8; any other version leaves _IsWin8 false.
            if ((os.Version.Major == 6) && (os.Version.Minor == 2))
            {
                _IsWin8 = true;
            }
        }

        /// <summary>
        /// First renames the file to a .tmp name and back, after deleting any leftover .tmp file;
        /// failures in that step are swallowed. It then adds an allow rule to the path's access
        /// control and returns true. Exceptions from reading or writing the access control are not
        /// caught.
        /// </summary>
        private bool GrantAccess(string fullPath)
        {
            try
            {
                if(File.Exists(fullPath + ".tmp"))
                    File.Delete(fullPath + ".tmp");
                File.Move(fullPath, fullPath + ".tmp");
                File.Move(fullPath + ".tmp", fullPath);
            }
            catch
            { }

            DirectoryInfo dInfo = new DirectoryInfo(fullPath);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            

            dSecurity.AddAccessRule(new FileSystemAccessRule("everyone", FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);

            return true;
        }

        /// <summary>
        /// Creates the destination if needed, copies each file without overwriting, and recurses
        /// into every subdirectory when copySubDirs is true. A file already at the destination
        /// makes CopyTo throw IOException, which stops the copy and propagates out of Initialize.
        /// </summary>
        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dir.GetDirectories();

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, false);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

        /// <summary>
        /// Reads the whole file into an in-memory XPathDocument with DTDs ignored and no resolver
        /// set, so no external DTD or entity is fetched. The reader can be disposed on return
        /// because XPathDocument has already loaded every node.
        /// </summary>
        private static XPathDocument LoadXPathDocument(string path)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(path, settings))
            {
                return new XPathDocument(reader);
            }
        }

        /// <summary>
        /// Order matters. filter.xml fills the filter wheel list and lens.xml the aperture and
        /// lens-setting lists. The main file then fills lenses, lights, trays, bin factors and the
        /// scalar settings, and last the MarkerSettings section looks up its choices by Position in
        /// those filled lists. A missing attribute reads as an empty string, so int.Parse,
        /// double.Parse or bool.Parse throws FormatException and aborts the load with the lists
        /// partly filled.
        /// </summary>
        public virtual void LoadConfigurationFile(string configFile)
        {
            // Start by clearing all of our option lists
            _FilterWheelOptions.Clear();
            _LensTypeOptions.Clear();
            _LightingTypeOptions.Clear();
            _BinFactorOptions.Clear();
            _ApertureTypeOptions.Clear();
            _TrayTypeOptions.Clear();

            // Make sure our configuration file exists then load it
            if (!File.Exists(configFile))
            {
                // Thrown after the option lists were cleared, so a missing file leaves them empty.
                throw new ArgumentException("Configuration file does not exits: " + configFile);
            }

            // Option for user to have each instrument have specific filter set,
            // however it requires you have a copy of it in the root of the instrument directory
            string configDir = Path.GetDirectoryName(configFile);
            // Only a filter.xml beside the config file feeds the filter wheel list. Without it the
            // list stays empty, and a MarkerSettings FilterPosition finds no match.
            string newLocation = configDir + @"\filter.xml";
            if (File.Exists(newLocation))
            {
                _Logger.LogMessage(string.Format("Loading configuration file \"{0}\"...", newLocation));
                XPathDocument doc2 = LoadXPathDocument(newLocation);
                XPathNavigator nav2 = doc2.CreateNavigator();
                XPathNodeIterator it2 = nav2.Select("/Config/FilterWheel/Filter");
                while (it2.MoveNext())
                {
                    XPathNavigator currentNode = it2.Current;
                    FilterWheelType filterWheelType = new FilterWheelType();
                    filterWheelType.Position = int.Parse(currentNode.GetAttribute("Position", ""));
                    filterWheelType.DisplayName = currentNode.GetAttribute("DisplayName", "");
                    string offsets = currentNode.GetAttribute("Offsets", "");
                    // Offsets "12,-4" gives comma index 2, xOffset 12 and yOffset -4. With no
                    // comma (index -1) or a leading comma (index 0), both offsets keep their
                    // defaults.
                    int index1 = offsets.IndexOf(',');
                    if(index1 > 0)
                    {
                        filterWheelType.xOffset = int.Parse(offsets.Substring(0, index1));
                        filterWheelType.yOffset = int.Parse(offsets.Substring(index1 + 1));
                    }
                    _FilterWheelOptions.Add(filterWheelType);
                }
                doc2 = null;
                nav2 = null;
            }
            
            // If there is a new lens file, it will override the settings provided in the config.xml file
            string lensFile = Path.GetDirectoryName(configFile) + @"\lens.xml";
            // This method reads the aperture types, with their motor positions, and the lens
            // settings only from lens.xml.
            if (File.Exists(lensFile))
            {
                _Logger.LogMessage(string.Format("Loading configuration file \"{0}\"...", lensFile));
                XPathDocument xpathDoc = LoadXPathDocument(lensFile);
                XPathNavigator xpathNav = xpathDoc.CreateNavigator();

                // Read aperture
                XPathNodeIterator xpathIt = xpathNav.Select("/Config/ApertureTypes/Aperture");
                while (xpathIt.MoveNext())
                {
                    XPathNavigator currentNode = xpathIt.Current;

                    ApertureType apertureType = new ApertureType();
                    apertureType.Position = int.Parse(currentNode.GetAttribute("Position", ""));
                    apertureType.DisplayName = currentNode.GetAttribute("DisplayName", "");
                    apertureType.MotorPosition = int.Parse(currentNode.GetAttribute("MotorPosition", ""));
                    this._ApertureTypeOptions.Add(apertureType);
                }

                // Read lense setting
                xpathIt = xpathNav.Select("/Config/LensSettings/LensSetting");
                while (xpathIt.MoveNext())
                {
                    XPathNavigator currentNode = xpathIt.Current;

                    LensSettingType lensSetting = new LensSettingType();
                    lensSetting.DefaultFilterPosition = int.Parse(currentNode.GetAttribute("DefaultFilterPosition", ""));
                    lensSetting.DefaultTrayType = int.Parse(currentNode.GetAttribute("DefaultTrayType", ""));
                    lensSetting.DefaultApertureType = int.Parse(currentNode.GetAttribute("DefaultApertureType", ""));
                    lensSetting.FocusPosition = int.Parse(currentNode.GetAttribute("FocusPosition", ""));
                    this._LensSettingTypeOptions.Add(lensSetting);
                }
                xpathDoc = null;
                xpathNav = null;
            }

            // The main file is parsed after the two optional files, so the lists it fills come
            // after any filter, aperture and lens-setting entries already loaded.
            _Logger.LogMessage(string.Format("Loading configuration file \"{0}\"...", configFile));
            XPathDocument doc = LoadXPathDocument(configFile);
            XPathNavigator nav = doc.CreateNavigator();

            // Load in the lens types
            XPathNodeIterator it = nav.Select("/Config/LensTypes/Lens");
            while (it.MoveNext())
            {
                XPathNavigator currentNode = it.Current;
                LensType lens = new LensType();
                lens.Position = int.Parse(currentNode.GetAttribute("Position", ""));
                lens.DisplayName = currentNode.GetAttribute("DisplayName", "");
                _LensTypeOptions.Add(lens);
            }

            // Load in the lighting types
            it = nav.Select("/Config/Lights/Light");
            while (it.MoveNext())
            {
                XPathNavigator currentNode = it.Current;
                LightingType lightingType = new LightingType();
                lightingType.Position = int.Parse(currentNode.GetAttribute("Position", ""));
                lightingType.DisplayName = currentNode.GetAttribute("DisplayName", "");
                _LightingTypeOptions.Add(lightingType);
            }

            // Temporary
            try
            {
                // A malformed tray entry is swallowed here. Trays parsed before it stay in the
                // list, and the entries after it are skipped.
                it = nav.Select("/Config/TrayTypes/Tray");
                while (it.MoveNext())
                {
                    XPathNavigator currentNode = it.Current;
                    TrayType trayType = new TrayType();
                    trayType.Position = int.Parse(currentNode.GetAttribute("Position", ""));
                    trayType.DisplayName = currentNode.GetAttribute("DisplayName", "");
                    _TrayTypeOptions.Add(trayType);
                }
            }
            catch { }

            it = nav.Select("/Config/BinFactors/BinFactor");
            _BinFactorOptions.Clear();
            while (it.MoveNext())
            {
                XPathNavigator currentNode = it.Current;
                BinFactorType binfactorType = new BinFactorType();
                binfactorType.Position = int.Parse(currentNode.GetAttribute("Position", ""));
                binfactorType.HorizontalBins = int.Parse(currentNode.GetAttribute("HorizontalBins", ""));
                binfactorType.VerticalBins = int.Parse(currentNode.GetAttribute("VerticalBins", ""));
                binfactorType.DisplayName = currentNode.GetAttribute("DisplayName", "");
                _BinFactorOptions.Add(binfactorType);
            }

            _SysConfigSettingsViewModel.MasterGenerationBinningModes.Clear();
            foreach (BinFactorType binFactor in _BinFactorOptions)
            {
                // Each binning mode is written vertical bins first: VerticalBins 2 and
                // HorizontalBins 4 give "2x4". The list is rebuilt in _BinFactorOptions order, so
                // positions in both lists line up.
                _SysConfigSettingsViewModel.MasterGenerationBinningModes.Add(binFactor.VerticalBins.ToString() + "x" + binFactor.HorizontalBins.ToString());
            }


            it = nav.Select("/Config/UVLight");
            if (it.MoveNext())
            {
                // Left unchanged when UVLight is absent; unlike the settings below, it has no
                // fallback.
                _SysConfigSettingsViewModel.UVLightDelayMs = int.Parse(it.Current.GetAttribute("DelayMs", ""));
            }
            // When LEDLuminance is absent, a fixed default string is used.
            it = nav.Select("/Config/LEDLuminance");
            if (it.MoveNext())
            {
                _SysConfigSettingsViewModel.LEDLuminance = it.Current.GetAttribute("Value", "");
            }
            else
                _SysConfigSettingsViewModel.LEDLuminance = "C7";

            it = nav.Select("/Config/ApplyMeanFilter");
            if (it.MoveNext())
            {
                _ApplyMeanFilter = bool.Parse(it.Current.GetAttribute("Value", ""));
            }
            else
                _ApplyMeanFilter = true;

            it = nav.Select("/Config/CCDTemperatureControl");
            if (it.MoveNext())
            {
                // The setpoint is only stored here and used elsewhere; a non-numeric attribute
                // throws FormatException.
                _SetpointTempDegC = double.Parse(it.Current.GetAttribute("SetPointDegC", ""));
            }
            else
                _SetpointTempDegC = -10.0;

            // SimulationMode and StandAloneMode are read before the SerialPort section, because
            // the port scan below is skipped when either is on.
            it = nav.Select("/Config/SimulationMode");
            if (it.MoveNext())
            {
                _CommandMediator.IsSimulationMode = bool.Parse(it.Current.GetAttribute("Value", ""));
            }
            else
                _CommandMediator.IsSimulationMode = false;

            it = nav.Select("/Config/StandAloneMode");
            if (it.MoveNext())
            {
                _IsStandAloneMode = bool.Parse(it.Current.GetAttribute("Value", ""));
            }
            else
                _IsStandAloneMode = false;

            it = nav.Select("/Config/SerialPort");
            if (it.MoveNext())
            {
                // A configured port name is trimmed and used without any attempt to open it.
                _ControlBoardPortName = it.Current.GetAttribute("Port", "").Trim();
                _ControlBoardSerialPort.PortName = _ControlBoardPortName;
            }
            else
            {
                // Find the port we should use from the existing serial ports
                // But only if simulation mode is not on.
                // Into into empty port causes crash.
                if (!IsSimulationMode && !IsStandAloneMode)
                {
                    // Scans from the last listed port to the first and keeps the first one that
                    // opens, closing it again at once. With COM1 and COM3 listed, COM3 is tried
                    // first. If none opens, _ControlBoardPortName keeps its previous value; with
                    // no ports at all it becomes COM1.
                    string[] allPortNames = SerialPort.GetPortNames();
                    if (allPortNames.Length > 0)
                    {
                        for (int i = allPortNames.Length - 1; i >= 0; i--)
                        {
                            try
                            {
                                _ControlBoardSerialPort.PortName = allPortNames[i];
                                _ControlBoardSerialPort.Open();
                            }
                            catch
                            {
                                continue;
                            }

                            _ControlBoardSerialPort.Close();
                            _ControlBoardPortName = allPortNames[i];
                            break;
                        }
                    }
                    else _ControlBoardPortName = "COM1";

                    _ControlBoardSerialPort.PortName = _ControlBoardPortName;
                }
            }

            // Each LiveMode value is read by absolute path only when its element is present;
            // missing ones keep their existing LiveModeSettings values.
            it = nav.Select("/Config/LiveMode");
            while (it.MoveNext())
            {
                // Read Live Mode Settings
                XPathNavigator currentNode = it.Current;

                it = currentNode.Select("/Config/LiveMode/EnableLiveMode");
                if (it.MoveNext())
                    _LiveModeSettings.EnableLiveMode = bool.Parse(it.Current.GetAttribute("Value", ""));

                it = currentNode.Select("/Config/LiveMode/PollingSleepTime");
                if (it.MoveNext())
                    _LiveModeSettings.PollingSleepTime = int.Parse(it.Current.GetAttribute("TimeMs", ""));

                currentNode = it.Current;
                it = currentNode.Select("/Config/LiveMode/ExposureTime");
                if (it.MoveNext())
                    _LiveModeSettings.ExposureTime = double.Parse(it.Current.GetAttribute("TimeSec", ""));

                currentNode = it.Current;
                it = currentNode.Select("/Config/LiveMode/Timeout");
                if (it.MoveNext())
                    _LiveModeSettings.TimeOut = int.Parse(it.Current.GetAttribute("TimeSec", ""));

                currentNode = it.Current;
                it = currentNode.Select("/Config/LiveMode/Binning");
                if (it.MoveNext())
                    _LiveModeSettings.VertAndHorzBins = int.Parse(it.Current.GetAttribute("VertAndHorzBins", ""));
            }

            // binFactorIndex holds the Position being matched in each of the five lookups below,
            // not only bin factors. Each lookup takes the first option with that Position, and no
            // match leaves that marker setting unchanged.
            int binFactorIndex = 0;
            it = nav.Select("/Config/MarkerSettings");
            while (it.MoveNext())
            {
                XPathNavigator currentNode = it.Current;

                // Read all filters
                it = currentNode.Select("/Config/MarkerSettings/FilterPosition");
                if (it.MoveNext())
                {
                    binFactorIndex = int.Parse(it.Current.GetAttribute("Position", ""));
                    foreach (FilterWheelType filter in _FilterWheelOptions)
                    {
                        if (filter.Position == binFactorIndex)
                        {
                            _MarkerSettings.FilterWheelType = filter;
                            break;
                        }
                    }
                }

                // Read lighting
                it = currentNode.Select("/Config/MarkerSettings/LightingPosition");
                if (it.MoveNext())
                {
                    binFactorIndex = int.Parse(it.Current.GetAttribute("Position", ""));
                    foreach (LightingType lightingType in _LightingTypeOptions)
                    {
                        if (lightingType.Position == binFactorIndex)
                        {
                            _MarkerSettings.LightingType = lightingType;
                            break;
                        }
                    }
                }

                // Read aperture types
                it = currentNode.Select("/Config/MarkerSettings/AperturePosition");
                if (it.MoveNext())
                {
                    binFactorIndex = int.Parse(it.Current.GetAttribute("Position", ""));
                    foreach (ApertureType aperture in _ApertureTypeOptions)
                    {
                        if (aperture.Position == binFactorIndex)
                        {
                            _MarkerSettings.ApertureType = aperture;
                            break;
                        }
                    }
                }

                // Backwards compatibility only, existing XML files may not have tray setting
                it = currentNode.Select("/Config/MarkerSettings/TrayPosition");
                if (it.MoveNext())
                {
                    binFactorIndex = int.Parse(it.Current.GetAttribute("Position", ""));
                    foreach (TrayType tray in _TrayTypeOptions)
                    {
                        if (tray.Position == binFactorIndex)
                        {
                            _MarkerSettings.TrayType = tray;
                            break;
                        }
                    }
                }

                // Read binning mode
                it = currentNode.Select("/Config/MarkerSettings/BinFactorPosition");
                if (it.MoveNext())
                {
                    binFactorIndex = int.Parse(it.Current.GetAttribute("Position", ""));
                    foreach (BinFactorType binFactorType in _BinFactorOptions)
                    {
                        if (binFactorType.Position == binFactorIndex)
                        {
                            _MarkerSettings.BinFactorType = binFactorType;
                            break;
                        }
                    }
                }
            }

            // Simulation mode overrides standalone mode, and either one turns off the controller
            // board, so IsConnected then ignores the serial port. Example: SimulationMode true and
            // StandAloneMode true end with standalone false and no board.
            if(IsSimulationMode)
                _IsStandAloneMode = false;

            if(_IsStandAloneMode || IsSimulationMode)
                _HasControllerBoard = false;

            // Subclass hook, called last with the same navigator, so overrides see the lists and
            // settings already filled.
            LoadConfigurationExtras(nav);

            nav = null;
            doc = null;
        }

        /// <summary>
        /// Logs before checking that the file exists. The base class only parses the file and
        /// passes it to LoadRGBConfigurationExtras, so its whole effect comes from overrides.
        /// </summary>
        public virtual void LoadMultiChannelConfigurationFile(string configFile)
        {
            _Logger.LogMessage(string.Format("Loading configuration file \"{0}\"...", configFile));
            // Make sure our configuration file exists then load it
            if (!File.Exists(configFile))
            {
                throw new ArgumentException("Configuration file does not exits: " + configFile);
            }

            XPathDocument doc = LoadXPathDocument(configFile);
            XPathNavigator nav = doc.CreateNavigator();

            // The base hook is empty, so without an override the parsed file is discarded.
            LoadRGBConfigurationExtras(nav);

            nav = null;
            doc = null;
        }

        /// <summary>
        /// Raises IsBusy and IsIdle before the command runs. The mediator's StateChanged event
        /// raises them again once its state actually changes.
        /// </summary>
        public ExecutionState ExecuteCommand(BaseCommand command)
        {
            OnPropertyChanged("IsBusy");
            OnPropertyChanged("IsIdle");
            return _CommandMediator.ExecuteCommand(command);
        }

        /// <summary>
        /// Notifies after Cancel returns, so bindings see the state reached after cancellation.
        /// </summary>
        public void CancelCommand()
        {
            _CommandMediator.Cancel();
            OnPropertyChanged("IsBusy");
            OnPropertyChanged("IsIdle");
        }

        /// <summary>
        /// Requires a non-null image with at least one frame. Each frame whose metadata Tag is an
        /// ImageInfoViewModel gets that info written as XML into its metadata Comment before
        /// saving; other frames keep their existing comment. LoadImage reads the same comment back.
        /// </summary>
        public void SaveImage(ImageFile imageFile, string filePath, System.Windows.Media.Imaging.TiffCompressOption tiffCompression = System.Windows.Media.Imaging.TiffCompressOption.None)
        {
            if (imageFile == null)
                throw new ArgumentNullException("Image file cannot be null.");
            if (imageFile.ImageFrames.Count == 0)
                throw new ArgumentException("Image file does not have any image frames to save.");

            // Store the XML to the image comment
            foreach (ImageFrame frame in imageFile.ImageFrames)
            {
                if (frame != null && frame.Metadata != null)
                {
                    ImageInfoViewModel ivm = frame.Metadata.Tag as ImageInfoViewModel;
                    if (ivm != null)
                    {
                        string imageXmlFragment = ivm.GetImageInfoAsXml();
                        frame.Metadata.Comment = imageXmlFragment;
                    }
                }
            }

            imageFile.SaveFile(filePath, tiffCompression);
        }

        /// <summary>
        /// Reverses SaveImage: each frame's comment is parsed into a fresh ImageInfoViewModel and
        /// stored as its metadata Tag. Frames with an empty comment, or one that fails to parse,
        /// get no Tag.
        /// </summary>
        public ImageFile LoadImage(string filePath)
        {
            ImageFile imageFile = new ImageFile();
            imageFile.OpenFile(filePath);

            // Read the XML from to the image comment
            foreach (ImageFrame frame in imageFile.ImageFrames)
            {
                if (frame != null)
                {
                    ImageInfoViewModel ivm = new ImageInfoViewModel();
                    if (frame.Metadata != null)
                    {
                        string imageXmlFragment = frame.Metadata.Comment;
                        if (!string.IsNullOrEmpty(imageXmlFragment))
                        {
                            try
                            {
                                ivm.ParseImageInfo(imageXmlFragment);
                                frame.Metadata.Tag = ivm;
                            }
                            catch(Exception ex)
                            {
                                // A parse failure is logged through LogException, which also
                                // copies the log to a FatalError backup, and loading continues
                                // with the next frame.
                                LogException(string.Format("Error parsing image xml comment. File: {0}",filePath), ex);
                            }
                        }
                    }
                    else
                    {
                        // Frames without metadata get an empty metadata object, so every non-null
                        // frame has non-null Metadata after loading.
                        frame.SetMetadata(new ImageFrameMetadata());
                    }
                }
            }

            return imageFile;
        }

        /// <summary>
        /// Does nothing before Initialize or after OnDispose, when the logger is null.
        /// </summary>
        public void LogMessage(string msg)
        {
            if (_Logger != null)
                _Logger.LogMessage(msg);
        }

        /// <summary>
        /// Each logged exception also copies the log file to a FatalError backup through
        /// BackUpLogFile; nothing happens when the logger is null.
        /// </summary>
        public void LogException(string header, Exception ex)
        {
            if (_Logger != null)
            {
                _Logger.LogException(header, ex);
                BackUpLogFile();
            }
        }

        /// <summary>
        /// Backs up log file upon fatal exceptions.
        /// </summary>
        public void BackUpLogFile()
        {
            // All errors are swallowed, so a failed backup never reaches the caller. The first
            // backup is FatalError.log, and later ones take the lowest free number:
            // FatalError_1.log, FatalError_2.log and so on.
            try
            {
                FileInfo fileInfo = new FileInfo(_LogFilePath);
                string backupFileName = System.IO.Path.Combine(fileInfo.Directory.FullName, "FatalError.log");
                if (!File.Exists(backupFileName))
                {
                    File.Copy(_LogFilePath, backupFileName);
                    GrantAccess(backupFileName);
                }
                else
                {
                    string baseName = System.IO.Path.Combine(fileInfo.Directory.FullName, "FatalError");
                    int backupNum = 0;
                    do
                    {
                        backupNum++;
                        backupFileName = baseName + "_" + backupNum + ".log";
                    } 
                    while (File.Exists(backupFileName));
                    File.Copy(_LogFilePath, backupFileName);
                    // Implement a maximum of 3 backup files.
                    if (backupNum >= 4)
                    {
                        // Example: with FatalError.log and _1 to _3 present, the copy lands in _4
                        // (backupNum 4). FatalError.log is then deleted and _1 through _4 each
                        // move down one name, leaving FatalError.log and _1 to _3, with the newest
                        // in _3. A failure partway stops the shifting and leaves the names as far
                        // as it got.
                        try
                        {
                            File.Delete(baseName + ".log");
                            File.Move(baseName + "_1.log", baseName + ".log");
                            string delFilename1 = baseName + "_2.log";
                            File.Move(delFilename1, baseName + "_1.log");
                            string delFilename2 = baseName + "_3.log";
                            File.Move(delFilename2, baseName + "_2.log");
                            string delFilename3 = baseName + "_4.log";
                            File.Move(delFilename3, baseName + "_3.log");
                        }
                        catch
                        { }
                    }
                }
            }
            catch
            { }
        }

        public void LogEmptyLine()
        {
            if (_Logger != null)
                _Logger.LogEmptyLine();
        }

        public void LogParamValuePair(string paramName, string paramValue)
        {
            if (_Logger != null)
                _Logger.LogParamValuePair(paramName, paramValue);
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Empty hook called at the end of LoadConfigurationFile with the main config navigator;
        /// overrides read extra elements from it.
        /// </summary>
        protected virtual void LoadConfigurationExtras(XPathNavigator xpathNav)
        {
        }

        /// <summary>
        /// Empty hook that receives the navigator of the file passed to
        /// LoadMultiChannelConfigurationFile.
        /// </summary>
        protected virtual void LoadRGBConfigurationExtras(XPathNavigator xpathNav)
        {
        }

        #endregion Protected Methods

        #region Event Handlers

        /// <summary>
        /// Turns each mediator state change into IsBusy, IsIdle and IsConnected notifications. The
        /// state argument is unused because those properties read the mediator directly.
        /// </summary>
        private void _CommandMediator_StateChanged(CommandMediator sender, CommandMediatorState state)
        {
            OnPropertyChanged("IsBusy");
            OnPropertyChanged("IsIdle");
            OnPropertyChanged("IsConnected");
        }

        private void _CommandMediator_Exception(CommandMediator sender, Exception handledException)
        {
        }

        #endregion Event Handlers

        #region Dispose

        /// <summary>
        /// Closes the log and clears the field, after which the Log helpers do nothing.
        /// </summary>
        protected override void OnDispose()
        {
            if (_Logger != null)
            {
                _Logger.Close();
                _Logger = null;
            }
        }
        #endregion Dispose
    }
}
