/*
 * Holds descriptive acquisition settings for an image. These are text fields such as binning,
 * light source and capture time, auto-contrast and saturation flags, and an overall exposure time
 * plus one per channel. Every property is a plain get and set over its field with no validation,
 * so null or any number is stored as given. The class is marked serializable and clones itself
 * field by field.
 */
using System;

namespace SELVEZA.Image
{
	/// <summary>
	/// Summary description for SELVEZAImageMetadata.
	/// </summary>
	[System.Serializable]
	public class SELVEZAImageMetadata : ICloneable
	{
		/// <summary>
		/// Text fields start as empty strings rather than null, so code reading a new instance gets
		/// empty text instead of null.
		/// </summary>
		private string _binning = string.Empty;
		private string _author = string.Empty;
		private string _application = string.Empty;
		private string _lightSource = string.Empty;
		private string _filterWheel = string.Empty;
		private string _exposureType = string.Empty;
		private string _calibration = string.Empty;
		private string _capturedDateTime = string.Empty;
		private string _TrayType = string.Empty;
		private string _ApertureType = string.Empty;

		/// <summary>
		/// Flags start false and exposure times start at 0.0 until set.
		/// </summary>
		private bool _autoContrast = false;
		private double _exposureTime = 0.0;
		private bool _saturationEnabled = false;

		/// <summary>
		/// The per-channel exposure times are stored apart from ExposureTime, and nothing in this
		/// class keeps them in step.
		/// </summary>
		private double _RedChannelExposureTime = 0.0;
		private double _GreenChannelExposureTime = 0.0;
		private double _BlueChannelExposureTime = 0.0;

		#region ICloneable Members

		public Object Clone()
		{
			// A shallow copy is enough here: every field is a string, bool or double, and strings
			// cannot change in place, so later changes to the clone or the original never affect
			// the other.
			return this.MemberwiseClone();
		}

		#endregion

		public SELVEZAImageMetadata()
		{
		}

		public string Calibration
		{
			get
			{
				return _calibration;
			}
			set
			{
				_calibration = value;
			}
		}

		public string CapturedDateTime
		{
			get
			{
				return _capturedDateTime;
			}
			set
			{
				_capturedDateTime = value;
			}
		}

		public string ExposureType
		{
			get
			{
				return _exposureType;
			}
			set
			{
				_exposureType = value;
			}
		}

		public string FilterWheel
		{
			get
			{
				return _filterWheel;
			}
			set
			{
				_filterWheel = value;
			}
		}

		public string LightSource
		{
			get
			{
				return _lightSource;
			}
			set
			{
				_lightSource = value;
			}
		}

		public string Application
		{
			get 
			{
				return _application;
			}
			set
			{
				_application= value;
			}
		}
		public string Author
		{
			get
			{
				return _author;
			}
			set
			{
				_author = value;
			}
		}
		public bool AutoContrast
		{
			get
			{
				return _autoContrast;
			}
			set
			{
				_autoContrast = value;
			}
		}
		public double ExposureTime
		{
			get
			{
				return _exposureTime;
			}
			set
			{
				_exposureTime = value;
			}
		}

		public string Binning
		{
			get
			{
				return _binning;
			}
			set
			{
				_binning = value;
			}
		}
		public bool SaturationEnabled
		{
			get
			{
				return _saturationEnabled;
			}
			set
			{
				_saturationEnabled= value;
			}
		}

		public double RedChannelExposureTime
		{
			get
			{
				return _RedChannelExposureTime;
			}
			set
			{
				_RedChannelExposureTime = value;
			}
		}

		public double GreenChannelExposureTime
		{
			get
			{
				return _GreenChannelExposureTime;
			}
			set
			{
				_GreenChannelExposureTime = value;
			}
		}

		public double BlueChannelExposureTime
		{
			get
			{
				return _BlueChannelExposureTime;
			}
			set
			{
				_BlueChannelExposureTime = value;
			}
		}
		public string TrayType
		{
			get
			{
				return _TrayType;
			}
			set
			{
				_TrayType = value;
			}
		}
		public string ApertureType
		{
			get
			{
				return _ApertureType;
			}
			set
			{
				_ApertureType = value;
			}
		}

	}
}
