/*
 * Extends the base imaging view model with a plugin-mode flag, a frame count starting at 1 and a
 * delay between frames starting at 0; each setter raises a change notice only when the value
 * actually changes.
 */
namespace Prinetix.ImagingSystem
{
	public class DevImagingSystemViewModel : BaseImagingSystemViewModel
	{
		#region Public Properties

		private bool _IsPluginMode;

		public bool IsPluginMode
		{
			get
			{
				return _IsPluginMode;
			}

			set
			{
				if (_IsPluginMode != value)
				{
					_IsPluginMode = value;
					OnPropertyChanged("IsPluginMode");
				}
			}
		}

		private int _NumCaptureFrames = 1;

		public int NumCaptureFrames
		{
			get
			{
				return _NumCaptureFrames;
			}

			set
			{
				if (_NumCaptureFrames != value)
				{
					_NumCaptureFrames = value;
					OnPropertyChanged("NumCaptureFrames");
				}
			}
		}

		private double _DelayBetweenFrames = 0;

		public double DelayBetweenFrames
		{
			get
			{
				return _DelayBetweenFrames;
			}

			set
			{
				if (_DelayBetweenFrames != value)
				{
					_DelayBetweenFrames = value;
					OnPropertyChanged("DelayBetweenFrames");
				}
			}
		}

		#endregion

		/// <summary>
		/// Calls the base Initialize with a fixed name as soon as the object is built.
		/// </summary>
		public DevImagingSystemViewModel() : base()
		{
			Initialize("GelPerson");
		}
	}
}
