/*
 * Holds the editable capture settings of one imaging channel as a bindable view model: the
 * exposure time and its minute, second and millisecond split, auto exposure, binning, option lists
 * for exposure type, lighting, filters, apertures and trays with the current selection, and a list
 * of capture frames. ExposureTime is the hub. Changing it writes through to the selected capture
 * frame and re-raises the three time parts, while selecting a frame, switching auto exposure on or
 * editing a time part all route back through it. NumCaptureFrames keeps the frame list between 1
 * and 20 entries, SelectedFrameNumber picks a 1-based frame from it, and Clone builds a copy with
 * its own frame list and option lists.
 */
using System.Collections.Generic;
using System;
using Framework = Prinetix.WPF.Framework;

namespace Prinetix.ImagingSystem
{
	/// <summary>
	/// Derives from the framework ViewModelBase for OnPropertyChanged, and implements ICloneable so
	/// a channel can be copied through Clone.
	/// </summary>
	public class ImageChannelSettings : Framework.Patterns.ViewModelBase, ICloneable
	{
		#region Public Properties

		/// <summary>
		/// Back-reference to the imaging system that holds this channel; the owner constructor
		/// reads its Camera, and Clone shares the same instance rather than copying it.
		/// </summary>
		private BaseImagingSystemViewModel _Owner = null;

		public BaseImagingSystemViewModel Owner
		{
			get
			{
				return _Owner;
			}

			// Raises no change notification.
			set
			{
				if (_Owner != value)
				{
					_Owner = value;
				}
			}
		}

		/// <summary>
		/// Orientation applied when a captured frame becomes an image: turned by 180 degrees, and mirrored left to right.
		/// </summary>
		public bool Flip180Degrees { get; set; }

		public bool MirrorLR { get; set; }

		private string _ChannelName = "Mono";

		public string ChannelName
		{
			get
			{
				return _ChannelName;
			}

			set
			{
				_ChannelName = value;
				OnPropertyChanged("ChannelName");
			}
		}

		private double _ExposureTime = 0.09;

		public double ExposureTime
		{
			get
			{
				return _ExposureTime;
			}

			// Acts only on a real change. It then writes the value into the selected capture
			// frame, so that frame holds the exposure shown, and re-raises the three derived time
			// parts; it relies on a selected frame being set, which both constructors do.
			set
			{
				if (value != _ExposureTime)
				{
					_ExposureTime = value;
					_SelectedCaptureFrame.ExposureTime = value;
					OnPropertyChanged("ExposureTime");
					OnPropertyChanged("TimeMinutes");
					OnPropertyChanged("TimeSeconds");
					OnPropertyChanged("TimeMilliseconds");
				}
			}
		}

		private double _AutoExposureTime = 0.09;

		/// <summary>
		/// This variable holds the auto exposure calculated by the camera.
		/// If IsAutoExposure is true, the exposre time is set to the auto exposure.
		/// </summary>
		public double AutoExposureTime
		{
			get
			{
				return _AutoExposureTime;
			}

			// Stores the value unconditionally, and copies it into ExposureTime only while auto
			// exposure is on; for example, with auto on, storing 0.5 makes ExposureTime and the
			// selected frame's exposure both 0.5.
			set
			{
				_AutoExposureTime = value;

				if (_IsAutoExposure)
				{
					ExposureTime = _AutoExposureTime;
				}

				OnPropertyChanged("AutoExposureTime");
			}
		}

		private bool _IsAutoExposure;

		public bool IsAutoExposure
		{
			get
			{
				return _IsAutoExposure;
			}

			// Switching on copies the last AutoExposureTime into ExposureTime; switching off
			// leaves ExposureTime as it is.
			set
			{
				_IsAutoExposure = value;

				if (_IsAutoExposure)
				{
					ExposureTime = _AutoExposureTime;
				}

				OnPropertyChanged("IsAutoExposure");
			}
		}

		/// <summary>
		/// True for every selected exposure type except Manual; SelectedExposureType raises this
		/// change notice.
		/// </summary>
		public bool IsNotManualExposure
		{
			get
			{
				return !(SelectedExposureType == Framework.GelManExposureType.Manual);
			}
		}

		private bool _IsAutoExpLowSignalMode;

		public bool IsAutoExpLowSignalMode
		{
			get
			{
				return _IsAutoExpLowSignalMode;
			}

			set
			{
				_IsAutoExpLowSignalMode = value;
				OnPropertyChanged("IsAutoExpLowSignalMode");
			}
		}

		private int _NumVerticalBins = 1;

		private ExposureType _ExposureType;

		/// <summary>
		/// For displaying a message in the exposure time view to the user that the exposure time is disabled
		/// for certain exposure types (for instance, Bias)
		/// </summary>
		public ExposureType ExposureType
		{
			get
			{
				return _ExposureType;
			}

			// Also re-raises IsExposureTimeEnabled, since that depends on whether the type is
			// Bias.
			set
			{
				_ExposureType = value;
				OnPropertyChanged("ExposureType");
				OnPropertyChanged("IsExposureTimeEnabled");
			}
		}

		/// <summary>
		/// Determines if the user can adjust the exposure time (you want to diable if it's an automatic
		/// exposure mode or the exposure is BIAS
		/// </summary>
		public bool IsExposureTimeEnabled
		{
			get
			{
				// Editable only when the type is not Bias and auto exposure is off; for example,
				// Normal with manual exposure gives true, and Bias gives false.
				return _ExposureType != ImagingSystem.ExposureType.Bias && _IsAutoExposure == false;
			}
		}

		public int NumVerticalBins
		{
			get
			{
				return _NumVerticalBins;
			}

			set
			{
				_NumVerticalBins = value;
				OnPropertyChanged("NumVerticalBins");
			}
		}

		private int _NumHorizontalBins = 1;

		public int NumHorizontalBins
		{
			get
			{
				return _NumHorizontalBins;
			}

			set
			{
				_NumHorizontalBins = value;
				OnPropertyChanged("NumHorizontalBins");
			}
		}

		/// <summary>
		/// Clone copies this through the BinFactorType copy constructor and uses that copy as the
		/// clone's SelectedBinFactorType as well.
		/// </summary>
		private BinFactorType _BinningFactor = new BinFactorType();

		public BinFactorType BinningFactor
		{
			get
			{
				return _BinningFactor;
			}

			set
			{
				if (value != _BinningFactor)
				{
					_BinningFactor = value;
					OnPropertyChanged("BinningFactor");
				}
			}
		}

		/// <summary>
		/// The option lists below are replaced whole by their setters; only EmissionFilters raises
		/// a change notice, and Clone gives the copy new lists holding the same items.
		/// </summary>
		private List<Framework.GelManExposureType> _ExposureTypes = new List<Framework.GelManExposureType>();

		public List<Framework.GelManExposureType> ExposureTypes
		{
			get
			{
				return _ExposureTypes;
			}

			set
			{
				_ExposureTypes = value;
			}
		}

		private List<LightingType> _LightTypes = new List<LightingType>();

		public List<LightingType> LightTypes
		{
			get
			{
				return _LightTypes;
			}

			set
			{
				_LightTypes = value;
			}
		}

		private List<FilterWheelType> _EmissionFilters = new List<FilterWheelType>();

		public List<FilterWheelType> EmissionFilters
		{
			get
			{
				return _EmissionFilters;
			}

			set
			{
				_EmissionFilters = value;
				OnPropertyChanged("EmissionFilters");
			}
		}

		private List<ApertureType> _ApertureTypes = new List<ApertureType>();

		public List<ApertureType> ApertureTypes
		{
			get
			{
				return _ApertureTypes;
			}

			set
			{
				_ApertureTypes = value;
			}
		}

		private List<TrayType> _TrayTypes = new List<TrayType>();

		public List<TrayType> TrayTypes
		{
			get
			{
				return _TrayTypes;
			}

			set
			{
				_TrayTypes = value;
			}
		}

		private Framework.GelManExposureType _DefaultExposureType;

		public Framework.GelManExposureType DefaultExposureType
		{
			get
			{
				return _DefaultExposureType;
			}

			set
			{
				if (value != _DefaultExposureType)
				{
					_DefaultExposureType = value;
					OnPropertyChanged("DefaultExposureType");
				}
			}
		}

		private Framework.GelManExposureType _SelectedExposureType;

		public Framework.GelManExposureType SelectedExposureType
		{
			get
			{
				return _SelectedExposureType;
			}

			set
			{
				if (value != _SelectedExposureType)
				{
					_SelectedExposureType = value;
					// Writes the field directly, so unlike the IsAutoExposure setter, this does
					// not copy AutoExposureTime into ExposureTime.
					_IsAutoExposure = (_SelectedExposureType == Framework.GelManExposureType.Auto);

					// With more than one frame, Auto or Manual cut the list back to one frame (3
					// frames then Manual leaves only Image #1), while BIAS keeps the frames but
					// selects frame 1 and its exposure.
					if (_NumCaptureFrames > 1 && (_SelectedExposureType == Framework.GelManExposureType.Auto || _SelectedExposureType == Framework.GelManExposureType.Manual))
					{
						NumCaptureFrames = 1;
					}

					else if (_NumCaptureFrames > 1 && _SelectedExposureType == Framework.GelManExposureType.BIAS)
					{
						SelectedFrameNumber = 1;
					}

					OnPropertyChanged("SelectedExposureType");
					OnPropertyChanged("IsNotManualExposure");
				}
			}
		}

		private LightingType _SelectedLightType;

		public LightingType SelectedLightType
		{
			get
			{
				return _SelectedLightType;
			}

			set
			{
				_SelectedLightType = value;
				OnPropertyChanged("SelectedLightType");
			}
		}

		private FilterWheelType _SelectedEmissionFilter;

		public FilterWheelType SelectedEmissionFilter
		{
			get
			{
				return _SelectedEmissionFilter;
			}

			set
			{
				_SelectedEmissionFilter = value;
				OnPropertyChanged("SelectedEmissionFilter");
			}
		}

		private TrayType _SelectedTrayType;

		public TrayType SelectedTrayType
		{
			get
			{
				return _SelectedTrayType;
			}

			set
			{
				_SelectedTrayType = value;
				OnPropertyChanged("SelectedTrayType");
			}
		}

		private ApertureType _SelectedApertureType;

		public ApertureType SelectedApertureType
		{
			get
			{
				return _SelectedApertureType;
			}

			set
			{
				_SelectedApertureType = value;
				OnPropertyChanged("SelectedApertureType");
			}
		}

		private LensType _SelectedLensType;

		public LensType SelectedLensType
		{
			get
			{
				return _SelectedLensType;
			}

			set
			{
				_SelectedLensType = value;
				OnPropertyChanged("SelectedLensType");
			}
		}

		private BinFactorType _SelectedBinFactorType;

		public BinFactorType SelectedBinFactorType
		{
			get
			{
				return _SelectedBinFactorType;
			}

			set
			{
				_SelectedBinFactorType = value;
				OnPropertyChanged("SelectedBinFactorType");
			}
		}

		private int _FocusPosition;

		public int FocusPosition
		{
			get
			{
				return _FocusPosition;
			}

			set
			{
				if (_FocusPosition != value)
				{
					_FocusPosition = value;
				}
			}
		}

		private bool _IsCaptureImageChannel = true;

		/// <summary>
		/// Set to true for normal image channels, and false for "internal" image channels that are used
		/// for fluorometry or something else.
		/// </summary>
		public bool IsCaptureImageChannel
		{
			get
			{
				return _IsCaptureImageChannel;
			}

			set
			{
				_IsCaptureImageChannel = value;
			}
		}

		/// <summary>
		/// Empty when the last requested frame count was within range; only the NumCaptureFrames
		/// setter writes it.
		/// </summary>
		private string _MaximumFrameNumberWarning = "";

		public string MaximumFrameNumberWarning
		{
			get
			{
				return _MaximumFrameNumberWarning;
			}

			set
			{
				_MaximumFrameNumberWarning = value;
				OnPropertyChanged("MaximumFrameNumberWarning");
			}
		}

		/// <summary>
		/// Upper limit for NumCaptureFrames; the lower limit is 1.
		/// </summary>
		private const int MAX_NUM_IMAGES = 20;

		private int _NumCaptureFrames = 1;

		/// <summary>
		///  Added to support image capture setting list which can have multiple images based on New Group By Id action trigger GROUPBYID ACTIONWRITE.
		/// </summary>
		public int NumCaptureFrames
		{
			get
			{
				return _NumCaptureFrames;
			}

			set
			{
				// Requests above the limit leave a warning and are cut to 20, and the clamp lifts
				// 0 or negative requests to 1 without a warning; for example, 25 gives 20 frames
				// and a warning, and 0 gives 1 frame and none.
				if (value > MAX_NUM_IMAGES)
				{
					MaximumFrameNumberWarning = "Maximum number of images allowed is " + MAX_NUM_IMAGES + ".";
				}

				else
				{
					MaximumFrameNumberWarning = "";
				}

				_NumCaptureFrames = Math.Max(1, Math.Min(value, MAX_NUM_IMAGES));

				// Resizes the frame list only when it differs from the clamped count, keeping
				// existing frames and their exposures at the front.
				if (_CaptureFrames.Count != _NumCaptureFrames)
				{
					int iCaptureSize = _CaptureFrames.Count;

					// Remove all unused objects in case for deserialization of command set. i.e. we switch to previous channel
					if (_CaptureFrames.Count > _NumCaptureFrames)
					{
						// Removes from the end down to index count - 1; for example, 5 frames set
						// to 2 removes indices 4, 3 and 2, leaving Image #1 and Image #2.
						for (int i = iCaptureSize - 1; i > _NumCaptureFrames - 1; i--)
						{
							_CaptureFrames.RemoveAt(i);
						}

						// Clamp the selected frame number to the remaining frames
						if (_SelectedFrameNumber > _CaptureFrames.Count)
						{
							SelectedFrameNumber = _CaptureFrames.Count;
						}
					}

					// Add new objects as necessary
					else
					{
						// Appends numbered frames after the existing ones; for example, 2 frames
						// set to 4 adds Image #3 and Image #4.
						for (int i = iCaptureSize + 1; i <= _NumCaptureFrames; i++)
						{
							ImageCaptureFrame ICF = new ImageCaptureFrame("Image #" + i);
							// New frames start with an exposure time of 10, not the channel's
							// current exposure.
							ICF.ExposureTime = 10;
							_CaptureFrames.Add(ICF);
						}
					}
				}

				// Raised on every assignment, even when the clamped count did not change.
				OnPropertyChanged("NumCaptureFrames");
			}
		}

		private int _SelectedFrameNumber = 1;

		/// <summary>
		/// Added to support image capture setting list which can have multiple images based on New Group By Id action trigger GROUPBYID ACTIONWRITE.
		/// </summary>
		public int SelectedFrameNumber
		{
			get
			{
				return _SelectedFrameNumber;
			}

			// 1-based index into CaptureFrames: 1 selects the first frame, and 0 or a number past
			// the last frame makes the List indexer throw ArgumentOutOfRangeException.
			set
			{
				_SelectedFrameNumber = value;
				SelectedCaptureFrame = _CaptureFrames[_SelectedFrameNumber - 1];
				// Selecting the frame has already loaded its exposure into ExposureTime, so this
				// assignment passes an unchanged value and does nothing.
				ExposureTime = SelectedCaptureFrame.ExposureTime;
				OnPropertyChanged("SelectedFrameNumber");
			}
		}

		private ImageCaptureFrame _SelectedCaptureFrame;

		public ImageCaptureFrame SelectedCaptureFrame
		{
			get
			{
				return _SelectedCaptureFrame;
			}

			set
			{
				_SelectedCaptureFrame = value;
				// Loads the new frame's stored exposure into the channel. The frame is stored
				// first so that the ExposureTime write-back lands on the new frame, and a null
				// frame throws here.
				ExposureTime = _SelectedCaptureFrame.ExposureTime;
				OnPropertyChanged("SelectedCaptureFrame");
			}
		}

		/// <summary>
		/// Starts with one frame; both constructors replace it with a fresh Image #1 and select it.
		/// </summary>
		private List<ImageCaptureFrame> _CaptureFrames = new List<ImageCaptureFrame>() { new ImageCaptureFrame("Image #1") };

		/// <summary>
		/// Added to support image capture setting list which can have multiple images based on New Group By Id action trigger GROUPBYID ACTIONWRITE.
		/// </summary>
		public List<ImageCaptureFrame> CaptureFrames
		{
			get
			{
				return _CaptureFrames;
			}

			// Replaces the list without resizing NumCaptureFrames or reselecting a frame; Clone
			// follows it with SelectedFrameNumber so the selection points into the new list.
			set
			{
				if (value != _CaptureFrames)
				{
					_CaptureFrames = value;
				}
			}
		}

		private int _TimeMinutes;

		public int TimeMinutes
		{
			get
			{
				// Whole minutes of ExposureTime, truncated (75.25 gives 1). The getter also caches
				// the result in the field that the other two time setters read.
				_TimeMinutes = (int) (_ExposureTime / 60f);
				return _TimeMinutes;
			}

			set
			{
				if (value != _TimeMinutes)
				{
					_TimeMinutes = value;
					// Rebuilds ExposureTime from the new minute count plus the cached seconds and
					// milliseconds, which are refreshed only when their getters run; for example,
					// with cached 15 and 250, setting 2 gives 135.25.
					ExposureTime = _TimeMinutes * 60 + _TimeSeconds + (_TimeMilliseconds / 1000.0);
					OnPropertyChanged("TimeMinutes");
				}
			}
		}

		private int _TimeSeconds;

		public int TimeSeconds
		{
			get
			{
				// Seconds within the minute, truncated: 75.25 % 60 is 15.25, which gives 15.
				_TimeSeconds = (int) (_ExposureTime % 60f);
				return _TimeSeconds;
			}

			set
			{
				if (value != _TimeSeconds)
				{
					_TimeSeconds = value;
					ExposureTime = _TimeMinutes * 60 + _TimeSeconds + (_TimeMilliseconds / 1000.0);
					OnPropertyChanged("TimeSeconds");
				}
			}
		}

		private int _TimeMilliseconds;

		public int TimeMilliseconds
		{
			get
			{
				// Milliseconds within the second, rounded to the nearest by the added 0.5: 75.25
				// gives 75250.5 % 1000, so 250, and 0.0899999 gives 90.
				_TimeMilliseconds = (int) (((_ExposureTime * 1000) + 0.5) % 1000);
				return _TimeMilliseconds;
			}

			set
			{
				if (value != _TimeMilliseconds)
				{
					_TimeMilliseconds = value;
					// Same recomposition as the other two setters; for example, cached values of 1
					// minute and 15 seconds with 500 give 75.5.
					ExposureTime = _TimeMinutes * 60.0 + _TimeSeconds + (_TimeMilliseconds / 1000.0);
					OnPropertyChanged("TimeMilliseconds");
				}
			}
		}

		#endregion

		/// <summary>
		/// Used by Clone. It leaves Owner unset and the exposures at their field defaults, and
		/// replaces the initializer's frame with a new Image #1.
		/// </summary>
		public ImageChannelSettings()
		{
			ImageCaptureFrame ICF = new ImageCaptureFrame("Image #" + 1);
			_CaptureFrames.Clear();
			_CaptureFrames.Add(ICF);
			// The frame must be selected before any ExposureTime assignment, because that setter
			// writes into the selected frame.
			_SelectedCaptureFrame = _CaptureFrames[0];
		}

		/// <summary>
		/// Requires an owner whose Camera is set: the first frame and the auto exposure both start
		/// at the camera's minimum exposure time, while ExposureTime itself keeps its field
		/// default.
		/// </summary>
		public ImageChannelSettings(string channelName, BaseImagingSystemViewModel owner)
		{
			_ChannelName = channelName;
			_Owner = owner;
			ImageCaptureFrame ICF = new ImageCaptureFrame("Image #" + 1);
			ICF.ExposureTime = _Owner.Camera.MinExposureTime;
			_AutoExposureTime = _Owner.Camera.MinExposureTime;
			_CaptureFrames.Clear();
			_CaptureFrames.Add(ICF);
			_SelectedCaptureFrame = _CaptureFrames[0];
		}

		/// <summary>
		/// Added to allow cloning of an imaging channel when users do 
		/// SwitchImageChannel command.
		/// </summary>
		/// <returns>A copy of the current image channel</returns>
		public object Clone()
		{
			// Builds on the parameterless constructor, so the copy starts with one frame, and
			// AutoExposureTime is not taken from this channel; Owner is shared, not copied.
			ImageChannelSettings newChannelSettings = new ImageChannelSettings();
			newChannelSettings.Owner = this.Owner;
			newChannelSettings.BinningFactor = new BinFactorType(this.BinningFactor);
			// New lists with the same elements, so adding to or removing from one channel's list
			// leaves the other's list unchanged.
			newChannelSettings.ExposureTypes = new List<Framework.GelManExposureType>(this.ExposureTypes);
			newChannelSettings.LightTypes = new List<Prinetix.ImagingSystem.LightingType>(this.LightTypes);
			newChannelSettings.EmissionFilters = new List<Prinetix.ImagingSystem.FilterWheelType>(this.EmissionFilters);
			newChannelSettings.TrayTypes = new List<TrayType>(this.TrayTypes);
			newChannelSettings.ApertureTypes = new List<ApertureType>(this.ApertureTypes);
			newChannelSettings.DefaultExposureType = this.DefaultExposureType;
			// Set while the copy still has one frame, so the frame reset in SelectedExposureType
			// has nothing to trim.
			newChannelSettings.SelectedExposureType = this.SelectedExposureType;
			newChannelSettings.SelectedLightType = this.SelectedLightType;
			newChannelSettings.SelectedEmissionFilter = this.SelectedEmissionFilter;
			newChannelSettings.SelectedTrayType = this.SelectedTrayType;
			newChannelSettings.SelectedApertureType = this.SelectedApertureType;
			// Uses the copy's own BinningFactor rather than this channel's SelectedBinFactorType.
			newChannelSettings.SelectedBinFactorType = newChannelSettings.BinningFactor;
			newChannelSettings.ChannelName = this.ChannelName;
			// ExposureTime goes in before IsAutoExposure; with auto exposure on, the
			// IsAutoExposure setter then replaces it with the copy's AutoExposureTime.
			newChannelSettings.ExposureTime = this.ExposureTime;
			newChannelSettings.IsAutoExposure = this.IsAutoExposure;
			newChannelSettings.IsAutoExpLowSignalMode = this.IsAutoExpLowSignalMode;
			newChannelSettings.NumHorizontalBins = this.NumHorizontalBins;
			newChannelSettings.NumVerticalBins = this.NumVerticalBins;
			// Grows the copy's list to the same count with fresh frames, which the next assignment
			// then replaces.
			newChannelSettings.NumCaptureFrames = this.NumCaptureFrames;
			// Copies of the frames, so each channel keeps its own per-frame exposures.
			newChannelSettings.CaptureFrames = this.CaptureFrames.ConvertAll(frame => (ImageCaptureFrame)frame.Clone());
			// Must follow CaptureFrames, so the selected frame is one of the copies.
			newChannelSettings.SelectedFrameNumber = this.SelectedFrameNumber;
			// Each time setter acts only if its part differs from the copy's cached field, and
			// then recomposes ExposureTime from the cached parts.
			newChannelSettings.TimeMinutes = this.TimeMinutes;
			newChannelSettings.TimeSeconds = this.TimeSeconds;
			newChannelSettings.TimeMilliseconds = this.TimeMilliseconds;
			newChannelSettings.FocusPosition = this.FocusPosition;
			newChannelSettings.IsCaptureImageChannel = this.IsCaptureImageChannel;
			return newChannelSettings;
		}
	}
}
