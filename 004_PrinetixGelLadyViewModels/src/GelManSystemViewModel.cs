/*
 * Acts as the root view model of the imaging application: it creates the child view models, loads
 * application definitions from single-channel config.xml and multi-channel MultiChannel.xml files,
 * and writes per-user custom applications back into those same files. Loading fills _Applications,
 * and assigning SelectedApplication pushes the chosen app's channel and display flags into
 * DarkRoom and ImageProcessing. Setting UserLoggedIn to true appends admin and user custom apps,
 * renaming clashing names in their source files, and then re-sorts the list. Connect starts a
 * command whose completion handler runs on the UI thread, retries or shuts down on failure, and
 * fills the crop rectangles that IsChemiApplication reads.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Windows.Input;
using Microsoft.Win32;
using System.Xml;
using System.Xml.XPath;
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows;

using Prinetix.WPF.Framework;
using Prinetix.CommandLib;
using Prinetix.Common.Interfaces;
using Prinetix.ImagingSystem;
using SELVEZA.Image;
using Prinetix.CameraLib;
using Prinetix.Imaging.Processing;
using System.Windows.Threading;

namespace Prinetix.GelGirl.ViewModels
{
    public partial class GelManSystemViewModel: BaseImagingSystemViewModel
    {
        /// <summary>
        /// Name of the placeholder application that LoadApplicationDef appends once. Selecting an
        /// application with this name turns it into an editable copy of the app that was selected
        /// just before.
        /// </summary>
        private const String CUSTOMAPP = "Custom";
        /// <summary>
        /// Guards the single append of the Custom placeholder. Later calls to LoadApplicationDef,
        /// such as the per-user loads at login, therefore do not add a second placeholder.
        /// </summary>
        private bool bCustomAppCreated = false;

        private IImagingSystemHost _UIHost;
        private GelManExposureType _GelManExposureType;
        private ImageProcessingViewModel _ImageProcessingViewModel;
        private DarkRoomViewModel _DarkRoomViewModel;
        private ImageGalleryViewModel _ImageGalleryViewModel;
        private UserSettingsViewModel _UserSettingsViewModel;
        private GelManApplication _SelectedApplication;
        private bool _HasCustomApplication;
        private MainWindowViewModel _MainWindowViewModel;
        private AdminSettingsViewModel _AdminSettingsViewModel;
        private SendMailSettingsViewModel _SendMailSettingsViewModel;
        private RemoveCustomAppViewModel _RemoveCustomApplication;
        private EmissionFiltersEditViewModel _EmissionFiltersEdit;
        private BuildFlatFieldViewModel _BuildFlatFieldViewModel;
        private DeleteFlatFieldViewModel _DeleteFlatField;
        private FocusCalibrationViewModel _FocusCalibrationViewModel;
        private MultiChannelExposureViewModel _MultiChannelExposureViewModel;
        private ApplyMarkerViewModel _ApplyMarkerViewModel;
        private SystemUtilitiesViewModel _SystemUtilitiesViewModel;
        private bool _UserLoggedIn;
        private bool _IsChemiApplication;
        private string _customAppName;
        private bool _isCustomApp;
        private bool _showAppConfig;

        /// <summary>
        /// Holds the names of the custom applications loaded from the admin and current-user files,
        /// after any renaming for clashes. RemoveCustomApps uses it to strip those apps from
        /// _Applications, and ResolveConflictAppName checks new names against it.
        /// </summary>
        private List<string> _customAppList = new List<string>();
        /// <summary>
        /// Holds the names that GetCustomApplicationList reads from the current user's own files.
        /// Admin apps are not included unless the user is admin, and the count of this list drives
        /// HasCustomApplication.
        /// </summary>
        private ObservableCollection<string> _UserCustomAppList = new ObservableCollection<string>();
        private String _LoginHeaderText = "Login";
        private String _VersionString = String.Empty;
        private List<IImage> _MarkerImageList = new List<IImage>();

        /// <summary>
        /// Used both for base initialization and as the first part of the per-user folder that
        /// GetLoggedInUserConfigPath builds.
        /// </summary>
        public static readonly string ApplicationName = "OmegaLumW";
        
        #region Construction

        /// <summary>
        /// Initialize runs before any child view model exists. UserSettings is created and
        /// initialized before the rest, and every child receives this instance as its parent.
        /// </summary>
        public GelManSystemViewModel(IImagingSystemHost uiHost)
            : base()
        {
            _UIHost = uiHost;
            Initialize(ApplicationName);

            _UserSettingsViewModel = new UserSettingsViewModel(this);
            _UserSettingsViewModel.Initialize();
            _DarkRoomViewModel = new DarkRoomViewModel(this);
            _ImageGalleryViewModel = new ImageGalleryViewModel(this);
            _ImageProcessingViewModel = new ImageProcessingViewModel(this);
            _MainWindowViewModel = new MainWindowViewModel(this);

            _AdminSettingsViewModel = new AdminSettingsViewModel(this);
            _SendMailSettingsViewModel = new SendMailSettingsViewModel(this);
            _RemoveCustomApplication = new RemoveCustomAppViewModel(this);
            _EmissionFiltersEdit = new EmissionFiltersEditViewModel(this);
            _BuildFlatFieldViewModel = new BuildFlatFieldViewModel(this);
            _DeleteFlatField = new DeleteFlatFieldViewModel(this);
            _FocusCalibrationViewModel = new FocusCalibrationViewModel(this);
            _MultiChannelExposureViewModel = new MultiChannelExposureViewModel(this);
            _ApplyMarkerViewModel = new ApplyMarkerViewModel(this);
            _SystemUtilitiesViewModel = new SystemUtilitiesViewModel(this);
        }
        public string GetLoggedInUserConfigPath(string loginUser)
        {
            CommonApplicationData applicationData = new CommonApplicationData("Prinetix", ApplicationName + "\\Users\\" + loginUser, true);
            return applicationData.ApplicationFolderPath;
        }

        // Create custom app entry in config file
        public void CreateCustomAppEntry(GelManApplication gelManApp)
        {
            // Writes one Application element into the current user's config.xml, in the
            // single-channel layout that LoadApplicationDef reads. Only the app's
            // SelectedImageChannel is recorded, together with the app-level marker flags and the
            // current dark room flags.
            string loginUser = UserSettings.CurrentUser.UserName;
            string configFilePath = GetLoggedInUserConfigPath(loginUser) + "\\config.xml";

            // Retrieve and/or create new config xml file.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            XmlNode applicationsNode = null;
            Boolean bLoadOk = false;
            // If the file exists, it is loaded and the new entry goes under its first Applications
            // element. Otherwise a fresh Config/Applications tree is built in memory and written
            // by the Save at the end of the method.
            if (File.Exists(configFilePath))
            {
                xmlDoc.Load(configFilePath);
                bLoadOk = true;
                XmlNodeList listApplication = xmlDoc.GetElementsByTagName("Applications");
                applicationsNode = listApplication.Item(0);
            }
            if (!bLoadOk)
            {
                xmlDoc.CreateComment("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
                XmlNode rootNode = xmlDoc.CreateElement("Config");
                xmlDoc.AppendChild(rootNode);
                applicationsNode = xmlDoc.CreateElement("Applications");
                rootNode.AppendChild(applicationsNode);
            }
            // Create Application node and set attributes.
            XmlNode appNode = xmlDoc.CreateElement("Application");
            applicationsNode.AppendChild(appNode);

            XmlAttribute attr = xmlDoc.CreateAttribute("Name");
            attr.Value = gelManApp.Name;
            appNode.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("BinMode");
            // BinMode stores the bin option's display name, which GetBinMode matches
            // case-insensitively when the file is loaded again.
            attr.Value = gelManApp.SelectedImageChannel.BinningFactor.DisplayName;
            appNode.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("DefaultExposureType");
            attr.Value = gelManApp.SelectedImageChannel.SelectedExposureType.ToString();
            appNode.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("ExposureTypes");
            string[] listExposureTypes = Enum.GetNames(typeof(GelManExposureType));
            int customTypeCount = gelManApp.SelectedImageChannel.ExposureTypes.Count;
            // When the channel allows as many exposure types as the enum has names, the value is
            // the keyword All. Otherwise the names are joined with commas; for example, a channel
            // that allows only MULTIPLE_EXPOSURE writes MULTIPLE_EXPOSURE.
            // SetApplicationExposureType reads either form back.
            if (customTypeCount == listExposureTypes.Length)
            {
                attr.Value = "All";	// Same as all exposure types
            }
            else
            {
                attr.Value = "";
                foreach (GelManExposureType type in gelManApp.SelectedImageChannel.ExposureTypes)
                {
                    attr.Value += type.ToString();
                    attr.Value += ",";
                }
                attr.Value = attr.Value.Substring(0, attr.Value.Length - 1); // Remove the last ","
            }
            appNode.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("DefaultLightSource");
            attr.Value = gelManApp.SelectedImageChannel.SelectedLightType.DisplayName;
            appNode.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("LightSources");
            int count = gelManApp.SelectedImageChannel.LightTypes.Count;
            // Follows the same All-or-list rule, compared against the full _LightingTypeOptions
            // count. Light sources are stored by display name, with no spaces after the commas.
            if (count == _LightingTypeOptions.Count)
            {
                attr.Value = "All";	// Same as all list
            }
            else
            {
                attr.Value = "";
                foreach (LightingType type in gelManApp.SelectedImageChannel.LightTypes)
                {
                    attr.Value += type.DisplayName;
                    attr.Value += ",";
                }
                attr.Value = attr.Value.Substring(0, attr.Value.Length - 1); // Remove the last ","
            }
            appNode.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("DefaultFilterPosition");
            attr.Value = gelManApp.SelectedImageChannel.SelectedEmissionFilter.Position.ToString();
            appNode.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("FilterPositions");
            count = gelManApp.SelectedImageChannel.EmissionFilters.Count;
            // Filters are stored by wheel position, so filters at positions 1 and 3 give 1,3.
            // SetApplicationFilterType splits and parses this back to integers, and All restores
            // every filter option.
            if (count == _FilterWheelOptions.Count)
            {
                attr.Value = "All";	// Same as all list
            }
            else
            {
                attr.Value = "";
                foreach (FilterWheelType filter in gelManApp.SelectedImageChannel.EmissionFilters)
                {
                    attr.Value += filter.Position;
                    attr.Value += ",";
                }
                attr.Value = attr.Value.Substring(0, attr.Value.Length - 1); // Remove the last ","
            }
            appNode.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("DefaultApertureType");
            // Aperture and tray are stored by position number, which matches the Convert.ToInt32
            // lookups in SetApplicationApertureType and SetApplicationTrayType.
            attr.Value = gelManApp.SelectedImageChannel.SelectedApertureType.Position.ToString();
            appNode.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("DefaultTrayType");
            attr.Value = gelManApp.SelectedImageChannel.SelectedTrayType.Position.ToString();
            appNode.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("ExposureTime");
            attr.Value = gelManApp.SelectedImageChannel.ExposureTime.ToString();
            appNode.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("MarkersAllowed");
            attr.Value = gelManApp.MarkersAllowed.ToString();
            appNode.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("NumCaptureFrames");
            attr.Value = gelManApp.SelectedImageChannel.NumCaptureFrames.ToString();
            appNode.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("ShowMarkers");
            attr.Value = gelManApp.ShowMarkers.ToString();
            appNode.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("NegateImage");
            // The three display flags are taken from the current DarkRoom state rather than from
            // the application object. Toggles made in the dark room are therefore what gets saved
            // with the app.
            attr.Value = DarkRoom.IsNegative.ToString();
            appNode.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("AutoContrastImage");
            attr.Value = DarkRoom.IsAutoContrast.ToString();
            appNode.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("ShowSaturation");
            attr.Value = DarkRoom.IsSaturated.ToString();
            appNode.Attributes.Append(attr);


            // Per-frame times are written only for a multiple-exposure channel with more than one
            // frame. They are joined in frame order, so frames of 0.5, 1 and 2 seconds give
            // 0.5,1,2. LoadApplicationDef reads this attribute back under the same two conditions.
            if (gelManApp.SelectedImageChannel.NumCaptureFrames > 1 && gelManApp.SelectedImageChannel.SelectedExposureType == GelManExposureType.MULTIPLE_EXPOSURE)
            {
                String expTimeList = string.Empty;

                foreach (ImageCaptureFrame frame in gelManApp.SelectedImageChannel.CaptureFrames)
                {
                    if (String.IsNullOrEmpty(expTimeList))
                        expTimeList = frame.ExposureTime.ToString();
                    else
                        expTimeList = expTimeList + "," + frame.ExposureTime.ToString();
                }
                attr = xmlDoc.CreateAttribute("MultipleExposureTime");
                attr.Value = expTimeList;
                appNode.Attributes.Append(attr);
            }
            // Saving overwrites the whole file. Existing Application elements stay in place and
            // the new one is appended after them.
            xmlDoc.Save(configFilePath);
        }

        // Load user defined customer apps from admin and the current user.
        // Admin List will always be available for all the current user.
        public void LoadUserCustomApps()
        {
            // Rebuilds _customAppList before loading. _Applications itself is not cleared here, so
            // the apps found are appended after those already loaded, including the Custom
            // placeholder.
            XPathDocument xpathDoc = null;
            XPathNavigator xpathNav = null;
            _customAppList.Clear();

            // Retrieve list from Admin account
            string configFilePath = GetLoggedInUserConfigPath("admin") + "\\config.xml";
            if (File.Exists(configFilePath))
            {
                xpathDoc = new XPathDocument(configFilePath);
                xpathNav = xpathDoc.CreateNavigator();
                LoadApplicationDef(xpathNav, _customAppList, true);
            }

            string multiChannelPath = GetLoggedInUserConfigPath("admin") + "\\MultiChannel.xml";
            if (File.Exists(multiChannelPath))
            {
                xpathDoc = new XPathDocument(multiChannelPath);
                xpathNav = xpathDoc.CreateNavigator();

                // Passing _customAppList as the list sends each loaded name through
                // ResolveConflictAppName and records it. This applies to single-channel and
                // multi-channel files alike.
                LoadRGBApplicationDef(xpathNav, _customAppList, true);
            }

            string loginUser = UserSettings.CurrentUser.UserName;
            // An admin login stops here, because its own files were just read as the admin lists.
            if (String.Equals(loginUser, "admin", StringComparison.OrdinalIgnoreCase))
                return;

            // Retrieve list from loin user account
            configFilePath = GetLoggedInUserConfigPath(loginUser) + "\\config.xml";
            if (File.Exists(configFilePath))
            {
                xpathDoc = new XPathDocument(configFilePath);
                xpathNav = xpathDoc.CreateNavigator();
                LoadApplicationDef(xpathNav, _customAppList, false);
            }

            multiChannelPath = GetLoggedInUserConfigPath(loginUser) + "\\MultiChannel.xml";
            if (File.Exists(multiChannelPath))
            {
                xpathDoc = new XPathDocument(multiChannelPath);
                xpathNav = xpathDoc.CreateNavigator();
                LoadRGBApplicationDef(xpathNav, _customAppList, false);
            }
        }

        public List<string> CustomAppList
        {
            get { return _customAppList; }
        }

        public ObservableCollection<string> UserCustomAppList
        {
            get { return _UserCustomAppList; }
            set
            {
                // Replacing the collection raises no property notification, unlike the other
                // setters in this class.
                if (value != _UserCustomAppList)
                {
                    _UserCustomAppList = value;
                }
            }
        }

        public List<IImage> MarkerImageList
        {
            get { return _MarkerImageList; }
            set
            {
                // Notifies only when a different list instance is assigned. Changes made inside
                // the same list are not announced.
                if (_MarkerImageList != value)
                {
                    _MarkerImageList = value;
                    this.OnPropertyChanged("MarkerImageList");
                }
            }
        }
        public bool HasCustomApplication
        {
            get
            {
                // Reading the property recomputes the stored flag from the list count whenever the
                // list is non-null. A value set earlier through the setter is therefore overridden
                // on the next read.
                if (_UserCustomAppList != null)
                {
                    _HasCustomApplication = (_UserCustomAppList.Count > 0);
                }
                return _HasCustomApplication;
            }
            set
            {
                if (value != _HasCustomApplication)
                {
                    _HasCustomApplication = value;
                    this.OnPropertyChanged("HasCustomApplication");
                }
            }
        }

        public void RemoveCustomApps()
        {
            // Removes each loaded admin and user custom app from _Applications and clears the
            // custom state, then selects the first remaining app.
            if (_customAppList.Count == 0)		// no user custom app
                return;

            // Find all user custom app in the app list and remove them.
            foreach (string customApp in _customAppList)
            {
                // Only the first app with a matching name is removed. The break after Remove is
                // required because continuing to enumerate an ObservableCollection after it has
                // changed throws.
                foreach (GelManApplication app in _Applications)
                {
                    if (customApp == app.Name)
                    {
                        _Applications.Remove(app);
                        break;
                    }
                }
            }
            _UserCustomAppList.Clear();
            HasCustomApplication = false;
            // Selection moves to whatever app is now first, which runs the SelectedApplication
            // setter and its DarkRoom and ImageProcessing updates.
            this.SelectedApplication = _Applications[0];
        }

        private GelManMode _GelManMode = GelManMode.Login;

        public String LoginHeaderText
        {
            get { return _LoginHeaderText; }
            set
            {
                _LoginHeaderText = value;
                this.OnPropertyChanged("LoginHeaderText");
            }
        }

        public Boolean UserLoggedIn
        {
            get { return _UserLoggedIn; }
            set
            {
                _UserLoggedIn = value;
                if (value == true)
                {
                    LoginHeaderText = "Logout";

                    // The login steps run in this order. LoadUserCustomApps appends the custom
                    // apps and may rename clashing entries inside the user's files.
                    // GetCustomApplicationList then reads the user's names from those same,
                    // already renamed files. Finally the whole list is re-sorted.
                    LoadUserCustomApps();	// Append user custom apps.
                    GetCustomApplicationList();
                    this.HasCustomApplication = (_UserCustomAppList.Count > 0);

                    // Sorting uses the default ordering of GelManApplication. A new collection is
                    // assigned through Applications, so the property raises its own change
                    // notification.
                    ObservableCollection<GelManApplication> sortedApps = new ObservableCollection<GelManApplication>(_Applications.OrderBy(d => d));
                    this.Applications = sortedApps;
                }
                else LoginHeaderText = "Login";
                this.OnPropertyChanged("UserLoggedIn");
            }
        }

        public String VersionString
        {
            get { return _VersionString; }
            set
            {
                _VersionString = value;
                this.OnPropertyChanged("VersionString");
            }
        }

        public IImagingSystemHost ImagingSystemHost
        {
            get { return _UIHost; }
        }

        public GelManMode GelManMode
        {
            get { return _GelManMode; }
            set
            {
                _GelManMode = value;
                // Entering Login clears the login flag, which also sets the header back to Login,
                // and clears the user settings form objects.
                if (value == GelManMode.Login)
                {
                    UserLoggedIn = false;
                    UserSettings.ClearFormObjects();
                }
                else if (value == GelManMode.DarkRoom)
                {
                    // Entering the dark room copies its current display flags into image
                    // processing and drops the image that was shown before.
                    ImageProcessing.EnableSaturation = DarkRoom.IsSaturated;
                    ImageProcessing.EnableNegativeImage = DarkRoom.IsNegative;
                    ImageProcessing.EnableAutoContrast = DarkRoom.IsAutoContrast;
                    _DarkRoomViewModel.IImage = null;
                    _DarkRoomViewModel.ImageSource = null;
                }
                else if (value == GelManMode.ImageGallerySELVEZA && ImageGallerySELVEZA.ActiveDocument != null)
                {
                    // Entering the gallery restores the flags saved with the active document's
                    // acquisition. With no open document, the mode changes and no flags are
                    // copied.
                    ImageProcessing.EnableSaturation = ImageGallerySELVEZA.ActiveDocument.AcquireState.SaturationEnabled;
                    ImageProcessing.EnableNegativeImage = ImageGallerySELVEZA.ActiveDocument.AcquireState.NegativeDisplay;
                    ImageProcessing.EnableAutoContrast = ImageGallerySELVEZA.ActiveDocument.AcquireState.AutoContrast;
                }
                this.OnPropertyChanged("GelManMode");
                // Both names are raised because GelManModeIndex is an integer view of the same
                // field.
                this.OnPropertyChanged("GelManModeIndex");
            }
        }

        public Int32 GelManModeIndex
        {
            get { return (int)_GelManMode; }
            set
            {
                // The integer is cast straight to GelManMode, so it depends on the enum's numeric
                // values. Switching to any mode other than DarkRoom while live mode is on turns
                // live mode off.
                this.GelManMode = (GelManMode)value;
                if (this.GelManMode != GelManMode.DarkRoom)
                {
                    if (this.IsLiveMode == true)
                    {
                        DarkRoom.EnableLiveMode = false;
                    }
                }
            }
        }

        /// <summary>
        /// Holds every selectable application: the loaded definitions, the Custom placeholder and
        /// any custom apps appended at login.
        /// </summary>
        private ObservableCollection<GelManApplication> _Applications = new ObservableCollection<GelManApplication>();

        public GelManApplication SelectedApplication
        {
            get { return _SelectedApplication; }
            set
            {
                if (value != _SelectedApplication)
                {
                    // The custom branch needs both an old and a new app, so the very first
                    // assignment never creates a custom copy. At this point _SelectedApplication
                    // still holds the old app, which GenerateDefaultAppName and UpdateCustomApp
                    // copy from. For example, going from an app named Gel to Custom sets
                    // CustomAppName to Gel 1 when no app has that name yet.
                    if (_SelectedApplication != null && value != null)
                    {
                        if (value.Name == CUSTOMAPP && IsCustomApp == false)
                        {
                            CustomAppName = GenerateDefaultAppName();
                            UpdateCustomApp(value);
                            IsCustomApp = true;
                            IsChemiApplication = false;
                        }
                        else
                            IsCustomApp = false;
                    }
                    // The field is assigned after the custom branch and before the chemi check,
                    // because the IsChemiApplication setter reads the new app's selected channel
                    // through _SelectedApplication.
                    _SelectedApplication = value;

                    if (_SelectedApplication != null)
                    {
                        // This block is skipped for a custom copy, because UpdateCustomApp has
                        // already chosen its channel. Otherwise an RGB app selects the channel at
                        // _RGBChannelIndex and a mono app selects its first channel.
                        if (!IsCustomApp)
                        {
                            if (_SelectedApplication.IsCaptureModeRGB == true)
                            {
                                _SelectedApplication.IsCaptureModeRGB = true;
                                _SelectedApplication.SelectedImageChannel = _SelectedApplication.ImageChannels[_RGBChannelIndex];
                            }
                            else
                            {
                                _SelectedApplication.IsCaptureModeRGB = false;
                                _SelectedApplication.SelectedImageChannel = _SelectedApplication.ImageChannels[0];
                            }

                            // Chemi detection is a case-insensitive substring test on the name. A
                            // name containing CHEMI or Chemi anywhere both match.
                            if (_SelectedApplication.Name.ToLower().Contains("chemi"))
                            {
                                IsChemiApplication = true;
                            }
                            else
                            {
                                IsChemiApplication = false;
                            }
                        }

                        // Configuration controls are shown for a custom copy or in simulation
                        // mode, and hidden for every other app.
                        if (_isCustomApp || this.IsSimulationMode)
                        {
                            ShowAppConfig = true;
                        }
                        else
                        {
                            ShowAppConfig = false;
                        }

                        // The app's saved display flags then drive both the dark room toggles and
                        // the processing options, keeping the two in step.
                        DarkRoom.IsSaturated = _SelectedApplication.ShowSaturation;
                        DarkRoom.IsNegative = _SelectedApplication.NegateImage;
                        DarkRoom.IsAutoContrast = _SelectedApplication.AutoContrastImage;

                        ImageProcessing.EnableSaturation = _SelectedApplication.ShowSaturation;
                        ImageProcessing.EnableNegativeImage = _SelectedApplication.NegateImage;
                        ImageProcessing.EnableAutoContrast = _SelectedApplication.AutoContrastImage;
                    }
                    this.OnPropertyChanged("SelectedApplication");
                }
            }
        }

        /// <summary>
        /// Copies the currently selected app's channels and capture settings into customApp. It
        /// must run while _SelectedApplication still holds the source app, which is how the
        /// SelectedApplication setter calls it.
        /// </summary>
        public void UpdateCustomApp(GelManApplication customApp)
        {
            if (_SelectedApplication.IsCaptureModeRGB)
            {
                // For RGB apps, the custom app receives Clone results for all three channel
                // settings instead of the source app's own channel objects.
                customApp.RedImageChannelViewModel = (ImageChannelSettings)_SelectedApplication.RedImageChannelViewModel.Clone();
                customApp.GreenImageChannelViewModel = (ImageChannelSettings)_SelectedApplication.GreenImageChannelViewModel.Clone();
                customApp.BlueImageChannelViewModel = (ImageChannelSettings)_SelectedApplication.BlueImageChannelViewModel.Clone();
                customApp.IsCaptureRedChannel = _SelectedApplication.IsCaptureRedChannel;
                customApp.IsCaptureGreenChannel = _SelectedApplication.IsCaptureGreenChannel;
                customApp.IsCaptureBlueChannel = _SelectedApplication.IsCaptureBlueChannel;
                customApp.IsCaptureModeRGB = true;

                // The view model's _ImageChannels is pointed at the custom app's channels before
                // SelectedImageChannel is chosen from them.
                _ImageChannels = customApp.ImageChannels;
                customApp.SelectedImageChannel = _ImageChannels[_RGBChannelIndex];
            }
            else
            {
                customApp.MonoImageChannelViewModel = (ImageChannelSettings)_SelectedApplication.MonoImageChannelViewModel.Clone();
                customApp.IsCaptureModeRGB = false;

                _ImageChannels = customApp.ImageChannels;
                customApp.SelectedImageChannel = customApp.ImageChannels[0];
            }

            // The remaining values come from the source app's selected channel. They are written
            // onto the custom app's selected channel and replace whatever the clone carried for
            // those fields.
            customApp.BinningFactor = _SelectedApplication.SelectedImageChannel.BinningFactor;
            customApp.ExposureTime = _SelectedApplication.SelectedImageChannel.ExposureTime;
            customApp.DefaultExposureType = _SelectedApplication.SelectedImageChannel.SelectedExposureType;
            customApp.MarkersAllowed = _SelectedApplication.MarkersAllowed;
            customApp.ShowSaturation = _SelectedApplication.ShowSaturation;
            customApp.NegateImage = _SelectedApplication.NegateImage;
            customApp.AutoContrastImage = _SelectedApplication.AutoContrastImage;
            customApp.ShowMarkers = _SelectedApplication.ShowMarkers;

            customApp.IsCaptureModeRGB = _SelectedApplication.IsCaptureModeRGB;
            customApp.IsCaptureRedChannel = _SelectedApplication.IsCaptureRedChannel;
            customApp.IsCaptureGreenChannel = _SelectedApplication.IsCaptureGreenChannel;
            customApp.IsCaptureBlueChannel = _SelectedApplication.IsCaptureBlueChannel;

            customApp.SelectedImageChannel.IsAutoExposure = _SelectedApplication.SelectedImageChannel.IsAutoExposure;
            customApp.SelectedImageChannel.IsAutoExpLowSignalMode = _SelectedApplication.SelectedImageChannel.IsAutoExpLowSignalMode;
            customApp.SelectedImageChannel.BinningFactor = _SelectedApplication.SelectedImageChannel.BinningFactor;
            // The option lists are assigned as they are; no new lists are built from them here.
            customApp.SelectedImageChannel.ExposureTypes = _SelectedApplication.SelectedImageChannel.ExposureTypes;
            customApp.SelectedImageChannel.LightTypes = _SelectedApplication.SelectedImageChannel.LightTypes;
            customApp.SelectedImageChannel.EmissionFilters = _SelectedApplication.SelectedImageChannel.EmissionFilters;
            customApp.SelectedImageChannel.TrayTypes = _SelectedApplication.SelectedImageChannel.TrayTypes;
            customApp.SelectedImageChannel.ApertureTypes = _SelectedApplication.SelectedImageChannel.ApertureTypes;

            customApp.SelectedImageChannel.DefaultExposureType = _SelectedApplication.SelectedImageChannel.SelectedExposureType;
            customApp.SelectedImageChannel.SelectedBinFactorType = _SelectedApplication.SelectedImageChannel.SelectedBinFactorType;
            customApp.SelectedImageChannel.SelectedExposureType = _SelectedApplication.SelectedImageChannel.SelectedExposureType;
            customApp.SelectedImageChannel.SelectedLightType = _SelectedApplication.SelectedImageChannel.SelectedLightType;
            customApp.SelectedImageChannel.SelectedEmissionFilter = _SelectedApplication.SelectedImageChannel.SelectedEmissionFilter;
            customApp.SelectedImageChannel.SelectedTrayType = _SelectedApplication.SelectedImageChannel.SelectedTrayType;
            customApp.SelectedImageChannel.SelectedApertureType = _SelectedApplication.SelectedImageChannel.SelectedApertureType;

            customApp.SelectedImageChannel.ExposureTime = _SelectedApplication.SelectedImageChannel.ExposureTime;
            customApp.SelectedImageChannel.FocusPosition = _SelectedApplication.SelectedImageChannel.FocusPosition;

            customApp.SelectedImageChannel.NumCaptureFrames = _SelectedApplication.SelectedImageChannel.NumCaptureFrames;
            customApp.SelectedImageChannel.CaptureFrames = _SelectedApplication.SelectedImageChannel.CaptureFrames;
            customApp.SelectedImageChannel.SelectedFrameNumber = _SelectedApplication.SelectedImageChannel.SelectedFrameNumber;
            customApp.SelectedImageChannel.SelectedCaptureFrame = _SelectedApplication.SelectedImageChannel.SelectedCaptureFrame;
        }

        /// <summary>
        /// Appends a space and the lowest counter that gives a name not already in _Applications,
        /// for example Gel 1, or Gel 2 if Gel 1 is taken. It reads _SelectedApplication, so it must
        /// run before the selection changes.
        /// </summary>
        private String GenerateDefaultAppName()
        {
            int count = 0;
            string appName = _SelectedApplication.Name;
            string newName = null;
            bool bFound = false;
            do
            {
                count++;
                newName = appName + " " + count;
                bFound = false;
                foreach (GelManApplication gmapp in _Applications)
                {
                    if (gmapp.Name == newName)
                    {
                        bFound = true;
                        break;
                    }
                }
            } while (bFound);
            return newName;
        }

        public String CustomAppName
        {
            get { return _customAppName; }
            set
            {
                _customAppName = value;
                this.OnPropertyChanged("CustomAppName");
            }
        }

        public Boolean IsCustomApp
        {
            get { return _isCustomApp; }
            set
            {
                _isCustomApp = value;
                this.OnPropertyChanged("IsCustomApp");
            }
        }

        private String _ChemiResolution = String.Empty;

        public String ChemiResolution
        {
            get { return _ChemiResolution; }
            set
            {
                _ChemiResolution = value;
                this.OnPropertyChanged("ChemiResolution");
            }
        }

        public Boolean IsChemiApplication
        {
            get { return _IsChemiApplication; }
            set
            {
                _IsChemiApplication = value;
                if (_IsChemiApplication == true)
                {
                    // The crop rectangle is looked up at the index equal to the selected channel's
                    // vertical bin count. For example, 2 vertical bins read entry 2 of the table
                    // filled at connect, which gives 1266 x 1676. Before that table exists,
                    // ChemiResolution keeps its previous text.
                    int bin = _SelectedApplication.SelectedImageChannel.BinningFactor.VerticalBins;
                    if (_CropRect != null)
                    {
                        Rectangle rect = _CropRect[bin];
                        ChemiResolution = String.Format("{0} x {1}", rect.Width, rect.Height);
                    }
                }
                else
                {
                    ChemiResolution = String.Empty;
                }
                this.OnPropertyChanged("IsChemiApplication");
            }
        }

        public Boolean ShowAppConfig
        {
            get { return _showAppConfig; }
            set
            {
                _showAppConfig = value;
                this.OnPropertyChanged("ShowAppConfig");
            }
        }

        public ObservableCollection<GelManApplication> Applications
        {
            get { return _Applications; }
            set
            {
                _Applications = value;
                this.OnPropertyChanged("Applications");
            }
        }

        public GelManExposureType ExposureType
        {
            get { return _GelManExposureType; }
            set
            {
                // Raises both names because SelectedExposureType is the string form of the same
                // value.
                if (_GelManExposureType != value)
                {
                    _GelManExposureType = value;
                    this.OnPropertyChanged("ExposureType");
                    this.OnPropertyChanged("SelectedExposureType");
                }
            }
        }

        public List<String> ExposureTypeOptions
        {
            get
            {
                // Builds a new list of the enum names, in declaration order, on every read.
                return new List<String>(Enum.GetNames(typeof(GelManExposureType)));
            }
        }

        public String SelectedExposureType
        {
            get { return ExposureType.ToString(); }
            set
            {
                GelManExposureType e;
                // Unknown names are ignored and leave ExposureType unchanged. This TryParse
                // overload has no ignoreCase flag, so the match is case-sensitive.
                if (Enum.TryParse<GelManExposureType>(value, out e))
                    ExposureType = e;
            }
        }

        public UserSettingsViewModel UserSettings
        {
            get { return _UserSettingsViewModel; }
        }

        public DarkRoomViewModel DarkRoom
        {
            get { return _DarkRoomViewModel; }
        }

        public ImageGalleryViewModel ImageGallery
        {
            get { return _ImageGalleryViewModel; }
        }

        public MainWindowViewModel ImageGallerySELVEZA
        {
            get { return _MainWindowViewModel; }
        }

        public ImageProcessingViewModel ImageProcessing
        {
            get { return _ImageProcessingViewModel; }
        }

        public AdminSettingsViewModel Settings
        {
            get { return this._AdminSettingsViewModel; }
        }

        public SendMailSettingsViewModel SendMailSettingsVM
        {
            get { return this._SendMailSettingsViewModel; }
        }

        public RemoveCustomAppViewModel RemoveCustomApplication
        {
            get { return this._RemoveCustomApplication; }
        }

        public EmissionFiltersEditViewModel EmissionFiltersEdit
        {
            get { return this._EmissionFiltersEdit; }
        }

        public BuildFlatFieldViewModel BuildFlatField
        {
            get { return this._BuildFlatFieldViewModel; }
        }

        public DeleteFlatFieldViewModel DeleteFlatField
        {
            get { return this._DeleteFlatField; }
        }

        public FocusCalibrationViewModel FocusCalibration
        {
            get { return this._FocusCalibrationViewModel; }
        }

        public MultiChannelExposureViewModel MultiChannelExposure
        {
            get { return this._MultiChannelExposureViewModel; }
        }

        public ApplyMarkerViewModel ApplyMarkerViewModel
        {
            get { return this._ApplyMarkerViewModel; }
        }
        public SystemUtilitiesViewModel SystemUtilities
        {
            get { return this._SystemUtilitiesViewModel; }
        }

        #endregion

        #region Configuration File Handling

        protected override void LoadConfigurationExtras(XPathNavigator xpathNav)
        {
            // Clears the application list, then loads the single-channel definitions without
            // conflict checking, since no custom list is passed.
            _Applications.Clear();

            LoadApplicationDef(xpathNav, null, false);
        }

        /// <summary>
        /// Load the pre-defined application definitions.
        /// </summary>
        /// <param name="xpathNav"></param>
        /// <param name="customAppList"></param>
        /// <param name="bIsCustomApplication"></param>
        private void LoadApplicationDef(XPathNavigator xpathNav, List<string> customAppList, bool bIsCustomApplication)
        {
            // Builds one GelManApplication per Application element and fills its mono channel from
            // the element's attributes. Any exception for an element is logged and only that
            // element is dropped; the remaining elements still load.
            XPathNodeIterator iter = xpathNav.Select("/Config/Applications/Application");
            String strAppName = "undefined";
            String strBinMode = "1x1";
            String strDefExposureType = "";
            String strExposureTypes = "";
            String strDefLightSource = "";
            String strLightSources = "";
            String strDefFilterPos = "1";
            String strFilterPositions = "";
            String strDefApertureType = "1";
            String strDefTrayType = "1";
            // The initial values above are overwritten for each element, because GetAttribute
            // returns an empty string, not null, when an attribute is missing.
            XPathNavigator iterNav = null;
            GelManApplication app = null;

            while (iter.MoveNext())
            {
                iterNav = iter.Current;

                try
                {
                    app = new GelManApplication(this);
                    app.Name = iterNav.GetAttribute(@"Name", "");
                    strBinMode = iterNav.GetAttribute(@"BinMode", "");
                    strDefExposureType = iterNav.GetAttribute(@"DefaultExposureType", "");
                    strExposureTypes = iterNav.GetAttribute(@"ExposureTypes", "");
                    strDefLightSource = iterNav.GetAttribute(@"DefaultLightSource", "");
                    strLightSources = iterNav.GetAttribute(@"LightSources", "");
                    strDefFilterPos = iterNav.GetAttribute(@"DefaultFilterPosition", "");
                    strFilterPositions = iterNav.GetAttribute(@"FilterPositions", "");
                    strDefApertureType = iterNav.GetAttribute(@"DefaultApertureType", "");
                    strDefTrayType = iterNav.GetAttribute(@"DefaultTrayType", "");
                    ImageChannelSettings defaultImageChannel = app.MonoImageChannelViewModel;

                    app.IsCaptureModeRGB = false;
                    // GetBinMode throws for an unknown bin name, and Enum.Parse throws for an
                    // empty or unknown default exposure type. Either way the outer catch drops
                    // this application. The bin name is matched without regard to case, so 1X1
                    // finds a 1x1 option.
                    app.BinningFactor = GetBinMode(strBinMode);
                    defaultImageChannel.BinningFactor = app.BinningFactor;
                    defaultImageChannel.SelectedBinFactorType = app.BinningFactor;
                    defaultImageChannel.DefaultExposureType = (GelManExposureType)Enum.Parse(typeof(GelManExposureType), strDefExposureType, true);
                    this.SetApplicationApertureType(defaultImageChannel, strDefApertureType);
                    this.SetApplicationTrayType(defaultImageChannel, strDefTrayType);
                    this.SetApplicationExposureType(defaultImageChannel, strDefExposureType, strExposureTypes);

                    app.DefaultExposureType = defaultImageChannel.DefaultExposureType;
                    this.SetApplicationLightType(defaultImageChannel, strDefLightSource, strLightSources);
                    this.SetApplicationFilterType(defaultImageChannel, strDefFilterPos, strFilterPositions);
                    // Focus is looked up from the same raw filter, tray and aperture strings that
                    // the earlier calls used to select the defaults.
                    this.SetApplicationFocusPosition(defaultImageChannel, strDefFilterPos,
                        strDefTrayType, strDefApertureType);

                    try
                    {
                        // A missing or unparsable ExposureTime falls back to the camera's minimum.
                        // A name containing Chemi, in any case, gets 10 instead.
                        app.ExposureTime = Double.Parse(iterNav.GetAttribute(@"ExposureTime", ""));
                        defaultImageChannel.ExposureTime = app.ExposureTime;
                    }
                    catch
                    {
                        app.ExposureTime = _Camera.MinExposureTime;
                        defaultImageChannel.ExposureTime = _Camera.MinExposureTime;
                        if (app.Name.IndexOf("Chemi", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Chemi default is 10 seconds exposure.
                            app.ExposureTime = 10;
                            defaultImageChannel.ExposureTime = 10;
                        }
                    }
                    try
                    {
                        // MarkersAllowed and NumCaptureFrames fall back to false and 1 when
                        // absent. ShowMarkers, NegateImage and AutoContrastImage have no fallback,
                        // so an element that lacks any of them fails Boolean.Parse and is dropped.
                        app.MarkersAllowed = Boolean.Parse(iterNav.GetAttribute(@"MarkersAllowed", ""));
                    }
                    catch
                    {
                        app.MarkersAllowed = false;
                    }
                    try
                    {
                        app.SelectedImageChannel.NumCaptureFrames = Int32.Parse(iterNav.GetAttribute(@"NumCaptureFrames", ""));
                    }
                    catch
                    {
                        app.SelectedImageChannel.NumCaptureFrames = 1;
                    }
                    app.ShowMarkers = Boolean.Parse(iterNav.GetAttribute(@"ShowMarkers", ""));
                    // Allowing markers forces ShowMarkers on. For example, MarkersAllowed True
                    // with ShowMarkers False loads as showing markers.
                    if (app.MarkersAllowed == true && app.ShowMarkers == false)
                    {
                        app.ShowMarkers = true;
                    }
                    app.NegateImage = Boolean.Parse(iterNav.GetAttribute(@"NegateImage", ""));
                    app.AutoContrastImage = Boolean.Parse(iterNav.GetAttribute(@"AutoContrastImage", ""));
                    try
                    {
                        app.ShowSaturation = Boolean.Parse(iterNav.GetAttribute(@"ShowSaturation", ""));
                    }
                    catch
                    {
                        app.ShowSaturation = false;
                    }

                    // Each comma-separated value fills the capture frame at the same index. Then
                    // frame 1 is selected and the first frame's time becomes the exposure time of
                    // both the channel and the app. A value that fails to convert, or that has no
                    // frame at its index, ends the block silently; frames filled so far keep their
                    // times.
                    if (defaultImageChannel.DefaultExposureType == GelManExposureType.MULTIPLE_EXPOSURE
                        && defaultImageChannel.NumCaptureFrames > 1)
                    {
                        try
                        {
                            string strMultipleExposureTime = string.Empty;
                            strMultipleExposureTime = iterNav.GetAttribute("MultipleExposureTime", "");
                            string[] multipleExpValueList = strMultipleExposureTime.Split(',');
                            for (int ii = 0; ii < multipleExpValueList.Length; ii++)
                            {
                                defaultImageChannel.CaptureFrames[ii].ExposureTime = Convert.ToDouble(multipleExpValueList[ii]);
                            }
                            defaultImageChannel.SelectedFrameNumber = 1;
                            defaultImageChannel.ExposureTime = app.SelectedImageChannel.CaptureFrames[0].ExposureTime;
                            app.ExposureTime = app.SelectedImageChannel.CaptureFrames[0].ExposureTime;
                        }
                        catch
                        {
                            //do nothing
                        }
                    }

                    // Only custom loads pass a list. The admin apps are read first, so a user app
                    // with the same name is the one that gets renamed, and its name is also
                    // changed in the config file it was loaded from.
                    if (customAppList != null)
                    {
                        // Check if there is any name conflict
                        app.Name = ResolveConflictAppName(app.Name, customAppList, new Uri(xpathNav.BaseURI).LocalPath);
                        // The final name, renamed or not, is recorded so that a later file holding
                        // the same name is renamed against it.
                        customAppList.Add(app.Name);
                    }
                }
                catch (Exception ex)
                {
                    LogException("Error loading application \"" + strAppName + "\".", ex);
                    app = null;
                }

                // A failed application is reset to null above, so it is skipped.
                if (app != null) _Applications.Add(app);
            }
            // The Custom placeholder is appended only on the first call, after that call's
            // definitions.
            if (bCustomAppCreated == false)
            {
                GelManApplication customApp = new GelManApplication(this);
                customApp.Name = CUSTOMAPP;
                _Applications.Add(customApp);
                bCustomAppCreated = true;
            }
            if (_Applications != null && _Applications.Count > 0)
            {
                // Each load re-selects the first application, which runs the SelectedApplication
                // setter again.
                this.SelectedApplication = _Applications[0];
            }
        }

        protected override void LoadRGBConfigurationExtras(XPathNavigator xpathNav)
        {
            // Unlike LoadConfigurationExtras, this does not clear _Applications, so RGB apps are
            // appended to the current list.
            LoadRGBApplicationDef(xpathNav, null, false);
        }

        private void LoadRGBApplicationDef(XPathNavigator xpathNav, List<string> customAppList, bool bIsCustomApplication)
        {
            // Reads multi-channel definitions. Each Application element holds Channel children,
            // and each child configures the red, green or blue channel named by its Name
            // attribute, matched case-insensitively.
            XPathNodeIterator iter = xpathNav.Select("/Config/Applications/Application");
            String strAppName = "undefined";
            String strChannelName = "";
            String strBinMode = "1x1";
            String strDefExposureType = "";
            String strExposureTypes = "";
            String strDefFilterPos = "1";
            String strFilterPositions = "";
            String strDefLightSource = "";
            String strLightSources = "";
            String strDefApertureType = "1";
            String strDefTrayType = "1";
            double exposureTime = 0;
            XPathNavigator appNav = null;
            GelManApplication app = null;

            while (iter.MoveNext())
            {
                appNav = iter.Current;

                try
                {
                    app = new GelManApplication(this);
                    strAppName = appNav.GetAttribute(@"Name", "");
                    app.Name = strAppName;
                    // The relative path selects only the direct Channel children of this
                    // Application element.
                    XPathNodeIterator channelIter = appNav.Select("Channel");
                    while (channelIter.MoveNext())
                    {
                        // Any Channel child marks the app as RGB. An element with no Channel
                        // children stays as the constructor left it but is still added.
                        app.IsCaptureModeRGB = true;
                        XPathNavigator nav = channelIter.Current;
                        strChannelName = nav.GetAttribute(@"Name", "");
                        strBinMode = nav.GetAttribute(@"BinMode", "");
                        strDefExposureType = nav.GetAttribute(@"DefaultExposureType", "");
                        strExposureTypes = nav.GetAttribute(@"ExposureTypes", "");
                        strDefFilterPos = nav.GetAttribute(@"DefaultFilterPosition", "");
                        strFilterPositions = nav.GetAttribute(@"FilterPositions", "");
                        strDefLightSource = nav.GetAttribute(@"DefaultLightSource", "");
                        strLightSources = nav.GetAttribute(@"LightSources", "");
                        strDefApertureType = nav.GetAttribute(@"DefaultApertureType", "");
                        strDefTrayType = nav.GetAttribute(@"DefaultTrayType", "");
                        // ExposureTime has no fallback here, so a missing or unparsable value
                        // throws and the app is dropped.
                        exposureTime = Double.Parse(nav.GetAttribute(@"ExposureTime", ""));

                        ImageChannelSettings imageChannelViewModel = null;
                        if (String.Equals(strChannelName, "Red", StringComparison.OrdinalIgnoreCase))
                        {
                            app.IsCaptureRedChannel = true;
                            imageChannelViewModel = app.RedImageChannelViewModel;
                        }
                        else if (String.Equals(strChannelName, "Green", StringComparison.OrdinalIgnoreCase))
                        {
                            app.IsCaptureGreenChannel = true;
                            imageChannelViewModel = app.GreenImageChannelViewModel;
                        }
                        else if (String.Equals(strChannelName, "Blue", StringComparison.OrdinalIgnoreCase))
                        {
                            app.IsCaptureBlueChannel = true;
                            imageChannelViewModel = app.BlueImageChannelViewModel;
                        }

                        // Bin mode, default exposure type and exposure time are written onto the
                        // app for each channel in turn. The app therefore ends up with the values
                        // of its last Channel child.
                        app.BinningFactor = this.GetBinMode(strBinMode);
                        // A channel name other than Red, Green or Blue leaves this null, so the
                        // following line throws; the error is logged and the app is skipped.
                        imageChannelViewModel.BinningFactor = app.BinningFactor;
                        imageChannelViewModel.SelectedBinFactorType = imageChannelViewModel.BinningFactor;
                        imageChannelViewModel.DefaultExposureType = (GelManExposureType)Enum.Parse(typeof(GelManExposureType), strDefExposureType, true);
                        this.SetApplicationExposureType(imageChannelViewModel, strDefExposureType, strExposureTypes);
                        this.SetApplicationFilterType(imageChannelViewModel, strDefFilterPos, strFilterPositions);
                        this.SetApplicationLightType(imageChannelViewModel, strDefLightSource, strLightSources);
                        this.SetApplicationApertureType(imageChannelViewModel, strDefApertureType);
                        this.SetApplicationTrayType(imageChannelViewModel, strDefTrayType);
                        this.SetApplicationFocusPosition(imageChannelViewModel, strDefFilterPos,
                            strDefTrayType, strDefApertureType);
                        imageChannelViewModel.ExposureTime = exposureTime;
                        app.DefaultExposureType = imageChannelViewModel.DefaultExposureType;
                        app.ExposureTime = imageChannelViewModel.ExposureTime;
                    }

                    if (customAppList != null)
                    {
                        // Check if there is any name conflict
                        app.Name = ResolveConflictAppName(app.Name, customAppList, new Uri(xpathNav.BaseURI).LocalPath);
                        customAppList.Add(app.Name);
                    }
                }
                catch (Exception ex)
                {
                    LogException("Error loading application \"" + strAppName + "\".", ex);
                    app = null;
                }

                if (app != null)
                    _Applications.Add(app);
            }
            // As in the single-channel loader, the first application is re-selected after loading.
            if (_Applications != null && _Applications.Count > 0)
            {
                this.SelectedApplication = _Applications[0];
            }
        }

        private void GetCustomApplicationList()
        {
            // Appends to _UserCustomAppList without clearing it, using names from the current
            // user's config.xml and MultiChannel.xml; Application elements with an empty or
            // missing Name are skipped. At login it runs after LoadUserCustomApps, so it sees
            // names already renamed by ResolveConflictAppName.
            string loginUser = UserSettings.CurrentUser.UserName;
            string configFilePath = GetLoggedInUserConfigPath(loginUser) + "\\config.xml";
            String strAppName = "undefined";
            if (File.Exists(configFilePath))
            {
                XPathDocument xpathDoc = new XPathDocument(configFilePath);
                XPathNavigator xpathNav = xpathDoc.CreateNavigator();
                XPathNodeIterator iter = xpathNav.Select("/Config/Applications/Application");
                XPathNavigator iterNav = null;

                while (iter.MoveNext())
                {
                    iterNav = iter.Current;
                    strAppName = iterNav.GetAttribute(@"Name", "");
                    if (!String.IsNullOrEmpty(strAppName))
                    {
                        _UserCustomAppList.Add(strAppName);
                    }
                }
            }

            // Read MultiChannel.xml config file.
            string multiChannelPath = GetLoggedInUserConfigPath(loginUser) + "\\MultiChannel.xml";
            if (File.Exists(multiChannelPath))
            {
                XPathDocument xpathDoc2 = new XPathDocument(multiChannelPath);
                XPathNavigator xpathNav2 = xpathDoc2.CreateNavigator();
                XPathNodeIterator iter2 = xpathNav2.Select("/Config/Applications/Application");
                XPathNavigator iterNav2 = null;
                while (iter2.MoveNext())
                {
                    iterNav2 = iter2.Current;
                    strAppName = iterNav2.GetAttribute(@"Name", "");
                    if (!String.IsNullOrEmpty(strAppName))
                    {
                        _UserCustomAppList.Add(strAppName);
                    }
                }
            }
        }

        public void DeleteUserCustomApplication(String strSelectedApp)
        {
            // Removes the first Application element named strSelectedApp from the user's
            // config.xml. MultiChannel.xml is searched only when config.xml has no match or does
            // not exist. A file is saved only when something was removed, and _Applications and
            // the in-memory lists are not changed here.
            bool bFound = false;
            string loginUser = UserSettings.CurrentUser.UserName;
            string configFilePath = GetLoggedInUserConfigPath(loginUser) + "\\config.xml";
            if (File.Exists(configFilePath))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(configFilePath);

                XmlNodeList itemList = xmlDoc.GetElementsByTagName("Application");
                for (int i = 0; i < itemList.Count; i++)
                {
                    // Names are compared exactly and case-sensitively, and the loop stops at the
                    // first match, so a duplicate entry stays in the file.
                    string name = itemList[i].Attributes["Name"].Value;
                    if (name == strSelectedApp)
                    {
                        // Remove a application node
                        itemList[i].ParentNode.RemoveChild(itemList[i]);
                        bFound = true;
                        break;
                    }
                }
                if (bFound)
                    xmlDoc.Save(configFilePath);
            }
            if (!bFound)
            {
                configFilePath = GetLoggedInUserConfigPath(loginUser) + "\\MultiChannel.xml";
                if (File.Exists(configFilePath))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(configFilePath);

                    XmlNodeList itemList = xmlDoc.GetElementsByTagName("Application");
                    for (int i = 0; i < itemList.Count; i++)
                    {
                        string name = itemList[i].Attributes["Name"].Value;
                        if (name == strSelectedApp)
                        {
                            // Remove a application node
                            itemList[i].ParentNode.RemoveChild(itemList[i]);
                            bFound = true;
                            break;
                        }
                    }
                    if (bFound)
                        xmlDoc.Save(configFilePath);
                }
            }
        }

        private void UpdateUserAppConfigFile(string configFilePath, string oldName, string newName)
        {
            // Renames the first Application element named oldName, comparing exactly. The file is
            // saved even when no element matched.
            if (!File.Exists(configFilePath))
                return;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(configFilePath);
            XmlNodeList itemList = xmlDoc.GetElementsByTagName("Application");
            for (int i = 0; i < itemList.Count; i++)
            {
                string name = itemList[i].Attributes["Name"].Value;
                if (name == oldName)
                {
                    itemList[i].Attributes["Name"].Value = newName;
                    break;
                }
            }
            xmlDoc.Save(configFilePath);
        }

        private string ResolveConflictAppName(string appName, List<string> customAppList, string configFilePath)
        {
            // Appends the lowest counter, with no space, that is not yet in customAppList, so Gel
            // becomes Gel1, or Gel2 if Gel1 is also listed. The new name is written back to the
            // file it came from, so the next login finds it already renamed.
            string newAppName = appName;
            // Check if appName conflict with one in the customAppList.
            if (customAppList.Contains(appName))
            {
                int count = 0;
                do
                {
                    count++;
                    newAppName = appName + count;
                }
                while (customAppList.Contains(newAppName));
                // Update the config file the application was loaded from
                UpdateUserAppConfigFile(configFilePath, appName, newAppName);
            }
            return newAppName;
        }
        #endregion

        public void Connect()
        {
            // The command receives the host dispatcher, the camera, the control-board serial port
            // and the controller flag; its result arrives in ConnectCommand_Completed.
            ConnectCommand cmd = new ConnectCommand(_UIHost.HostDispatcher, this.Camera, this.ControlBoardSerialPort, this.HasControllerBoard);
            cmd.Completed += new CommandCompletedHandler(ConnectCommand_Completed);
            this.ExecuteCommand(cmd);
        }

        private void ConnectCommand_Completed(BaseCommand sender, ExecutionState execState)
        {
            // The whole handler runs on the UI thread and first detaches itself, so each Connect
            // call leaves a single handler attached.
            _UIHost.InvokeOnUI(() =>
            {
                ConnectCommand cmd = (ConnectCommand)sender;
                cmd.Completed -= new CommandCompletedHandler(ConnectCommand_Completed);

                // On failure, any error is logged and the user chooses Retry or Cancel; Cancel
                // shuts the application down.
                if (!this.IsConnected)
                {
                    if (execState.Error != null)
                        LogException("Error connecting to imaging system.", execState.Error);

                    string caption = "Cabinet not detected...";
                    string message = "Cabinet not detected.\nPlease power on the cabinet, then press Retry. If your cabinet is on already, please restart your tablet and launch the application after the cabinet is recognized by the tablet.";
                    System.Windows.Forms.MessageBoxButtons buttons =
                    System.Windows.Forms.MessageBoxButtons.RetryCancel;
                    System.Windows.Forms.DialogResult result;

                    // Displays the MessageBox.
                    result = System.Windows.Forms.MessageBox.Show(message, caption, buttons,
                    System.Windows.Forms.MessageBoxIcon.Error);
                    if (result == System.Windows.Forms.DialogResult.Retry)
                    {
                        // Retry probes the serial ports from the last name to the first and keeps
                        // the first one that opens, closing it again afterwards. Ports that throw
                        // on Open are skipped, and with no ports the name is left unchanged.
                        var ports = System.IO.Ports.SerialPort.GetPortNames();
                        if (ports.Length > 0)
                        {
                            if (_ControlBoardSerialPort.IsOpen)
                                _ControlBoardSerialPort.Close();

                            for (int i = ports.Length - 1; i >= 0; i--)
                            {
                                try
                                {
                                    _ControlBoardSerialPort.PortName = ports[i];
                                    _ControlBoardSerialPort.Open();
                                }
                                catch
                                {
                                    continue;
                                }
                                _ControlBoardSerialPort.Close();
                                _ControlBoardSerialPort.PortName = ports[i];
                                break;
                            }


                        }
                        //wait for 4 seconds
                        System.Threading.Thread.Sleep(4000);
                        // Connect is called again from within this handler, so failures repeat the
                        // prompt until the cabinet connects or the user cancels.
                        Connect();
                    }
                    else
                    {
                        System.Windows.Application.Current.Shutdown();
                    }
                }
                else
                {
                    // On success, command availability is re-evaluated. Outside simulation mode
                    // the fan is switched on, the LED luminance is set from the system settings,
                    // and a temperature command is started whose result lands in
                    // SetTemperatureCommand_Completed.
                    CommandManager.InvalidateRequerySuggested();
                    if (!this.IsSimulationMode)
                    {
                        // Cabinet fans on at connect
                        ImagingSystemHelper.TurnOnSystemFan(this, _UIHost.HostDispatcher);
                        ImagingSystemHelper.SetLEDLuminance(_SysConfigSettingsViewModel.LEDLuminance, this, _UIHost.HostDispatcher);

                        SetTemperatureCommand setTempCmd = new SetTemperatureCommand(this._Camera, true, this.SetpointTempDegC);
                        setTempCmd.Completed += new CommandCompletedHandler(SetTemperatureCommand_Completed);
                        this.ExecuteCommand(setTempCmd);
                    }
                }
                // The crop table is filled whether or not the connection succeeded. Index 0 is an
                // empty placeholder, so entry n matches n vertical bins, which IsChemiApplication
                // relies on. The camera type chooses between the two tables, which share widths
                // and heights and differ only in the vertical offset.
                if (_Camera.CameraType == CameraType.STT_YB18_4104_128)
                {
                    _CropRect = new Rectangle[] {
                        new Rectangle(0, 0, 0, 0),	// Place holder for index syncronization
                        new Rectangle(0, 134, 2532, 3352),
                        new Rectangle(0, 67, 1266, 1676), // horz, vert offset, Width, Height
                        new Rectangle(0, 45, 843, 1117),
                        new Rectangle(0, 33, 633, 838),
                        new Rectangle(0, 27, 506, 670),
                        new Rectangle(0, 23, 421, 558),
                        new Rectangle(0, 20, 361, 478),
                        new Rectangle(0, 16, 316, 419),
                        new Rectangle(0, 16, 280, 371),
                        new Rectangle(0, 13, 253, 335)};
                    _Logger.LogMessage("Set crop rectangles for STT Camera (Readout OverscanRows = 128)");
                }
                else
                {
                    _CropRect = new Rectangle[] {
                        new Rectangle(0, 0, 0, 0),	// Place holder for index syncronization
                        new Rectangle(0, 200, 2532, 3352),
                        new Rectangle(0, 100, 1266, 1676), // horz, vert offset, Width, Height
                        new Rectangle(0, 67, 843, 1117),
                        new Rectangle(0, 50, 633, 838),
                        new Rectangle(0, 40, 506, 670),
                        new Rectangle(0, 34, 421, 558),
                        new Rectangle(0, 29, 361, 478),
                        new Rectangle(0, 25, 316, 419),
                        new Rectangle(0, 23, 280, 371),
                        new Rectangle(0, 20, 253, 335)};
                    _Logger.LogMessage("Set crop rectangles for STF Camera (Readout OverscanRows = 200)");
                }
            });
        }

        private void SetTemperatureCommand_Completed(BaseCommand sender, ExecutionState execState)
        {
            _UIHost.InvokeOnUI(() =>
            {
                SetTemperatureCommand cmd = (SetTemperatureCommand)sender;
                cmd.Completed -= new CommandCompletedHandler(SetTemperatureCommand_Completed);

                // On error only a log entry is written, and CameraSettings keeps its previous
                // values. Otherwise the command's readings are copied, with the power fraction
                // scaled to percent, so 0.35 becomes 35.
                if (execState.Error != null)
                    LogException("Error setting cammera temperature.", execState.Error);
                else
                {
                    this.CameraSettings.IsTempControlEnabled = cmd.IsTempRegulationEnabled;
                    this.CameraSettings.SetpointTempDegC = cmd.SetpointTempDegC;
                    this.CameraSettings.MeasuredTempDegC = cmd.MeasuredTempDegC;
                    this.CameraSettings.PercentAppliedPowerToTE = 100d * cmd.PercentPowerApplied;
                }
            });
        }

        private BinFactorType GetBinMode(String binMode)
        {
            // Uses a case-insensitive match on display name, and the first match wins. No match
            // throws, which the loaders catch in order to drop the application.
            BinFactorType bm = null;
            foreach (BinFactorType item in _BinFactorOptions)
            {
                if (String.Compare(item.DisplayName, binMode, true) == 0)
                {
                    bm = item; break;
                }
            }
            if (bm == null) throw new Exception("Application binning mode not defined: " + binMode);
            return bm;
        }

        private void SetApplicationApertureType(ImageChannelSettings imageChannel, string defApertureType)
        {
            // An empty value leaves the channel untouched. Otherwise the option with the matching
            // position is selected and the channel gets a copy of the full aperture list. A
            // non-numeric value throws from Convert.ToInt32.
            if (string.IsNullOrEmpty(defApertureType)) return;
            int iApertureType = Convert.ToInt32(defApertureType);

            foreach (var item in _ApertureTypeOptions)
            {
                if (item.Position == iApertureType)
                {
                    imageChannel.SelectedApertureType = item;
                    break;
                }
            }
            imageChannel.ApertureTypes = new List<ApertureType>(this._ApertureTypeOptions);
            if (imageChannel.SelectedApertureType == null)
                throw new Exception(string.Format("Application aperture type not defined: {0}", iApertureType));
        }

        private void SetApplicationTrayType(ImageChannelSettings imageChannel, string defTrayType)
        {
            // Trays follow the same rule as apertures: select by position, copy the whole tray
            // list, and throw when no tray ends up selected.
            if (string.IsNullOrEmpty(defTrayType)) return;
            int iTrayType = Convert.ToInt32(defTrayType);

            foreach (var item in _TrayTypeOptions)
            {
                if (item.Position == iTrayType)
                {
                    imageChannel.SelectedTrayType = item;
                    break;
                }
            }
            imageChannel.TrayTypes = new List<TrayType>(this._TrayTypeOptions);
            if (imageChannel.SelectedTrayType == null)
                throw new Exception(string.Format("Application tray type not defined: {0}", iTrayType));
        }

        private void SetApplicationFilterType(ImageChannelSettings imageChannel, string defFilterPos, string filterPositions)
        {
            // defFilterPos must be numeric, because int.Parse throws on empty input. All, in any
            // case, adds every filter. Otherwise only options whose position is listed are added,
            // in option order rather than list order, so 3,1 adds position 1 before 3. Listed
            // positions with no matching option are ignored.
            int iFilterPos = int.Parse(defFilterPos);
            int[] positions = null;

            if (String.Compare(filterPositions, "All", true) != 0)
            {
                string[] posList = filterPositions.Split(',');
                positions = new int[posList.Length];
                for (int ii = 0; ii < posList.Length; ii++)
                    positions[ii] = int.Parse(posList[ii].Trim());
            }

            foreach (FilterWheelType gmft in _FilterWheelOptions)
            {
                // The default filter is selected whether or not its position appears in the
                // allowed list.
                if (gmft.Position == iFilterPos)
                {
                    imageChannel.SelectedEmissionFilter = gmft;
                }
                if (String.Compare(filterPositions, "All", true) != 0)
                {
                    for (int ii = 0; ii < positions.Length; ii++)
                    {
                        if (gmft.Position == positions[ii])
                        {
                            imageChannel.EmissionFilters.Add(gmft);
                            break;
                        }
                    }
                }
                else
                {
                    imageChannel.EmissionFilters.Add(gmft);
                }
            }
        }

        private void SetApplicationLightType(ImageChannelSettings imageChannel, String defLightSource, String lightSources)
        {
            // Works like the filter rule but matches display names case-insensitively. List
            // entries are compared as split, without trimming, and CreateCustomAppEntry writes
            // them without spaces after the commas.
            String[] items = null;
            if (String.Compare(lightSources, "All", true) != 0)
            {
                items = lightSources.Split(',');
            }
            foreach (LightingType type in _LightingTypeOptions)
            {
                if (String.Compare(type.DisplayName, defLightSource, true) == 0)
                {
                    imageChannel.SelectedLightType = type;
                }
                if (items != null && String.Compare(lightSources, "All", true) != 0)
                {
                    foreach (string item in items)
                    {
                        if (String.Compare(type.DisplayName, item, true) == 0)
                        {
                            imageChannel.LightTypes.Add(type);
                            break;
                        }
                    }
                }
                else
                {
                    imageChannel.LightTypes.Add(type);
                }
            }
        }

        private void SetApplicationExposureType(ImageChannelSettings imageChannel, String defExposureType, String exposureTypes)
        {
            // Walks the enum names in declaration order, selects the one equal to defExposureType
            // ignoring case, and adds the allowed ones, or all of them for All. List entries that
            // are not enum names are ignored.
            String[] items = null;
            if (String.Compare(exposureTypes, "All", true) != 0)
            {
                items = exposureTypes.Split(',');
            }
            String[] list = Enum.GetNames(typeof(GelManExposureType));
            foreach (String item in list)
            {
                if (String.Compare(item, defExposureType, true) == 0)
                {
                    imageChannel.SelectedExposureType = (GelManExposureType)Enum.Parse(typeof(GelManExposureType), item, true);
                }
                if (items != null && String.Compare(exposureTypes, "All", true) != 0)
                {
                    foreach (string myitem in items)
                    {
                        if (String.Compare(item, myitem, true) == 0)
                        {
                            imageChannel.ExposureTypes.Add((GelManExposureType)Enum.Parse(typeof(GelManExposureType), item, true));
                            break;
                        }
                    }
                }
                else
                {
                    imageChannel.ExposureTypes.Add((GelManExposureType)Enum.Parse(typeof(GelManExposureType), item, true));
                }
            }
        }

        private void SetApplicationFocusPosition(ImageChannelSettings imageChannel, string defFilterPos,
            string defTrayType, string defApertureType)
        {
            // Returns early when tray or aperture is empty, leaving FocusPosition as it was.
            // Otherwise focus starts at 80 and is replaced by the first lens setting whose default
            // filter, tray and aperture all match. For example, filter 2, tray 1 and aperture 1
            // with no matching setting keep 80, and an empty filter position throws.
            if (string.IsNullOrEmpty(defTrayType) || string.IsNullOrEmpty(defApertureType)) return;

            int iFilterPos = int.Parse(defFilterPos);
            int iTrayType = Convert.ToInt32(defTrayType);
            int iApertureType = Convert.ToInt32(defApertureType);
            imageChannel.FocusPosition = 80;

            if (_LensSettingTypeOptions != null)
            {
                for (int ii = 0; ii < _LensSettingTypeOptions.Count; ii++)
                {
                    if (iFilterPos == _LensSettingTypeOptions[ii].DefaultFilterPosition
                        && iTrayType == _LensSettingTypeOptions[ii].DefaultTrayType
                        && iApertureType == _LensSettingTypeOptions[ii].DefaultApertureType)
                    {
                        imageChannel.FocusPosition = _LensSettingTypeOptions[ii].FocusPosition;
                        break;
                    }
                }
            }
        }
    }
}
