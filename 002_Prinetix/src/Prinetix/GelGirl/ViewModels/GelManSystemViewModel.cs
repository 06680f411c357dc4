/*
 * Acts as the central view model for the imaging application. The constructor builds one child
 * view model for each screen and dialog, and each child gets this instance. Application
 * definitions come from XML. LoadConfigurationExtras replaces the list with the system entries.
 * Logging in appends the admin's and the user's config.xml entries, then sorts the list. Custom
 * applications are saved, renamed and deleted directly in the user's config.xml. Changing the mode
 * or the selected application copies the negative, saturation and auto-contrast flags between the
 * dark room, image processing and the active gallery document. Connect drives camera start-up and
 * fills the per-bin crop table that IsChemiApplication reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using System.Xml.XPath;
using Prinetix.CameraLib;
using Prinetix.Common.Interfaces;
using Prinetix.ImagingSystem;
using Prinetix.CommandLib;
using Prinetix.WPF.Framework;
using SELVEZA.Image;
using System.Xml.Linq;


using System.Windows.Forms;
using System.Windows;

namespace Prinetix.GelGirl.ViewModels
{
   // Inside the namespace, so that UI names System.Windows rather than the Prinetix.GelGirl.UI namespace.
   using UI = System.Windows;

   public partial class GelManSystemViewModel : BaseImagingSystemViewModel
   {
      /// <summary>
      /// Passed to the base Initialize and also used to build the per-user config folder path, so
      /// changing it moves where custom applications are stored.
      /// </summary>
      public static readonly string ApplicationName = "OmegaLumC";

      /// <summary>
      /// Written directly here, so the setter's logout side effects do not run during construction.
      /// </summary>
      private GelManMode _GelManMode = GelManMode.Login;
      /// <summary>
      /// Holds every loaded application, including the single "Custom" placeholder. On login it is
      /// replaced by a sorted copy, so code that holds the old reference does not see later
      /// additions.
      /// </summary>
      private ObservableCollection<GelManApplication> _Applications = new ObservableCollection<GelManApplication>();

      //predefined apps for building System Settings combo box
      private List<string> _customAppList = new List<string>();

      //predefine Custom Apps for Display in config panel
      private ObservableCollection<string> _UserCustomAppList = new ObservableCollection<string>();

      /// <summary>
      /// Guards the "Custom" placeholder in LoadApplicationDef. The first call to reach the end
      /// adds it, and later loads of the admin or user files skip it.
      /// </summary>
      private bool bCustomAppCreated = false;

      /// <summary>
      /// Starts as "Login" to match the logged-out state; the UserLoggedIn setter flips it between
      /// "Login" and "Logout".
      /// </summary>
      private string _LoginHeaderText = "Login";
      // Version String
      private string _VersionString = String.Empty;

      #region ctor
      /// <summary>
      /// _UIHost is assigned before Initialize runs, so anything that reaches the host during
      /// initialization finds it. UserSettings is built and initialized before the other child view
      /// models.
      /// </summary>
      public GelManSystemViewModel(IImagingSystemHost uiHost)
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
         _ApplyMarkerViewModel = new ApplyMarkerViewModel(this);
         _SystemUtilitiesViewModel = new SystemUtilitiesViewModel(this);
      }
      #endregion

      /// <summary>
      /// Bound header text; only UserLoggedIn changes it in this class.
      /// </summary>
      public string LoginHeaderText
      {
         get { return _LoginHeaderText; }
         set { _LoginHeaderText = value; OnPropertyChanged("LoginHeaderText"); }
      }

      /// <summary>
      /// On login, the steps must run in order. First the admin's and user's custom applications
      /// are appended to _Applications. Then the user's own names are collected and the list is
      /// sorted. Setting false only restores the header; loaded custom applications stay in the
      /// list until RemoveCustomApps runs.
      /// </summary>
      public bool UserLoggedIn
      {
         get { return _UserLoggedIn; }
         set
         {
            _UserLoggedIn = value;
            if (value)
            {
               LoginHeaderText = "Logout";
               // LoadUserCustomApps appends to _Applications, which is why the sorting below must
               // come after it.
               LoadUserCustomApps();

               // Adds names to _UserCustomAppList without clearing it first; RemoveCustomApps is
               // what clears that list.
               GetCustomApplicationList();
               HasCustomApplication = _UserCustomAppList.Count > 0;   //remove errors when list is empty

               // sorting list of apps to always appear in alphabetical order
               ObservableCollection<GelManApplication> tempApplist = new ObservableCollection<GelManApplication>(
                        _Applications.OrderBy(d => d));
               

               // OrderBy with the element itself as key uses the default comparer of
               // GelManApplication. The property setter raises PropertyChanged so bound lists pick
               // up the new collection.
               Applications = tempApplist;
            }
            else
            {
               LoginHeaderText = "Login";
            }
            // Raised for both login and logout, after the header text has already changed.
            OnPropertyChanged("UserLoggedIn");
         }
      }

      // Version String
     public string VersionString
      {
         get { return _VersionString; }
         set { _VersionString = value; OnPropertyChanged("VersionString"); }
      }

      /// <summary>
      /// Gives child view models access to the host's dispatcher and UI invocation.
      /// </summary>
      public IImagingSystemHost ImagingSystemHost { get { return _UIHost; } }

      /// <summary>
      /// Each mode brings its own side effect. Login logs the user out and clears the settings
      /// form. ImageCapture restores the processing flags from the dark room and drops the last
      /// displayed frame. The gallery mode takes the flags from the active document's acquire
      /// state.
      /// </summary>
      public GelManMode GelManMode
      {
         get { return _GelManMode; }
         set
         {
            _GelManMode = value;

            if (value == GelManMode.Login)
            {
               // Logging out this way only resets the header; the custom applications loaded at
               // login remain in Applications.
               UserLoggedIn = false;
               UserSettings.ClearFormObjects();
            }
            else if (value == GelManMode.ImageCapture)
            {
               // Image processing follows the dark room's current toggles, so processing matches
               // what the capture view shows.
               ImageProcessing.EnableSaturation = DarkRoom.IsSaturated;
               ImageProcessing.EnableNegativeImage = DarkRoom.IsNegative;
               ImageProcessing.EnableAutoContrast = DarkRoom.IsAutoContrast;

               // Both the image object and its bound source are cleared, so the capture view does
               // not show a frame from before the mode change.
               _DarkRoomViewModel.IImage = null;
               _DarkRoomViewModel.ImageSource = null;
            }
            else if (value == GelManMode.ImageGallerySELVEZA)
            {
               // With no active document, the processing flags keep whatever values they already
               // had.
               if (ImageGallerySELVEZA.ActiveDocument != null)
               {
                  ImageProcessing.EnableSaturation = ImageGallerySELVEZA.ActiveDocument.AcquireState.SaturationEnabled;
                  ImageProcessing.EnableNegativeImage = ImageGallerySELVEZA.ActiveDocument.AcquireState.NegativeDisplay;
                  ImageProcessing.EnableAutoContrast = ImageGallerySELVEZA.ActiveDocument.AcquireState.AutoContrast;
               }
            }
            // GelManModeIndex is a cast of the same field, so both notifications are needed for
            // controls bound to either one.
            OnPropertyChanged("GelManMode");
            OnPropertyChanged("GelManModeIndex");
         }
      }

      /// <summary>
      /// Gives an integer view of the mode for index-bound controls. The value is cast with no
      /// range check, so an index outside the enum is stored and matches none of the setter's
      /// branches.
      /// </summary>
      public int GelManModeIndex
      {
         get { return (int)_GelManMode; }
         set
         {
            // The mode is set first, so the check below reads the new mode. For example, switching
            // to Login while live mode is running turns live mode off.
            GelManMode = (GelManMode)value;

            //if gel mode is anything but ImageCapture, disable live mode since these 
            //other modes are only available in non-live mode
            if (GelManMode != GelManMode.ImageCapture && IsLiveMode)
               DarkRoom.EnableLiveMode = false;
         }
      }

      /// <summary>
      /// Setting the same instance again does nothing. When the user moves from an existing
      /// application to the entry named CUSTOMAPP, that entry takes a generated name and a copy of
      /// the previous application's settings. The copy reads _SelectedApplication, which still
      /// holds the previous application at that point, so the field is assigned only afterwards. If
      /// either the old or the new value is null, IsCustomApp is left unchanged.
      /// </summary>
      public GelManApplication SelectedApplication
      {
         get { return _SelectedApplication; }
         set
         {
            if (value != _SelectedApplication)
            {
               //check if you need to create a new custom app 
               //       when user choose app from dropdown list
               if (_SelectedApplication != null && value != null)
               {
                  // app is a custom app from the first dropdown, not loaded via the system
                  //    config files
                  if (value.Name == CUSTOMAPP && !IsCustomApp)
                  {
                     // The name is built from the application being left; for example, leaving
                     // "DNA Gel" gives "DNA Gel 1" unless that name is already taken.
                     CustomAppName = GenerateDefaultAppName();
                     UpdateCustomApp(value);
                     IsCustomApp = true;
                     IsChemiApplication = false;
                  }  
                  else
                  {
                     // Any other switch between two non-null applications, including choosing
                     // Custom again while already custom, clears the custom flag.
                     IsCustomApp = false;
                  }
               }



               // Assigned only after the custom branch, because UpdateCustomApp and
               // GenerateDefaultAppName read the previous selection through this field.
               _SelectedApplication = value;

               if (_SelectedApplication != null)
               {
                  // Custom applications keep the channel chosen in UpdateCustomApp. Other
                  // applications are reset to the RGB channel index, or to channel 0 for mono
                  // capture.
                  if (!IsCustomApp)
                  {
                     if (_SelectedApplication.IsCaptureModeRGB)
                     {
                        _SelectedApplication.IsCaptureModeRGB = true;
                        _SelectedApplication.SelectedImageChannel = _SelectedApplication.ImageChannels[_RGBChannelIndex];
                     }
                     else
                     {
                        _SelectedApplication.IsCaptureModeRGB = false;
                        _SelectedApplication.SelectedImageChannel = _SelectedApplication.ImageChannels[0]; 
                     }

                     // The match is case-insensitive through ToLower, so "Chemi Hi Res" and
                     // "CHEMI" both set IsChemiApplication, which in turn computes
                     // ChemiResolution.
                     if (_SelectedApplication.Name.ToLower().Contains("chemi"))
                     {
                        IsChemiApplication = true;
                     }
                     else
                     {
                        IsChemiApplication = false;
                     }
                  }

                  // The configuration panel shows for custom applications, or for any application
                  // in simulation mode.
                  if (_isCustomApp || IsSimulationMode)
                  {
                     ShowAppConfig = true;
                  }
                  else
                  { 
                     ShowAppConfig = false;
                  }

                  // The application's display flags go to both the dark room and image processing,
                  // so the capture view and the processing panel start out agreeing.
                  DarkRoom.IsSaturated = _SelectedApplication.ShowSaturation;
                  DarkRoom.IsNegative = _SelectedApplication.NegateImage;
                  DarkRoom.IsAutoContrast = _SelectedApplication.AutoContrastImage;
                  ImageProcessing.EnableSaturation = _SelectedApplication.ShowSaturation;
                  ImageProcessing.EnableNegativeImage = _SelectedApplication.NegateImage;
                  ImageProcessing.EnableAutoContrast = _SelectedApplication.AutoContrastImage;
               }

               OnPropertyChanged("SelectedApplication");
            }
         }
      }

      /// <summary>
      /// Copies the current selection, which is the application being left, into the custom entry.
      /// The RGB or mono channel view models are taken through Clone. The custom entry's selected
      /// channel is chosen first, so the per-field copies below land on that channel.
      /// _ImageChannels is repointed to the custom entry's channel collection.
      /// </summary>
      public void UpdateCustomApp(GelManApplication customApp)
      {
         if (_SelectedApplication.IsCaptureModeRGB)
         {
            customApp.RedImageChannelViewModel = (ImageChannelSettings)_SelectedApplication.RedImageChannelViewModel.Clone(); 
            customApp.GreenImageChannelViewModel = (ImageChannelSettings)_SelectedApplication.GreenImageChannelViewModel.Clone(); 
            customApp.BlueImageChannelViewModel = (ImageChannelSettings)_SelectedApplication.BlueImageChannelViewModel.Clone(); 

            customApp.IsCaptureRedChannel = _SelectedApplication.IsCaptureRedChannel;
            customApp.IsCaptureGreenChannel = _SelectedApplication.IsCaptureGreenChannel;
            customApp.IsCaptureBlueChannel = _SelectedApplication.IsCaptureBlueChannel;
            customApp.IsCaptureModeRGB = true;

            // The shared _ImageChannels field now refers to the custom entry's channels, so the
            // RGB channel index below selects from them.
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

         // Application-level binning, exposure and display flags are taken from the source's
         // selected channel and the source application, not from its other channels.
         customApp.BinningFactor = _SelectedApplication.SelectedImageChannel.BinningFactor;
         customApp.ExposureTime = _SelectedApplication.SelectedImageChannel.ExposureTime;
         customApp.DefaultExposureType = _SelectedApplication.SelectedImageChannel.SelectedExposureType;
         customApp.MarkersAllowed = _SelectedApplication.MarkersAllowed;
         customApp.ShowSaturation = _SelectedApplication.ShowSaturation;
         customApp.NegateImage = _SelectedApplication.NegateImage;
         customApp.AutoContrastImage = _SelectedApplication.AutoContrastImage;
         customApp.ShowMarkers = _SelectedApplication.ShowMarkers;

         // Capture mode and the RGB capture flags are copied again after the branch, so both the
         // RGB and mono paths end with the source's values.
         customApp.IsCaptureModeRGB = _SelectedApplication.IsCaptureModeRGB;
         customApp.IsCaptureRedChannel = _SelectedApplication.IsCaptureRedChannel;
         customApp.IsCaptureGreenChannel = _SelectedApplication.IsCaptureGreenChannel;
         customApp.IsCaptureBlueChannel = _SelectedApplication.IsCaptureBlueChannel;

         // Each selected-channel field is copied individually, including the option lists and the
         // multi-frame settings that CreateCustomAppEntry later writes out.
         customApp.SelectedImageChannel.IsAutoExposure = _SelectedApplication.SelectedImageChannel.IsAutoExposure;
         customApp.SelectedImageChannel.IsAutoExpLowSignalMode = _SelectedApplication.SelectedImageChannel.IsAutoExpLowSignalMode;
         customApp.SelectedImageChannel.BinningFactor = _SelectedApplication.SelectedImageChannel.BinningFactor;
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
      /// Appends a space and a counter, starting at 1, until no entry in _Applications has that
      /// name. For example, "Gel" with "Gel 1" already present gives "Gel 2". The loop ends because
      /// the list is finite. ResolveConflictAppName uses a different scheme: no space, and it
      /// checks the loaded-name list instead.
      /// </summary>
      private string GenerateDefaultAppName()
      {
         int offsetId = 0;
         string strDefaultName = _SelectedApplication.Name;
         string strInputName = null;
         bool bIsDuplicateName = false;

         do
         {
            offsetId += 1;
            strInputName = strDefaultName + " " + offsetId;
            bIsDuplicateName = false;
            foreach (GelManApplication ga in _Applications)
            {
               if (ga.Name == strInputName)
               {
                  bIsDuplicateName = true;
                  break;
               }
            }
         } while (bIsDuplicateName);

         return strInputName;
      }

      private string _customAppName;
      /// <summary>
      /// Holds the generated name of the custom application being edited; it is filled when the
      /// Custom entry is chosen.
      /// </summary>
      public string CustomAppName
      {
         get { return _customAppName; }
         set
         {
            _customAppName = value;
            OnPropertyChanged("CustomAppName");
         }
      }

      private bool _isCustomApp = false;
      /// <summary>
      /// Set only by the SelectedApplication setter in this class. ShowAppConfig and the
      /// channel-reset logic depend on it.
      /// </summary>
      public bool IsCustomApp
      {
         get { return _isCustomApp; }
         set
         {
            _isCustomApp = value;
            OnPropertyChanged("IsCustomApp");
         }
      }

      private string _ChemiResolution = String.Empty;
      /// <summary>
      /// Holds a "width x height" text for the current bin level, taken from the crop table, or an
      /// empty string for applications other than Chemi.
      /// </summary>
      public string ChemiResolution
      {
         get { return _ChemiResolution; }
         set
         {
            _ChemiResolution = value;
            OnPropertyChanged("ChemiResolution");
         }
      }

      /// <summary>
      /// On true, uses the selected channel's vertical bin count as an index into _CropRect. For
      /// example, 4 vertical bins gives the entry with width 633 and height 838, so the text is
      /// "633 x 838". Entry 0 is empty, so bin counts map to their own index. Before Connect has
      /// filled _CropRect, the text keeps its previous value. The true path requires a selected
      /// application.
      /// </summary>
      public bool IsChemiApplication
      {
         get { return _IsChemiApplication; }
         set
         {
            _IsChemiApplication = value;

            if (_IsChemiApplication)
            {
               int binFactor = _SelectedApplication.SelectedImageChannel.BinningFactor.VerticalBins;
               if (_CropRect != null)
               {
                  Rectangle rect = _CropRect[binFactor];
                  ChemiResolution = string.Format("{0} x {1}", rect.Width, rect.Height);
               }
            }
            else
            {
               ChemiResolution = string.Empty;
            }

            OnPropertyChanged("IsChemiApplication");
         }
      }

      private bool _showAppConfig = false;
      /// <summary>
      /// Controls whether the application configuration panel shows; the SelectedApplication setter
      /// decides the value.
      /// </summary>
      public bool ShowAppConfig
      {
         get { return _showAppConfig; }
         set
         {
            _showAppConfig = value;

            OnPropertyChanged("ShowAppConfig");
         }
      }

      /// <summary>
      /// The setter replaces the collection and notifies. Methods that use the _Applications field
      /// act on the replacement from then on.
      /// </summary>
      public ObservableCollection<GelManApplication> Applications
      {
         get { return _Applications; }
         set
         {
            _Applications = value;
            OnPropertyChanged("Applications");
         }
      }

      /// <summary>
      /// Notifies only on a real change, and also raises SelectedExposureType because that string
      /// is derived from this value.
      /// </summary>
      public GelManExposureType ExposureType
      {
         get { return _GelManExposureType; }
         set
         {
            if (_GelManExposureType != value)
            {
               _GelManExposureType = value;
               OnPropertyChanged("ExposureType");
               OnPropertyChanged("SelectedExposureType");
            }
         }
      }
      /// <summary>
      /// Builds a fresh list on every read, with the enum names in declaration order.
      /// </summary>
      public List<string> ExposureTypeOptions
      {
         get { return new List<string>(Enum.GetNames(typeof(GelManExposureType))); }
      }
      /// <summary>
      /// Strings that TryParse rejects are ignored, so ExposureType keeps its value. The parse is
      /// case-sensitive, and TryParse also accepts numeric strings.
      /// </summary>
      public string SelectedExposureType
      {
         get { return ExposureType.ToString(); }
         set
         {
            GelManExposureType expType;
            if (Enum.TryParse<GelManExposureType>(value, out expType))
               ExposureType = expType;
         }
      }

      /// <summary>
      /// Read by the login and custom-application methods for CurrentUser.UserName.
      /// </summary>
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
         get { return _AdminSettingsViewModel; }
      }

      public SendMailSettingsViewModel SendMailSettingsVM
      {
         get { return _SendMailSettingsViewModel; }
      }

      public RemoveCustomAppViewModel RemoveCustomApplication
      {
         get { return _RemoveCustomApplication; }
      }

      public EmissionFiltersEditViewModel EmissionFiltersEdit
      {
         get { return _EmissionFiltersEdit; }
      }

      public BuildFlatFieldViewModel BuildFlatField
      {
         get { return _BuildFlatFieldViewModel; }
      }
      public DeleteFlatFieldViewModel DeleteFlatField
      {
         get { return _DeleteFlatField; }
      }
      
      public FocusCalibrationViewModel FocusCalibration
      {
         get { return _FocusCalibrationViewModel; }
      }

      public ApplyMarkerViewModel ApplyMarkerViewModel
      {
         get { return _ApplyMarkerViewModel; }
      }

      public SystemUtilitiesViewModel SystemUtilities
      {
         get { return _SystemUtilitiesViewModel; }
      }

      /// <summary>
      /// Builds the per-user folder from ApplicationName, "Users" and the login name, then returns
      /// the folder path. Callers append "\config.xml"; for example, "admin" resolves to that
      /// user's Users\admin\config.xml.
      /// </summary>
      public string GetLoggedInUserConfigPath(string loginUser)
      {
         CommonApplicationData appData = new CommonApplicationData("Prinetix", ApplicationName + "\\Users\\" + loginUser, true);
         return appData.ApplicationFolderPath;
      }


      /// <summary>
      /// Appends one Application element to the logged-in user's config.xml, using the attribute
      /// format that LoadApplicationDef reads back. An existing file gets the element under its
      /// first Applications node; otherwise a new Config/Applications tree is built. The display
      /// flags are taken from the dark room's current toggles, not from gelManApp. The file is
      /// saved at the end.
      /// </summary>
      public void CreateCustomAppEntry(GelManApplication gelManApp)
      {
         string strLoginUserName = UserSettings.CurrentUser.UserName;

         string appConfigFile = GetLoggedInUserConfigPath(strLoginUserName) + "\\config.xml";

         XmlDocument xmlDoc = new XmlDocument();
         xmlDoc.XmlResolver = null;
         XmlNode xmlApplications = null;
         bool bIsExist = false;

         
         // When the file exists, the new element goes under its first Applications element.
         if (System.IO.File.Exists( appConfigFile ))
         {
            xmlDoc.Load(appConfigFile);
            bIsExist = true;

            XmlNodeList nodes = xmlDoc.GetElementsByTagName("Applications");
            xmlApplications = nodes.Item(0);
        }

         if (!bIsExist)
         {
            xmlDoc.CreateComment("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
            XmlNode xmlConfig = xmlDoc.CreateElement("Config");
            xmlDoc.AppendChild(xmlConfig);

            xmlApplications = xmlDoc.CreateElement("Applications");
            xmlConfig.AppendChild(xmlApplications);
         }

         // The element is appended as the last child, so it loads after the entries already in the
         // file.
         XmlNode xmlApplication = xmlDoc.CreateElement("Application");
         xmlApplications.AppendChild(xmlApplication);

         XmlAttribute attr = xmlDoc.CreateAttribute("Name");
         attr.Value = gelManApp.Name;
         xmlApplication.Attributes.Append(attr);

         // The bin mode is stored by DisplayName; GetBinMode matches it case-insensitively on
         // load.
         attr = xmlDoc.CreateAttribute("BinMode");
         attr.Value = gelManApp.SelectedImageChannel.BinningFactor.DisplayName;
         xmlApplication.Attributes.Append(attr);

         // Exposure Time Default;
         attr = xmlDoc.CreateAttribute("DefaultExposureType");
         attr.Value = gelManApp.SelectedImageChannel.SelectedExposureType.ToString();
         xmlApplication.Attributes.Append(attr);

         attr = xmlDoc.CreateAttribute("ExposureTypes");
         string[] stypeList = Enum.GetNames(typeof(GelManExposureType));

         // When the channel allows as many exposure types as the enum has names, "All" is written.
         // Otherwise the names are joined with commas, for example "A,B", which
         // SetApplicationExposureType splits again.
         int count = gelManApp.SelectedImageChannel.ExposureTypes.Count;
         if (count == stypeList.Length)
         {
            attr.Value = "All";
         }
         else
         {
            attr.Value = "";
            foreach (GelManExposureType av in gelManApp.SelectedImageChannel.ExposureTypes)
            {
               attr.Value += av.ToString();
               attr.Value += ",";
            }
            attr.Value = attr.Value.Substring(0, attr.Value.Length - 1);   // remove the last comma ',' 
         }
         xmlApplication.Attributes.Append(attr);

         // Light Source Default
         attr = xmlDoc.CreateAttribute("DefaultLightSource");
         attr.Value = gelManApp.SelectedImageChannel.SelectedLightType.DisplayName;
         xmlApplication.Attributes.Append(attr);

         attr = xmlDoc.CreateAttribute("LightSources");

         count = gelManApp.SelectedImageChannel.LightTypes.Count;
         // "All" is written when the channel holds as many light types as the full option list.
         // Otherwise DisplayNames are joined with no spaces, because SetApplicationLightType
         // compares the split pieces without trimming.
         if (count == _LightingTypeOptions.Count)
         {
            attr.Value = "All";
         }
         else
         {
            attr.Value = "";
            foreach (ImagingSystem.LightingType av in gelManApp.SelectedImageChannel.LightTypes)
            {
               attr.Value += av.DisplayName;
               attr.Value += ",";
            }
            attr.Value = attr.Value.Substring(0, attr.Value.Length - 1);   // remove the last comma ',' 
         }
         xmlApplication.Attributes.Append(attr);

         // Emission Filters Default
         attr = xmlDoc.CreateAttribute("DefaultFilterPosition");
         // Filter positions are written as numbers, because SetApplicationFilterType and
         // SetApplicationFocusPosition parse them with int.Parse.
         attr.Value = gelManApp.SelectedImageChannel.SelectedEmissionFilter.Position.ToString();
         xmlApplication.Attributes.Append(attr);

         attr = xmlDoc.CreateAttribute("FilterPositions");

         count = gelManApp.SelectedImageChannel.EmissionFilters.Count;
         // "All" is written when the channel holds as many filters as the full filter wheel option
         // list; otherwise the positions are joined with commas.
         if (count == _FilterWheelOptions.Count)
         {
            attr.Value = "All";
         }
         else
         {
            attr.Value = "";
            foreach (ImagingSystem.FilterWheelType av in gelManApp.SelectedImageChannel.EmissionFilters)
            {
               attr.Value += av.Position;
               attr.Value += ",";
            }
            attr.Value = attr.Value.Substring(0, attr.Value.Length - 1);   // remove the last comma ',' 
         }
         xmlApplication.Attributes.Append(attr);

         // aperture Default
         attr = xmlDoc.CreateAttribute("DefaultApertureType");
         // Aperture and tray defaults are stored as positions, which SetApplicationApertureType
         // and SetApplicationTrayType match against the option lists on load.
         attr.Value = gelManApp.SelectedImageChannel.SelectedApertureType.Position.ToString();
         xmlApplication.Attributes.Append(attr);

         // tray Default
         attr = xmlDoc.CreateAttribute("DefaultTrayType");
         attr.Value = gelManApp.SelectedImageChannel.SelectedTrayType.Position.ToString();
         xmlApplication.Attributes.Append(attr);

         // exposure Time
         attr = xmlDoc.CreateAttribute("ExposureTime");
         attr.Value = gelManApp.SelectedImageChannel.ExposureTime.ToString();
         xmlApplication.Attributes.Append(attr);

         // Marker Allowed
         attr = xmlDoc.CreateAttribute("MarkersAllowed");
         attr.Value = gelManApp.MarkersAllowed.ToString();
         xmlApplication.Attributes.Append(attr);

         // Num Capture Frames
         attr = xmlDoc.CreateAttribute("NumCaptureFrames");
         attr.Value = gelManApp.SelectedImageChannel.NumCaptureFrames.ToString();
         xmlApplication.Attributes.Append(attr);

         // Marker Shown
         attr = xmlDoc.CreateAttribute("ShowMarkers");
         attr.Value = gelManApp.ShowMarkers.ToString();
         xmlApplication.Attributes.Append(attr);

         // Image Property: inverted
         attr = xmlDoc.CreateAttribute("NegateImage");
         // The image flags record the dark room's state at save time, so they match what the user
         // last saw.
         attr.Value = DarkRoom.IsNegative.ToString();
         xmlApplication.Attributes.Append(attr);

         // Image Property: Auto Contrast
         attr = xmlDoc.CreateAttribute("AutoContrastImage");
         attr.Value = DarkRoom.IsAutoContrast.ToString();
         xmlApplication.Attributes.Append(attr);

         // Image Property: Show Saturation
         attr = xmlDoc.CreateAttribute("ShowSaturation");
         attr.Value = DarkRoom.IsSaturated.ToString();
         xmlApplication.Attributes.Append(attr);

         // Per-frame times are written only for low-signal captures with more than one frame,
         // comma-joined in frame order. For example, frames of 1, 2.5 and 5 seconds give
         // "1,2.5,5". LoadApplicationDef assigns them back to the frames by index.
         if (gelManApp.SelectedImageChannel.NumCaptureFrames > 1)
         {
            if ((gelManApp.SelectedImageChannel.SelectedExposureType) == GelManExposureType.LowSignal)
            {
               string strExpos = String.Empty; ;
               foreach (ImageCaptureFrame cf in gelManApp.SelectedImageChannel.CaptureFrames)
               {
                  if (String.IsNullOrEmpty(strExpos))
                  {
                     strExpos = cf.ExposureTime.ToString();
                  }
                  else
                  {
                     strExpos = strExpos + "," + cf.ExposureTime.ToString();
                  }
               }

               attr = xmlDoc.CreateAttribute("MultipleExposureTime");
               attr.Value = strExpos;
               xmlApplication.Attributes.Append(attr);
            }
         }

         //add more attributes here if you want to save any Application attributes
         
         xmlDoc.Save(appConfigFile);
      }

      /// <summary>
      /// Rebuilds the list of loaded custom names and appends the admin's custom applications to
      /// _Applications, then the logged-in user's. The same name list is passed to both loads, so a
      /// user application whose name matches an admin application is renamed. Each
      /// LoadApplicationDef call also reselects the first application.
      /// </summary>
      public void LoadUserCustomApps()
      {
         XPathDocument doc = null;
         XPathNavigator nav = null;

         //remove all items from list before loading new ones
         _customAppList.Clear();

         //load the Admin user's current session custom apps
         string AdminUserProfile = GetLoggedInUserConfigPath("admin") + "\\config.xml";
         // A missing admin file is skipped, and loading moves on to the user's own file.
         if (System.IO.File.Exists(AdminUserProfile))
         {
            // The reader is disposed once the XPathDocument is built; the document keeps the
            // parsed content, so the navigator still works afterwards.
            using (XmlReader reader = XmlReader.Create(AdminUserProfile))
            {
               doc = new XPathDocument(reader);
            }
            nav = doc.CreateNavigator();
            LoadApplicationDef(nav, _customAppList, true);
         }

         string strLoginUserName = UserSettings.CurrentUser.UserName;

         //dont load again if Admin is the one who logged in!
         if ( string.Equals( UserSettings.CurrentUser.UserName, "admin", StringComparison.OrdinalIgnoreCase) )
         {
            return;
         }

         string appConfigFile = GetLoggedInUserConfigPath( strLoginUserName ) + "\\config.xml";

         // Users without a config.xml simply have no custom applications added.
         if (System.IO.File.Exists(appConfigFile))
         {
            using (XmlReader reader = XmlReader.Create(appConfigFile))
            {
               doc = new XPathDocument(reader);
            }
            nav = doc.CreateNavigator();
            LoadApplicationDef(nav, _customAppList, false);
         }
      }

      /// <summary>
      /// Holds the names gathered during the last LoadUserCustomApps; RemoveCustomApps uses it to
      /// find which entries to drop.
      /// </summary>
      public List<string> CustomAppList
      {
         get { return _customAppList; }
      }

      /// <summary>
      /// The setter raises no change notification, so bindings do not see a replaced collection.
      /// </summary>
      public ObservableCollection<string> UserCustomAppList
      {
         get { return _UserCustomAppList; }
         set { if (value != _UserCustomAppList) _UserCustomAppList = value; }
      }

      private List<IImage> _MarkerImageList = new List<IImage>();
      /// <summary>
      /// Notifies only when a different list instance is assigned; changes made inside the list
      /// raise nothing.
      /// </summary>
      public List<IImage> MarkerImageList
      {
         get { return _MarkerImageList; }
         set
         {
            if (_MarkerImageList != value)
            {
               _MarkerImageList = value;
               OnPropertyChanged("MarkerImageList");
            }
         }
      }

      /// <summary>
      /// The getter recomputes the flag from _UserCustomAppList on every read, so a stored value
      /// set through the setter lasts only while the list is null.
      /// </summary>
      public bool HasCustomApplication
      {
         get
         {
            if (_UserCustomAppList != null)
               _HasCustomApplication = _UserCustomAppList.Count > 0;
            return _HasCustomApplication;
         }
         set
         {
            if (value != _HasCustomApplication)
            {
               _HasCustomApplication = value;
               OnPropertyChanged("HasCustomApplication");
            }
         }
      }

      //remove all custom apps created by user after ending a session
      public void RemoveCustomApps()
      {
         if (_customAppList.Count == 0)
            return;
         
         // remove user-created custom apps
         foreach (string appname in _customAppList)
         {
            foreach (GelManApplication gelmanApp in _Applications)
            {
               if (appname == gelmanApp.Name)
               {
                  _Applications.Remove(gelmanApp);
                  break;
               }
            }
         }
         // Only the user name list is cleared here; _customAppList is cleared at the next
         // LoadUserCustomApps.
         _UserCustomAppList.Clear();

         HasCustomApplication = false;
         // The first remaining entry becomes the selection, which runs the SelectedApplication
         // side effects.
         SelectedApplication = _Applications[0];
      }

      /// <summary>
      /// Implementation of extra configuration loading for the GelGirl customized applications, which read from user's profile
      ///   so that the users can edit their own custom apps. 
      /// </summary>
      /// <param name="xpathNav">GelGirl configuration XML navigation</param>
      protected override void LoadConfigurationExtras(XPathNavigator xpathNav)
      {
         // Clearing first means a reload replaces the system applications instead of appending to
         // them. No name list is passed, so system names are not tracked for conflicts.
         _Applications.Clear();

         LoadApplicationDef(xpathNav, null, false);
      }


      /// <summary>
      /// GelGirl custom applications loading from the configuration files
      /// </summary>
      /// <param name="xpathNav">GelGirl configuration XML navigation</param>
      private void LoadApplicationDef(XPathNavigator xpathNav, List<string> customAppList, bool bIsCustomApplication)
      {
         const string Custom_App = "Custom";

         XPathNodeIterator nodeIter = xpathNav.Select("/Config/Applications/Application");

         // Default values.
         string unDefined = "undefined";
         // GetAttribute returns an empty string for a missing attribute, so each element's values
         // replace these initial strings before any parser sees them.
         string binModeStr = "1x1";

         string defaultExposureStr = "";
         string exposureTypesStr = "";
         string defaultLightSrcStr = "";
         string lightSrcsStr = "";
         string defaultFilterPos = "1";
         string filterPositions = "";
         string defaultApertureType = "1";
         string defaultTrayType = "1";

         GelManApplication gelApp = null;
         XPathNavigator nav = null;
         while (nodeIter.MoveNext())
         {
            nav = nodeIter.Current;
            try
            {
               // gelApp is replaced before parsing. If parsing throws partway through, the catch
               // resets it, so the half-filled app is not added below.
               gelApp = new GelManApplication(this);

               // Read the custom applications definition
               // app name
               gelApp.Name = nav.GetAttribute("Name", "");

               //modes
               binModeStr = nav.GetAttribute("BinMode", "");
               defaultExposureStr = nav.GetAttribute("DefaultExposureType", "");
               exposureTypesStr = nav.GetAttribute("ExposureTypes", "");
               defaultLightSrcStr = nav.GetAttribute("DefaultLightSource", "");
               lightSrcsStr = nav.GetAttribute("LightSources", "");
               defaultFilterPos = nav.GetAttribute("DefaultFilterPosition", "");
               filterPositions = nav.GetAttribute("FilterPositions", "");
               defaultApertureType = nav.GetAttribute("DefaultApertureType", "");
               defaultTrayType = nav.GetAttribute("DefaultTrayType", "");

               // Every loaded application uses the mono channel, so RGB capture is never set up
               // from these files here.
               ImageChannelSettings imageChannel = gelApp.MonoImageChannelViewModel;
               gelApp.IsCaptureModeRGB = false;

               // GetBinMode throws for an unknown bin name, which sends this element to the catch
               // below.
               gelApp.BinningFactor = this.GetBinMode(binModeStr);
               imageChannel.BinningFactor = gelApp.BinningFactor;
               imageChannel.SelectedBinFactorType = gelApp.BinningFactor;

               // The parse ignores case; an empty or unknown name throws and the application is
               // dropped.
               imageChannel.DefaultExposureType = (GelManExposureType)Enum.Parse(typeof(GelManExposureType), defaultExposureStr, true);
               // Empty aperture or tray strings make those setters return without a selection;
               // focus lookup is keyed on the same filter, tray and aperture strings.
               this.SetApplicationApertureType(imageChannel, defaultApertureType);
               this.SetApplicationTrayType(imageChannel, defaultTrayType);
               this.SetApplicationExposureType(imageChannel, defaultExposureStr, exposureTypesStr);
               gelApp.DefaultExposureType = imageChannel.DefaultExposureType;

               this.SetApplicationLightType(imageChannel, defaultLightSrcStr, lightSrcsStr);
               this.SetApplicationFilterType(imageChannel, defaultFilterPos, filterPositions);
               this.SetApplicationFocusPosition(imageChannel, defaultFilterPos, defaultTrayType, defaultApertureType);

               try
               {
                  // A missing or unparseable time falls back to the camera minimum, or to 10 when
                  // the name contains "Chemi" in any case. For example, "chemi blot" with no
                  // ExposureTime gets 10.
                  gelApp.ExposureTime = double.Parse(nav.GetAttribute("ExposureTime", ""));
                  imageChannel.ExposureTime = gelApp.ExposureTime;
               }
               catch
               {
                  gelApp.ExposureTime = Camera.MinExposureTime;
                  imageChannel.ExposureTime = Camera.MinExposureTime;

                  if (gelApp.Name.IndexOf("Chemi", StringComparison.OrdinalIgnoreCase) >= 0)
                  {
                     gelApp.ExposureTime = 10;
                     imageChannel.ExposureTime = 10;
                  }
               }

               try { gelApp.MarkersAllowed = bool.Parse(nav.GetAttribute("MarkersAllowed", "")); }
               catch { gelApp.MarkersAllowed = false; }

               // A missing or unparseable frame count falls back to a single frame.
               try { gelApp.SelectedImageChannel.NumCaptureFrames = int.Parse(nav.GetAttribute("NumCaptureFrames", "")); }
               catch { gelApp.SelectedImageChannel.NumCaptureFrames = 1; }

               // There is no fallback here, so an element without ShowMarkers makes bool.Parse
               // throw and the application is dropped. Allowing markers forces them to show.
               gelApp.ShowMarkers = bool.Parse(nav.GetAttribute("ShowMarkers", ""));
               if (gelApp.MarkersAllowed && !gelApp.ShowMarkers)
               {
                  gelApp.ShowMarkers = true;
               }

               // These two flags are also required; missing values throw and drop the application.
               gelApp.NegateImage = bool.Parse(nav.GetAttribute("NegateImage", ""));
               gelApp.AutoContrastImage = bool.Parse(nav.GetAttribute("AutoContrastImage", ""));

               try
               {
                  gelApp.ShowSaturation = Boolean.Parse(nav.GetAttribute("ShowSaturation", ""));
               }
               catch
               {
                  gelApp.ShowSaturation = false;
               }

               //new multi-exposure capture
               if (imageChannel.DefaultExposureType == GelManExposureType.LowSignal)
               {
                  if (imageChannel.NumCaptureFrames > 1)
                  {
                     try
                     {
                        string strMultiExpo = String.Empty;
                        strMultiExpo = nav.GetAttribute("MultipleExposureTime", "");
                        string[] arrayExpo = strMultiExpo.Split(',');

                        for (int i = 0; i < arrayExpo.Length; i++)
                        {
                           imageChannel.CaptureFrames[i].ExposureTime = Convert.ToDouble(arrayExpo[i]);
                        }
                        imageChannel.SelectedFrameNumber = 1;
                        imageChannel.ExposureTime = gelApp.SelectedImageChannel.CaptureFrames[0].ExposureTime;
                        gelApp.ExposureTime = gelApp.SelectedImageChannel.CaptureFrames[0].ExposureTime;
                     }
                     catch { }
                  }
               }

               //add more here if you want to load any Application from the system configuration file

               if (customAppList != null)
               {
                  // Conflicting names are resolved against the names already loaded in this
                  // session, and any rename is written back to the file behind this navigator,
                  // found from its BaseURI.
                  gelApp.Name = ResolveConflictAppName(gelApp.Name, customAppList, new Uri(xpathNav.BaseURI).LocalPath);
                  customAppList.Add(gelApp.Name);
               }

            }
            catch (Exception ex)
            {
               // Resetting to null keeps a partly parsed application out of the list.
               LogException("Error loading application \"" + unDefined + "\".", ex);
               gelApp = null;
            }

            if (gelApp != null)
               _Applications.Add(gelApp);
         }

         //create one single Custom App for a user!
         if (!bCustomAppCreated)
         {
            // The placeholder's Name equals CUSTOMAPP, which is how the SelectedApplication setter
            // recognizes it.
            gelApp = new GelManApplication(this);
            gelApp.Name = Custom_App;
            _Applications.Add(gelApp);

            bCustomAppCreated = true;
         }

         if (_Applications != null && _Applications.Count > 0)
         {
            // Selecting the first entry runs the setter's side effects, so the dark room and image
            // processing flags follow that application.
            SelectedApplication = _Applications[0];
         }

      }

      /// <summary>
      /// Reads only the logged-in user's own file, skips elements with an empty Name, and appends
      /// to _UserCustomAppList without clearing it. Admin applications are not included unless the
      /// admin is the one logged in.
      /// </summary>
      private void GetCustomApplicationList()
      {
         string strLoginUserName = UserSettings.CurrentUser.UserName;

         string appConfigFile = GetLoggedInUserConfigPath(strLoginUserName) + "\\config.xml";

         if (!File.Exists(appConfigFile))
            return;
         
         XPathDocument xpathDoc;
         using (XmlReader reader = XmlReader.Create(appConfigFile))
         {
            xpathDoc = new XPathDocument(reader);
         }
         XPathNavigator xpathNav = xpathDoc.CreateNavigator();

         XPathNodeIterator nodeIter = xpathNav.Select("/Config/Applications/Application");
         XPathNavigator nav = null;
         string appName = string.Empty;
         while (nodeIter.MoveNext())
         {
            nav = nodeIter.Current;
            appName = nav.GetAttribute("Name", "");
            if (!string.IsNullOrEmpty(appName))
               _UserCustomAppList.Add(appName);
         }
      }

      /// <summary>
      /// Removes the first Application element whose Name matches exactly (case-sensitive), and
      /// saves only if something was removed. The in-memory _Applications list is left unchanged.
      /// </summary>
      public void DeleteUserCustomApplication(string strSelectedApp)
      {
         string strLoginUserName = UserSettings.CurrentUser.UserName;

         string appConfigFile = GetLoggedInUserConfigPath(strLoginUserName) + "\\config.xml";
         bool bIsDeleted = false;

         if (System.IO.File.Exists(appConfigFile))
         {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load( appConfigFile );

            // Application elements are found anywhere in the document, not only under
            // /Config/Applications.
            XmlNodeList nodes = xmlDoc.GetElementsByTagName("Application");

            for (int i = 0; i < nodes.Count; i++)
            {
               string strName = nodes[i].Attributes["Name"].Value;
               if (strName == strSelectedApp)
               {
                  nodes[i].ParentNode.RemoveChild(nodes[i]);
                  bIsDeleted = true;
                  break;
               }
            }

            if (bIsDeleted)
               xmlDoc.Save( appConfigFile);
         }
      }

      /// <summary>
      /// Renames the first Application element whose Name equals oldName. The file is saved even
      /// when nothing matched, so it is rewritten with the same content. A missing file makes the
      /// call do nothing.
      /// </summary>
      private void UpdateUserAppConfigFile( string appConfigFile, string oldName, string newName )
      {
         if (!System.IO.File.Exists(appConfigFile))
            return;
         
         XmlDocument xmlDoc = new XmlDocument();
         xmlDoc.XmlResolver = null;
         xmlDoc.Load(appConfigFile);

         XmlNodeList nodes = xmlDoc.GetElementsByTagName("Application");

         for (int i = 0; i < nodes.Count; i++)
         {
            string strName = nodes[i].Attributes["Name"].Value;
            if (strName == oldName)
            {
               nodes[i].Attributes["Name"].Value = newName;
               break;
            }
         }
         xmlDoc.Save(appConfigFile);
      }

      /// <summary>
      /// When a name is already taken, a counter is appended with no space, e.g. "Gel" becomes
      /// "Gel1", then "Gel2". The new name is also written back to the file the app came from.
      /// </summary>
      private string ResolveConflictAppName(string appName, List<string> customAppList, string appConfigFile)
      {
         // Contains is case-sensitive, so "gel" does not conflict with "Gel". The caller adds the
         // returned name to the list, so a third file containing "Gel" would then get the next
         // free counter.
         string newAppName = appName;
         if (customAppList.Contains(appName))
         {
            int ndx = 0;
            do
            {
               ndx += 1;
               newAppName = appName + ndx;
            }
            while (customAppList.Contains(newAppName));

            UpdateUserAppConfigFile(appConfigFile, appName, newAppName);
         }
         return newAppName;
      }


      /// <summary>
      /// A new ConnectCommand is built on each call, with the completion handler attached before
      /// execution. This lets the retry path call Connect again without reusing a finished command.
      /// </summary>
      public void Connect()
      {
         ConnectCommand command = new ConnectCommand(_UIHost.HostDispatcher, Camera, ControlBoardSerialPort, HasControllerBoard);
         command.Completed += new CommandCompletedHandler(ConnectCommand_Completed);

         ExecuteCommand(command);
      }

      /// <summary>
      /// Runs on the UI thread through InvokeOnUI and detaches itself from the finished command. On
      /// failure, the user chooses Retry or Cancel. Retry probes the serial ports, waits and
      /// reconnects; Cancel shuts the application down. On success, commands are requeried and,
      /// outside simulation, the fan and temperature commands start. The crop table is filled at
      /// the end on both paths.
      /// </summary>
      private void ConnectCommand_Completed(BaseCommand sender, ExecutionState execState)
      {
         _UIHost.InvokeOnUI(() =>
                                   {
                                      ConnectCommand command = (ConnectCommand)sender;
                                      command.Completed -= ConnectCommand_Completed;

                                      if (!IsConnected)
                                      {
                                         // An error is logged only when the command reported one;
                                         // a failed connection without an error still shows the
                                         // dialog.
                                         if (execState.Error != null)
                                            LogException("Error connecting to imaging system.", execState.Error);


                                         string strErrorText = "Cabinet not detected...";
                                         string strErrorMsg = "Cabinet not detected.\nPlease power on the cabinet, then press Retry. If your cabinet is on already, please restart your tablet and launch the application after the cabinet is recognized by the tablet.";
                                         MessageBoxButtons buttons = MessageBoxButtons.RetryCancel;
                                         MessageBoxIcon icon = MessageBoxIcon.Hand;
                                         DialogResult dialogResult = DialogResult.Cancel;

                                         dialogResult = System.Windows.Forms.MessageBox.Show(strErrorMsg, strErrorText, buttons, icon);
                                         if (dialogResult == DialogResult.Retry)
                                         {
                                            string[] ArrayComPortsNames = SerialPort.GetPortNames();
                                            if (ArrayComPortsNames.Length > 0)
                                            {
                                               // SerialPort does not allow PortName to change while
                                               // the port is open, so the port is closed before
                                               // probing.
                                               if (_ControlBoardSerialPort.IsOpen)
                                               {
                                                  _ControlBoardSerialPort.Close();

                                               }

                                               // Ports are tried from the last name to the first.
                                               // The first port that opens is closed again but
                                               // keeps its PortName, so the next ConnectCommand
                                               // uses it. For example, with ports COM1 and COM3,
                                               // COM3 is tried first. If none opens, PortName is
                                               // left at the last name tried.
                                               for (int nCnt = ArrayComPortsNames.Length - 1; nCnt >= 0; nCnt--)
                                               {
                                                  try
                                                  {
                                                     _ControlBoardSerialPort.PortName = ArrayComPortsNames[nCnt];
                                                     _ControlBoardSerialPort.Open();

                                                  }
                                                  catch
                                                  {
                                                     continue;
                                                  }

                                                  _ControlBoardSerialPort.Close();
                                                  _ControlBoardSerialPort.PortName = ArrayComPortsNames[nCnt];
                                                  break;
                                               }

                                            }
                                            // This waits four seconds on the UI thread before
                                            // reconnecting; the new attempt reports back through
                                            // this same handler.
                                            System.Threading.Thread.Sleep(4000);
                                            Connect();
                                         }
                                         else
                                         {
                                            // Cancel, or closing the dialog, shuts down the WPF
                                            // application.
                                            UI.Application.Current.Shutdown();

                                         }
                                      }
                                      else
                                      {
                                         // IsConnected has changed, so WPF re-evaluates every
                                         // command's CanExecute.
                                         CommandManager.InvalidateRequerySuggested();

                                         if (!IsSimulationMode)
                                         {
                                            ImagingSystemHelper.TurnOnSystemFan(this, ImagingSystemHost.HostDispatcher);

                                            // The temperature command's completion copies the
                                            // reported values into CameraSettings.
                                            SetTemperatureCommand command2 = new SetTemperatureCommand(_Camera, true, SetpointTempDegC);
                                            command2.Completed += SetTemperatureCommand_Completed;
                                            ExecuteCommand(command2);
                                         }
                                      }

                                      // The table is indexed by vertical bin count, with an empty
                                      // entry 0, and IsChemiApplication reads it. The two camera
                                      // branches differ only in their Y offsets; width and height
                                      // are the same for each bin level.
                                      if( Camera.CameraType == CameraType.AndoriKon_BV )
                                      {
                                         //Original crop values defined for inverted image. Per working Omega code,
                                         //need to change number of skipped image rows based on camera model.
                                         _CropRect = new Rectangle[]{
                                            new Rectangle(0, 0, 0, 0),
                                            new Rectangle(0, 134, 2532, 3352),  //2160, base 1
                                            new Rectangle(0, 67, 1266, 1676),   //1080, bin 2
                                            new Rectangle(0, 45, 843, 1117),    //720, bin 3
                                            new Rectangle(0, 33, 633, 838),     //540, bin 4
                                            new Rectangle(0, 27, 506, 670),     //432, bin 5
                                            new Rectangle(0, 23, 421, 558),     //361, bin 6
                                            new Rectangle(0, 20, 361, 478),     //309, bin 7
                                            new Rectangle(0, 16, 316, 419),     //270, bin 8
                                            new Rectangle(0, 16, 280, 371),     //240, bin 9
                                            new Rectangle(0, 13, 253, 335),     //216.6666, bin 10
                                         };
                                         _Logger.LogMessage("Set crop rectangles for STT Camera (Readout OverscanRows = 128)");
                                      }
                                      else
                                      {
                                         //Original crop values defined for inverted image. Per working Omega code,
                                         //need to change number of skipped image rows based on camera model.
                                         _CropRect = new Rectangle[]{
                                            new Rectangle(0, 0, 0, 0),
                                            new Rectangle(0, 200, 2532, 3352),  //2160, base 1
                                            new Rectangle(0, 100, 1266, 1676),  //1080, bin 2
                                            new Rectangle(0, 67, 843, 1117),    //720, bin 3
                                            new Rectangle(0, 50, 633, 838),     //540, bin 4
                                            new Rectangle(0, 40, 506, 670),     //432, bin 5
                                            new Rectangle(0, 34, 421, 558),     //361, bin 6
                                            new Rectangle(0, 29, 361, 478),     //309, bin 7
                                            new Rectangle(0, 25, 316, 419),     //270, bin 8
                                            new Rectangle(0, 23, 280, 371),     //240, bin 9
                                            new Rectangle(0, 20, 253, 335),     //216.6666, bin 10
                                         };
                                         _Logger.LogMessage("Set crop rectangles for STF Camera (Readout OverscanRows = 200)");
                                      }

                                   });
      }

      /// <summary>
      /// Runs on the UI thread and detaches from the command. On success it copies the reported
      /// regulation state and temperatures, and scales the power fraction by 100; for example, 0.35
      /// becomes 35. On error it only logs, and CameraSettings is left unchanged.
      /// </summary>
      private void SetTemperatureCommand_Completed(BaseCommand sender, ExecutionState execState)
      {
         _UIHost.InvokeOnUI(() =>
         {
            SetTemperatureCommand command = (SetTemperatureCommand)sender;
            command.Completed -= SetTemperatureCommand_Completed;

            if (execState.Error != null)
            {
               LogException("Error setting cammera temperature.", execState.Error);
            }
            else
            {
               CameraSettings.IsTempControlEnabled = command.IsTempRegulationEnabled;
               CameraSettings.SetpointTempDegC = command.SetpointTempDegC;
               CameraSettings.MeasuredTempDegC = command.MeasuredTempDegC;
               CameraSettings.PercentAppliedPowerToTE = 100 * command.PercentPowerApplied;
            }
         });
      }

      /// <summary>
      /// Matches the configured bin name against each option's DisplayName, ignoring case. An
      /// unknown name throws, and LoadApplicationDef catches that and drops the application.
      /// </summary>
      private BinFactorType GetBinMode(string binMode)
      {
         BinFactorType retVal = null;

         foreach (BinFactorType bm in _BinFactorOptions)
         {
            if (String.Compare(bm.DisplayName, binMode, true) == 0)
            {
               retVal = bm;
               break;
            }
         }

         if (retVal == null)
         {
            throw new Exception("Application binning mode not defined: " + binMode);
         }

         return retVal;
      }

      /// <summary>
      /// An empty value returns without setting a selection or option list. A non-numeric value
      /// makes Convert.ToInt32 throw. The channel gets its own copy of the full aperture list, and
      /// the method throws if no option has the requested position.
      /// </summary>
      private void SetApplicationApertureType(ImageChannelSettings imageChannel, string defApertureType)
      {
         if (String.IsNullOrEmpty(defApertureType))
            return;

         int defPos = Convert.ToInt32(defApertureType);

         foreach (ApertureType at in _ApertureTypeOptions)
         {
            if (at.Position == defPos)
            {
               imageChannel.SelectedApertureType = at;
               break;
            }
         }
         imageChannel.ApertureTypes = new List<ApertureType>(_ApertureTypeOptions);

         if (imageChannel.SelectedApertureType == null)
         {
            throw new Exception(String.Format("Application aperture type not defined: {0}", defPos));
         }
      }

      /// <summary>
      /// Follows the same rules as the aperture lookup: empty returns early, a non-numeric value
      /// throws, the full tray list is copied, and an unmatched position throws.
      /// </summary>
      private void SetApplicationTrayType(ImageChannelSettings imageChannel, string defTrayType)
      {
         if (String.IsNullOrEmpty(defTrayType))
            return;

         int defPos = Convert.ToInt32(defTrayType);

         foreach (TrayType tt in _TrayTypeOptions)
         {
            if (tt.Position == defPos)
            {
               imageChannel.SelectedTrayType = tt;
               break;
            }
         }
         imageChannel.TrayTypes = new List<TrayType>(_TrayTypeOptions);

         if (imageChannel.SelectedTrayType == null)
         {
            throw new Exception(String.Format("Application tray type not defined: {0}", defPos));
         }
      }

      /// <summary>
      /// int.Parse throws on an empty default position, so an application without
      /// DefaultFilterPosition is dropped. "All", in any case, adds every filter. Otherwise the
      /// trimmed numbers select filters, appended in option order rather than list order. For
      /// example, "4, 2" adds filter 2 and then filter 4. The default is selected even if it is not
      /// in the list, and with no loop break a later option with the same position wins.
      /// </summary>
      private void SetApplicationFilterType(ImageChannelSettings imageChannel, string defFilterPos, string filterPositions)
      {
         int defPos = int.Parse(defFilterPos);
         int[] positions = null;

         if (String.Compare(filterPositions, "All", true) != 0)
         {
            string[] sPos = filterPositions.Split(',');
            positions = new int[sPos.Length];

            for (int i = 0; i < sPos.Length; i++)
            {
               positions[i] = int.Parse(sPos[i].Trim());
            }
         }

         foreach (FilterWheelType fw in _FilterWheelOptions)
         {
            if (fw.Position == defPos)
            {
               imageChannel.SelectedEmissionFilter = fw;
            }

            if (String.Compare(filterPositions, "All", true) != 0)
            {
               for (int i = 0; i < positions.Length; i++)
               {
                  if (fw.Position == positions[i])
                  {
                     imageChannel.EmissionFilters.Add(fw);
                     break;
                  }
               }
            }
            else
            {
               imageChannel.EmissionFilters.Add(fw);
            }
         }
      }

      /// <summary>
      /// Light sources are matched to DisplayName ignoring case, but the split pieces are not
      /// trimmed, so " UV" would not match "UV". An empty attribute splits into one empty piece,
      /// which matches nothing and leaves the channel with no light types. The default is selected
      /// whether or not it is in the list.
      /// </summary>
      private void SetApplicationLightType(ImageChannelSettings imageChannel, string defLightSource, string lightSources)
      {
         string[] srcs = null;

         if (String.Compare(lightSources, "All", true) != 0)
         {
            srcs = lightSources.Split(',');
         }

         foreach (LightingType lt in _LightingTypeOptions)
         {
            if (String.Compare(lt.DisplayName, defLightSource, true) == 0)
            {
               imageChannel.SelectedLightType = lt;
            }
            if (srcs != null && String.Compare(lightSources, "All", true) != 0)
            {
               foreach (string s in srcs)
               {
                  if (String.Compare(lt.DisplayName, s, true) == 0)
                  {
                     imageChannel.LightTypes.Add(lt);
                     break;
                  }
               }
            }
            else
            {
               imageChannel.LightTypes.Add(lt);
            }
         }
      }

      /// <summary>
      /// Walks the enum names in declaration order, so allowed types are added in that order
      /// whatever order the attribute lists them in. "All" adds every type; otherwise names match
      /// ignoring case, without trimming. The default is selected when it names an enum value.
      /// </summary>
      private void SetApplicationExposureType(ImageChannelSettings imageChannel, string defExposureType, string exposureTypes)
      {
         string[] types = null;

         if (String.Compare(exposureTypes, "All", true) != 0)
         {
            types = exposureTypes.Split(',');
         }

         string[] TypesList = Enum.GetNames(typeof(GelManExposureType));
         foreach (string s in TypesList)
         {
            if (String.Compare(s, defExposureType, true) == 0)
            {
               imageChannel.SelectedExposureType = (GelManExposureType)Enum.Parse(typeof(GelManExposureType), s, true);
            }

            if (types != null && String.Compare(exposureTypes, "All", true) != 0)
            {
               foreach (string s1 in types)
               {
                  if (String.Compare(s, s1, true) == 0)
                  {
                     imageChannel.ExposureTypes.Add((GelManExposureType)Enum.Parse(typeof(GelManExposureType), s, true));
                     break;
                  }
               }
            }
            else
            {
               imageChannel.ExposureTypes.Add((GelManExposureType)Enum.Parse(typeof(GelManExposureType), s, true));
            }
         }
      }

      /// <summary>
      /// Returns early when the tray or aperture is empty, leaving the focus position untouched.
      /// Otherwise the position is set to 80 and then replaced by the first lens setting whose
      /// filter, tray and aperture all match. For example, filter 1, tray 2 and aperture 1 take
      /// that entry's FocusPosition, or stay at 80 when no entry matches.
      /// </summary>
      private void SetApplicationFocusPosition(ImageChannelSettings imageChannel, string defFilterPos, string defTrayType, string defApertureType)
      {
         if (String.IsNullOrEmpty(defTrayType) || String.IsNullOrEmpty(defApertureType))
            return;

         int defPos = int.Parse(defFilterPos);
         int trayType = Convert.ToInt32(defTrayType);
         int apertureType = Convert.ToInt32(defApertureType);

         imageChannel.FocusPosition = 80;

         if (_LensSettingTypeOptions != null)
         {
            for (int idx = 0; idx < _LensSettingTypeOptions.Count; idx++)
            {
               if (defPos == _LensSettingTypeOptions[idx].DefaultFilterPosition &&
                   trayType == _LensSettingTypeOptions[idx].DefaultTrayType &&
                   apertureType == _LensSettingTypeOptions[idx].DefaultApertureType)
               {
                  imageChannel.FocusPosition = _LensSettingTypeOptions[idx].FocusPosition;
                  break;
               }
            }
         }

      }

      #region Private Variables

      /// <summary>
      /// Must equal the Custom_App name that LoadApplicationDef gives the placeholder, since the
      /// SelectedApplication setter recognizes the placeholder only by this name.
      /// </summary>
      private const string CUSTOMAPP = "Custom";

      /// <summary>
      /// Set once in the constructor; used for the dispatcher handed to commands and for InvokeOnUI
      /// in the completion handlers.
      /// </summary>
      private IImagingSystemHost _UIHost;
      private GelManExposureType _GelManExposureType;

      private ImageProcessingViewModel _ImageProcessingViewModel;
      private DarkRoomViewModel _DarkRoomViewModel;
      private ImageGalleryViewModel _ImageGalleryViewModel;

      private UserSettingsViewModel _UserSettingsViewModel;

      private GelManApplication _SelectedApplication;
      /// <summary>
      /// Only a backing value; the HasCustomApplication getter overwrites it from
      /// _UserCustomAppList whenever that list exists.
      /// </summary>
      private bool _HasCustomApplication = false;

      private MainWindowViewModel _MainWindowViewModel;

      private AdminSettingsViewModel _AdminSettingsViewModel;
      private SendMailSettingsViewModel _SendMailSettingsViewModel;
      private RemoveCustomAppViewModel _RemoveCustomApplication;
      private EmissionFiltersEditViewModel _EmissionFiltersEdit;
      private BuildFlatFieldViewModel _BuildFlatFieldViewModel;
      private DeleteFlatFieldViewModel _DeleteFlatField;
      private FocusCalibrationViewModel _FocusCalibrationViewModel;
      private ApplyMarkerViewModel _ApplyMarkerViewModel;
      private SystemUtilitiesViewModel _SystemUtilitiesViewModel;
      
      /// <summary>
      /// Backing field for UserLoggedIn, whose setter also loads custom applications and changes
      /// the header.
      /// </summary>
      private bool _UserLoggedIn = false;
      private bool _IsChemiApplication = false;

      #endregion
   }
}
