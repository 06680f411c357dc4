using System;
using System.Drawing;
using FreeImageAPI;

namespace SELVEZA.Image.Operations
{
	
    /// <summary>
	/// Stores collective tonal adjustment values of image channels
    /// </summary>
	public class ColorTonalAdjustment : TonalAdjustment 
	{
		/// <summary>
		/// image channel device
		/// </summary>
		public enum Channels {
			/// <summary>
			/// image channel device
			/// </summary>
			ImageChannelOverall = -1,
			/// <summary>
			/// image channel device
			/// </summary>
			ImageChannelGray = -1,
			/// <summary>
			/// image channel device
			/// </summary>
			ImageChannelBlue = 0,
			/// <summary>
			/// image channel device
			/// </summary>
			ImageChannelGreen = 1,
			/// <summary>
			/// image channel device
			/// </summary>
			ImageChannelRed = 2,
			/// <summary>
			/// image channel device
			/// </summary>
			ImageChannelMaxCount = 3,
			/// <summary>
			/// image channel device
			/// </summary>
			ImageChannelAll = 3,
			/// <summary>
			/// image channel device
			/// </summary>
			DisplayChannelOverall = -1,
			/// <summary>
			/// image channel device
			/// </summary>
			DisplayChannelGray = -1,
			/// <summary>
			/// image channel device
			/// </summary>
			DisplayChannelBlue = 0,
			/// <summary>
			/// image channel device
			/// </summary>
			DisplayChannelGreen = 1,
			/// <summary>
			/// image channel device
			/// </summary>
			DisplayChannelRed = 2,
		}

		private bool _bOverallChangeDistributed;
		/// <summary>
		/// Indexed by the Channels values Blue = 0, Green = 1 and Red = 2; the overall settings
		/// live in the base class, not in this array.
		/// </summary>
		private TonalAdjustment [] _arrChannels = new TonalAdjustment[3];	// always BGR order

		/// <summary>
		/// Create a new tonal adjustment instance with full range and neutral gamma.
		/// </summary>
		public ColorTonalAdjustment() 
		{
			DefaultInit();
		}

		/// <summary>
		/// Copy constructor, that makes a deep copy
		/// </summary>
		/// <param name="adjust">Adjustment to copy</param>
		public ColorTonalAdjustment(ColorTonalAdjustment adjust) 
			: base(adjust)
		{

			_bOverallChangeDistributed = adjust._bOverallChangeDistributed;
			for (short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
			{
				TonalAdjustment colorAdj = adjust._arrChannels[i];
				// Each channel is rebuilt through the TonalAdjustment copy constructor rather than
				// having its reference shared, so the two instances' channels do not alias.
				_arrChannels[i] = new TonalAdjustment(colorAdj, colorAdj.AutoLevelAdjustment, colorAdj.NegativeChange);
			}
		}

		/// <summary>
		/// Enable/disable changes to the overall values to be distributed to the channels.
		/// </summary>
		public bool OverallChangeDistributed
		{
			get
			{
				return _bOverallChangeDistributed;
			}
			set
			{
				_bOverallChangeDistributed = value;
			}
		}

		/// <summary>
		/// Apply intensity inversion to all channels.
		/// </summary>
		protected void DistributeReversal()
		{
			if (!_bOverallChangeDistributed)
			{
				return;
			}

			for (short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
			{
				_arrChannels[i].InvertIntensityRange();
			}
		}

		/// <summary>
		/// Apply overall black/white limits to all channels.
		/// </summary>
		/// <param name="black">New overall black limit</param>
		/// <param name="white">New overall white limit</param>
		protected void DistributeBlackWhite(double black, double white)
		{
			if (!_bOverallChangeDistributed)
			{
				return;
			}

			for (short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
			{
				double chanWhiteMin = white;
				double chanBlackMax = black;

				// A channel black above both the old overall black and the new black is kept, so
				// the per-channel tightening survives the overall change; otherwise the new
				// overall black is used.
				if (_arrChannels[i].Black > base.Black &&
					_arrChannels[i].Black > chanBlackMax)
				{
					chanBlackMax = _arrChannels[i].Black;
				}

				// In the same way, a channel white below both the old and the new overall white is
				// kept.
				if (_arrChannels[i].White < base.White &&
					_arrChannels[i].White < chanWhiteMin)
				{
					chanWhiteMin = _arrChannels[i].White;
				}

				// These two clamps stop a kept channel limit from crossing the new opposite limit,
				// e.g. for a new black of 0.6 and a kept channel white of 0.5, the white is raised
				// to 0.6.
				if (black > chanWhiteMin)
				{
					chanWhiteMin = black;
				}

				if (white < chanBlackMax)
				{
					chanBlackMax = white;
				}

				_arrChannels[i].SetBlackWhite(chanBlackMax, chanWhiteMin);
			}
		}

		/// <summary>
		/// Apply overall gamma to all channels.
		/// </summary>
		/// <param name="gamma">New overall gamma</param>
		protected void DistributeGamma(double gamma)
		{
			if (!_bOverallChangeDistributed)
			{
				return;
			}

			for (short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
			{
				// Scales each channel gamma by the ratio of the new to the old overall gamma, e.g.
				// with an old overall of 1.0 and a new one of 2.0, a channel at 1.1 becomes 2.2.
				// This must run before base.Gamma is updated, and an old overall gamma of 0 gives
				// an infinite or NaN value.
				_arrChannels[i].Gamma = _arrChannels[i].Gamma * (gamma / base.Gamma);
			}
		}


		/// <summary>
		/// Apply overall tonal configuration to all channels.
		/// </summary>
		/// <param name="config">New overall tonal configuration</param>
		protected void DistributeConfig(TonalConfig config)
		{
			if (!_bOverallChangeDistributed)
			{
				return;
			}

			// Compared against the old base.Negative, so callers must distribute before writing
			// the new overall config to the base.
			if (base.Negative != config.Negative)
			{
				DistributeReversal();
			}

			DistributeBlackWhite(config.Black, config.White);
			DistributeGamma(config.Gamma);

			for (short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
			{
				_arrChannels[i].DeviceCorrected = config.DeviceCorrected;
			}
		}

		/// <summary>
		/// Apply overall autolevel detected black/white pixel values to all channels
		/// </summary>
		/// <param name="black">New overall autolevel black value</param>
		/// <param name="white">New overall autolevel white value</param>
		protected void DistributeAutoLevels(double black, double white)
		{
			if (!_bOverallChangeDistributed)
			{
				return;
			}

			for (short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
			{
				double chanAutoWhiteMin = white;
				double chanAutoBlackMax = black;

				// A channel auto black above both the old overall value and the new one is kept.
				if (_arrChannels[i].AutoBlack > base.AutoBlack &&
					_arrChannels[i].AutoBlack > chanAutoBlackMax)
				{
					chanAutoBlackMax = _arrChannels[i].AutoBlack;
				}

				// Unlike the black/white limits, a channel auto white is kept when it is larger
				// than both values, so auto white is treated as an amount to ignore, where larger
				// is stricter.
				if (_arrChannels[i].AutoWhite > base.AutoWhite &&
					_arrChannels[i].AutoWhite > chanAutoWhiteMin)
				{
					chanAutoWhiteMin = _arrChannels[i].AutoWhite;
				}

				_arrChannels[i].SetAutoLevels(chanAutoBlackMax, chanAutoWhiteMin);
			}
		}

		/// <summary>
		/// Apply overall autolevel adjustment parms to all channels
		/// </summary>
		/// <param name="adjustment">New overall autolevel adjustment params</param>
		protected void DistributeAutoAdjustment(AutoLevelsAdjustment adjustment)
		{
			if (!_bOverallChangeDistributed)
			{
				return;
			}

			for (short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
			{
				_arrChannels[i].AutoLevelEnabled = adjustment.Enabled;
				_arrChannels[i].AutoLevelMode = adjustment.AutoLevelMode;
			}
			// The overall auto white is passed as 1.0 minus adjustment.White, so an
			// adjustment.White of 0.02 is distributed as 0.98.
			DistributeAutoLevels(adjustment.Black, 1.0 - adjustment.White);
		}

		/// <summary>
		/// Apply overall tonal adjustment parms to all channels
		/// </summary>
		/// <param name="adjustment">New overall tonal adjustment</param>
		protected void DistributeAdjustment(TonalAdjustment adjustment)
		{
			if (!_bOverallChangeDistributed)
			{
				return;
			}

			// Auto-level settings are distributed first, then NegativeChange, and last the config,
			// which compares against the current base negative flag.
			DistributeAutoAdjustment(adjustment.AutoLevelAdjustment);
			for (short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
			{
				_arrChannels[i].NegativeChange = adjustment.NegativeChange;
			}
			DistributeConfig(adjustment);
		}

		/// <summary>
		/// Initialize the object to full range configuration
		/// </summary>
		public override void DefaultInit()
		{
			// Base and channels start in the default full-range state, and distribution starts
			// enabled.
			base.DefaultInit();
			for (short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
			{
				_arrChannels[i] = new TonalAdjustment();
				_arrChannels[i].DefaultInit();
			}
			_bOverallChangeDistributed = true;
		}

		/// <summary>
		/// Normalize the channel index to one of the three color channels.
		/// </summary>
		/// <param name="chan">Any channel specification enumeration value</param>
		/// <returns>Normalize channel value in range ChannelRed to ChannelBlue</returns>
		public static Channels LimitChannelIndex(Channels chan)
		{
			// The overall channel passes through unchanged, and Gray and Display values map to the
			// same -1. Other values below Blue are clamped to Blue and values of 3 or more to Red,
			// so any cast integer gives a valid array index.
			if (chan == Channels.ImageChannelOverall)
			{
				return chan;
			}
			if (chan < Channels.ImageChannelBlue)
			{
				chan = Channels.ImageChannelBlue;
			}
			else if (chan >= Channels.ImageChannelMaxCount)
			{
				chan = Channels.ImageChannelRed;
			}
			return chan;
		}
	
		/// <summary>
		/// Turn autolevels of overal (and channels if set) on or off.
		/// </summary>
		/// <param name="flag">true to enable autolevels</param>
		public void SetAutoLevelsEnable(bool flag)
		{
			SetAutoLevelsEnable(flag, Channels.ImageChannelOverall);
		}


		/// <summary>
		/// Turn autolevels of the specified channel on or off.
		/// If overall channel specified, set overall and all channels.
		/// </summary>
		/// <param name="flag">true to enable autolevels</param>
		/// <param name="chan">Channel to enable or disable</param>
		public void SetAutoLevelsEnable(bool flag, Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				base.AutoLevelEnabled = flag;
				if (this._bOverallChangeDistributed)
				{
					for(short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
					{
						_arrChannels[i].AutoLevelEnabled = flag;
					}
				}
			}
			else
			{
				chan = LimitChannelIndex(chan);
				_arrChannels[(int) chan].AutoLevelEnabled = flag;
				// A channel change that makes a channel differ from the overall value triggers a
				// rebuild of the overall values from all three channels.
				if (this._bOverallChangeDistributed && (_arrChannels[(int) chan].AutoLevelEnabled != base.AutoLevelEnabled))
				{
					LoadOverallFromChannels();		// just consistency enforcement
				}
			}
		}

		/// <summary>
		/// Set autolevel mode for overall (and channels if set).
		/// </summary>
		/// <param name="mode">Autolevel detection mode</param>
		public void SetAutoLevelsMode(AutoLevelsAdjustment.AutoLevelsMode mode)
		{
			SetAutoLevelsMode(mode, Channels.ImageChannelOverall);
		}
		
		/// <summary>
		/// Set autolevel mode for overall (and channels if set).
		/// </summary>
		/// <param name="mode">Autolevel detection mode</param>
		/// <param name="chan">Channel to set autolevel mode</param>
		public void SetAutoLevelsMode(AutoLevelsAdjustment.AutoLevelsMode mode, Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				base.AutoLevelMode = mode;
				if (this._bOverallChangeDistributed)
				{
					for(short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
					{
						_arrChannels[i].AutoLevelMode = mode;
					}
				}
			}
			else
			{
				chan = LimitChannelIndex(chan);
				_arrChannels[(int) chan].AutoLevelMode = mode;
				if (this._bOverallChangeDistributed && (_arrChannels[(int) chan].AutoLevelMode != base.AutoLevelMode))
				{
					LoadOverallFromChannels();		// just consistency enforcement.
				}
			}
		}

		/// <summary>
		/// Set autolevel black and white values of overall (and channels if set).
		/// </summary>
		/// <param name="black">Total pixel content of black area to ignore during auto-set black level</param>
		/// <param name="white">Total pixel content of white area to ignore during auto-set white level</param>
		public void SetAutoLevels(double black, double white)
		{
			SetAutoLevels(black, white, Channels.ImageChannelOverall);
		}


		/// <summary>
		/// Set autolevel black and white values of specified channel.
		/// </summary>
		/// <param name="black">Total pixel content of black area to ignore during auto-set black level</param>
		/// <param name="white">Total pixel content of white area to ignore during auto-set white level</param>
		/// <param name="chan">Channel to set autolevel values</param>
		public void SetAutoLevels(double black, double white, Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				// Distribution happens before the base setter, so the distribute methods still see
				// the previous overall values, which they use for comparison.
				DistributeAutoLevels(black, white);
				base.SetAutoLevels(black, white);
			}
			else
			{
				chan = LimitChannelIndex(chan);
				_arrChannels[(int) chan].SetAutoLevels(black, white);
				if (this._bOverallChangeDistributed)
				{
					LoadOverallFromChannels();		// just consistency enforcement
				}
			}
		}

		/// <summary>
		/// Set all autolevel adjustment parameters of overall (and channels if set)
		/// </summary>
		/// <param name="adjustment">Autolevel adjustment parameters</param>
		public void SetAutoLevelsAdjustment(AutoLevelsAdjustment adjustment)
		{
			SetAutoLevelsAdjustment(adjustment, Channels.ImageChannelOverall);
		}

		/// <summary>
		/// Set autolevel adjustment parameters of specified channel.
		/// </summary>
		/// <param name="adjustment">Autolevel adjustment parameters</param>
		/// <param name="chan">Channel to set autolevel adjustment</param>
		public void SetAutoLevelsAdjustment(AutoLevelsAdjustment adjustment, Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				DistributeAutoAdjustment(adjustment);
				AutoLevelAdjustment = adjustment;
			}
			else
			{
				chan = LimitChannelIndex(chan);
				_arrChannels[(int) chan].AutoLevelAdjustment = adjustment;
				if (this._bOverallChangeDistributed)
				{
					LoadOverallFromChannels();		// just consistency enforcement
				}
			}
		}

		/// <summary>
		/// Set negative scan negation factor for overall (and all channels if set).
		/// </summary>
		/// <param name="flag">Negative scan negation enable</param>
		public void SetNegativeChange(bool flag)
		{
			SetNegativeChange(flag, Channels.ImageChannelOverall);
		}


		/// <summary>
		/// Set negative scan negation factor for specified channel.
		/// </summary>
		/// <param name="flag">Negative scan negation enable</param>
		/// <param name="chan">Channel to set negative negation enable</param>
		public void SetNegativeChange(bool flag, Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				base.NegativeChange = flag;
				if (this._bOverallChangeDistributed)
				{
					for(short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
					{
						_arrChannels[i].NegativeChange = flag;
					}
				}
			}
			else
			{
				chan = LimitChannelIndex(chan);
				_arrChannels[(int) chan].NegativeChange = flag;
				if (this._bOverallChangeDistributed)
				{
					LoadOverallFromChannels();		// just consistency enforcement
				}
			}
		}


		/// <summary>
		/// Set overall (and channels if set) to specified tonal configuration
		/// </summary>
		/// <param name="config">Tonal configuration to set</param>
		public void Set(TonalConfig config)
		{
			Set(config, Channels.ImageChannelOverall);
		}
 

		/// <summary>
		/// Set specified channel to the specified tonal configuration
		/// </summary>
		/// <param name="config">Tonal configuration to set</param>
		/// <param name="chan">Channel to set tonal configuration</param>
		public void Set(TonalConfig config, Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				DistributeConfig(config);
				base.Set(config.Black, config.White, config.Gamma, config.Negative, config.DeviceCorrected);
			}
			else
			{
				chan = LimitChannelIndex(chan);
				_arrChannels[(int) chan].Set(config.Black, config.White, config.Gamma, config.Negative, config.DeviceCorrected);
				if (_bOverallChangeDistributed)
				{
					LoadOverallFromChannels();
				}
			}
		}

		/// <summary>
		/// Set overall (and channel if set) to be compatible with given adjustment instance.
		/// </summary>
		/// <param name="adjustment">Adjustment to copy</param>
		public void Set(TonalAdjustment adjustment)
		{
			Set(adjustment, Channels.ImageChannelOverall);
		}
		

		/// <summary>
		/// Set specified channel to be compatible with given adjustment instance.
		/// </summary>
		/// <param name="adjustment">Adjustment to copy</param>
		/// <param name="chan">Channel to set adjustment</param>
		public void Set(TonalAdjustment adjustment, Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				DistributeAdjustment(adjustment);
				base.Set(adjustment.Black, adjustment.White, adjustment.Gamma, adjustment.Negative, adjustment.DeviceCorrected);
			}
			else
			{
				chan = LimitChannelIndex(chan);
				_arrChannels[(int) chan].Set(adjustment.Black, adjustment.White, adjustment.Gamma, adjustment.Negative, adjustment.DeviceCorrected);
				if (_bOverallChangeDistributed)
				{
					LoadOverallFromChannels();
				}
			}
		}

		/// <summary>
		/// Set all parameters to specified configuration
		/// </summary>
		/// <param name="config">Tonal configuration to set</param>
		/// <param name="adjust">AutoLevels configuration</param>
		public override void Set(TonalConfig config, AutoLevelsAdjustment adjust)
		{
			Set(config, adjust, false);
		}

		/// <summary>
		/// Set all parameters to specified configuration
		/// </summary>
		/// <param name="config">Tonal configuration to set</param>
		/// <param name="adjust">AutoLevels configuration</param>
		/// <param name="negChange">Perform negative change</param>
		public override void Set(TonalConfig config, AutoLevelsAdjustment adjust, bool negChange)
		{
			Set(config, adjust, negChange, Channels.ImageChannelOverall);
		}

		/// <summary>
		/// Set all parameters to specified configuration
		/// </summary>
		/// <param name="config">Tonal configuration to set</param>
		/// <param name="adjust">Autolevel configuration to set</param>
		/// <param name="negChange">Perform negative change</param>
		/// <param name="chan">Channel to set</param>
		public void Set(TonalConfig config, AutoLevelsAdjustment adjust, bool negChange, Channels chan)
		{
			// Auto levels and NegativeChange are set before the tonal config, because the config
			// path rebuilds or compares against the current overall state.
			SetAutoLevelsAdjustment(adjust, chan);
			SetNegativeChange(negChange, chan);
			Set(config, chan);
		}

		/// <summary>
		/// Set the negative flag.
		/// </summary>
		/// <param name="flag">Negative flag value</param>
		/// <param name="chan">Channel to set negative flag</param>
		public void SetNegativeFlag(bool flag, Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				base.Negative = flag;
				if (_bOverallChangeDistributed)
				{
					for(short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
					{
						_arrChannels[i].Negative = flag;
					}
				}
			}
			else
			{
				chan = LimitChannelIndex(chan);
				_arrChannels[(int) chan].Negative = flag;
				if (_bOverallChangeDistributed)
				{
					LoadOverallFromChannels();		// consistency enforcement
				}
			}
		}

		/// <summary>
		/// Set black and white limit values
		/// </summary>
		/// <param name="black">New black limit value</param>
		/// <param name="white">New white limit value</param>
		public void SetBlackWhite(double black, double white)
		{
			SetBlackWhite(black, white, Channels.ImageChannelOverall);
		}

		/// <summary>
		/// Set black and white limit values.
		/// </summary>
		/// <param name="black">New black limit value</param>
		/// <param name="white">New white limit value</param>
		/// <param name="chan">Channel to set black/white limit value</param>
		public void SetBlackWhite(double black, double white, Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				DistributeBlackWhite(black, white);
				base.SetBlackWhite(black, white);
			}
			else
			{
				chan = LimitChannelIndex(chan);
				_arrChannels[(int) chan].SetBlackWhite(black, white);
				if (_bOverallChangeDistributed)
				{
					LoadOverallFromChannels();		// just consistency enforcement
				}
			}
		}

		/// <summary>
		/// Set gamma value
		/// </summary>
		/// <param name="gamma">Gamma value to set</param>
		public void SetGamma(double gamma)
		{
			SetGamma(gamma, Channels.ImageChannelOverall);
		}

		/// <summary>
		/// Set gamma value.
		/// </summary>
		/// <param name="gamma">Gamma value to set</param>
		/// <param name="chan">Channel to set gamma value</param>
		public void SetGamma(double gamma, Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				DistributeGamma(gamma);
				base.Gamma = gamma;
			}
			else
			{
				chan = LimitChannelIndex(chan);
				_arrChannels[(int) chan].Gamma = gamma;
				if (_bOverallChangeDistributed)
				{
					LoadOverallFromChannels();		// just consistency enforcement
				}
			}
		}

		/// <summary>
		/// Set black, white and gamma parms of the overall object
		/// </summary>
		/// <param name="black">Black value to set</param>
		/// <param name="white">White value to set</param>
		/// <param name="gamma">Gamma value to set</param>
		public override void Set(double black, double white, double gamma)
		{
			Set(black, white, gamma, false);
		}

		/// <summary>
		/// Set black, white and gamma parms of the overall object
		/// </summary>
		/// <param name="black">Black value to set</param>
		/// <param name="white">White value to set</param>
		/// <param name="gamma">Gamma value to set</param>
		/// <param name="negative">Negative image flag</param>
		public override void Set(double black, double white, double gamma, bool negative)
		{
			Set(black, white, gamma, negative, false);
		}
 

		/// <summary>
		/// Set black, white and gamma parms of the channel object
		/// </summary>
		/// <param name="black">Black value to set</param>
		/// <param name="white">White value to set</param>
		/// <param name="gamma">Gamma value to set</param>
		/// <param name="negative">Negative image flag</param>
		/// <param name="corrected">Device-corrected image flag</param>
		public override void Set(double black, double white, double gamma, bool negative, bool corrected)
		{
			Set(black, white, gamma, negative, corrected, Channels.ImageChannelOverall);
		}

		/// <summary>
		/// Set black, white and gamma parms of the channel object
		/// </summary>
		/// <param name="black">Black value to set</param>
		/// <param name="white">White value to set</param>
		/// <param name="gamma">Gamma value to set</param>
		/// <param name="negative">Negative image flag</param>
		/// <param name="corrected">Device-corrected image flag</param>
		/// <param name="chan">Channel to be set</param>
		public void Set(double black, double white, double gamma, bool negative, bool corrected, Channels chan)
		{
			Set(new TonalConfig(black, white, gamma, negative, corrected), chan);
		}

		/// <summary>
		/// Set the negative flag true for a channel.
		/// </summary>
		/// <param name="chan">Channel to set negative flag</param>
		public void SetNegative(Channels chan)
		{
			// Inverts only when the flag differs, so calling this twice leaves the range inverted
			// once.
			if (!Negative(chan))
			{
				InvertIntensityRange(chan);
			}
		}

		/// <summary>
		/// Set the negative flag false for a channel.
		/// </summary>
		/// <param name="chan">Channel to clear negative flag</param>
		public void SetPositive(Channels chan)
		{
			if (Negative(chan))
			{
				InvertIntensityRange(chan);
			}
		}

		/// <summary>
		/// Distribute/change the parameters to invert the intensity range for a channel.
		/// </summary>
		/// <param name="chan">Channel to invert intensity range</param>
		public void InvertIntensityRange(Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				DistributeReversal();
				base.InvertIntensityRange();
			}
			else
			{
				chan = LimitChannelIndex(chan);
				_arrChannels[(int) chan].InvertIntensityRange();
				if (_bOverallChangeDistributed)
				{
					LoadOverallFromChannels();		// consistency enforcement
				}
			}
		}
		/// <summary>
		/// Get the autolevels enable flag of overall or specified channel
		/// </summary>
		/// <param name="chan">Channel to be queried</param>
		/// <returns>Flag - true if autolevels enabled for the given channel</returns>
		public bool AutoLevelEnabled(Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				return base.AutoLevelEnabled;	// Use base class property
			}
			chan = LimitChannelIndex(chan);
			return _arrChannels[(int) chan].AutoLevelEnabled;
		}

		/// <summary>
		/// Get the autolevel mode of overall or specified channel
		/// </summary>
		/// <param name="chan">Channel to be queried</param>
		/// <returns>autolevel mode of specified or overall object</returns>
		public AutoLevelsAdjustment.AutoLevelsMode AutoLevelMode(Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				return base.AutoLevelMode;	// Use base class property
			}
			chan = LimitChannelIndex(chan);
			return _arrChannels[(int) chan].AutoLevelMode;
		}
		/// <summary>
		/// Get autolevel black value
		/// </summary>
		/// <param name="chan">Channel to be queried</param>
		/// <returns>Autolevel Black value</returns>
		public double AutoBlack(Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				return base.AutoBlack;	// Use base class property
			}
			chan = LimitChannelIndex(chan);
			return _arrChannels[(int) chan].AutoBlack;
		}

		/// <summary>
		/// Get autolevel white value
		/// </summary>
		/// <param name="chan">Channel to be queried</param>
		/// <returns>Autolevel White value</returns>
		public double AutoWhite(Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				return base.AutoWhite;	// Use base class property
			}
			chan = LimitChannelIndex(chan);
			return _arrChannels[(int) chan].AutoWhite;
		}

		/// <summary>
		/// Get autolevel black and white values.
		/// </summary>
		/// <param name="black">object to receive Black value</param>
		/// <param name="white">object to receive White value</param>
		/// <param name="chan">Channel to be queried</param>
		public void GetAutoLevels(out double black, out double white, Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				GetAutoLevels(out black, out white);	// Use base class method
			}
			else
			{
				chan = LimitChannelIndex(chan);
				_arrChannels[(int) chan].GetAutoLevels(out black, out white);
			}
		}


		/// <summary>
		/// Get the autolevels adjustment parms of channel or overall
		/// </summary>
		/// <param name="chan">Channel to return parameters</param>
		/// <returns>AutoLevels adjustment instance for specified channel or overall</returns>
		public AutoLevelsAdjustment AutoLevelsAdjustment(Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				return AutoLevelAdjustment;	// Use base class property
			}
			chan = LimitChannelIndex(chan);
			return _arrChannels[(int) chan].AutoLevelAdjustment;
		}


		/// <summary>
		/// Get the NegativeChange flag of channel
		/// </summary>
		/// <param name="chan">Channel to return parm</param>
		/// <returns>NegativeChange True if negative images is on for channel</returns>
		public bool NegativeChange(Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				return base.NegativeChange;	// Use base class property
			}
			chan = LimitChannelIndex(chan);
			return _arrChannels[(int) chan].NegativeChange;
		}
		/// <summary>
		/// Query the negative flag of the specified channel.
		/// </summary>
		/// <param name="chan">Channel to be queried</param>
		/// <returns>Flag indicating if the intensity range is reversed for this channel.</returns>
		public bool Negative(Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				return base.Negative;	// Use base class property
			}
			chan = LimitChannelIndex(chan);
			return _arrChannels[(int) chan].Negative;
		}

		/// <summary>
		/// Query the black value of a channel.
		/// </summary>
		/// <param name="chan">Channel to be queried</param>
		/// <returns>Black (lower) limit value for channel</returns>
		public double Black(Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				return base.Black;	// Use base class property
			}
			chan = LimitChannelIndex(chan);
			return _arrChannels[(int) chan].Black;
		}

		/// <summary>
		/// Query the white value of a channel.
		/// </summary>
		/// <param name="chan">Channel to be queried</param>
		/// <returns>White (upper) limit value for channel</returns>
		public double White(Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				return base.White;	// Use base class property
			}
			chan = LimitChannelIndex(chan);
			return _arrChannels[(int) chan].White;
		}

		/// <summary>
		/// Query the gamma value of a channel.
		/// </summary>
		/// <param name="chan">Channel to be queried</param>
		/// <returns>Gamma value for channel</returns>
		public double Gamma(Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				return base.Gamma;	// Use base class property
			}
			chan = LimitChannelIndex(chan);
			return _arrChannels[(int) chan].Gamma;
		}

		/// <summary>
		/// Get black and white limit values.
		/// </summary>
		/// <param name="black">Black value to set</param>
		/// <param name="white">White value to set</param>
		/// <param name="chan">Channel to be queried</param>
		public void GetBlackWhite(out double black, out double white, Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				GetBlackWhite(out black, out white);
			}
			else
			{
				chan = LimitChannelIndex(chan);
				_arrChannels[(int) chan].GetBlackWhite(out black, out white);
			}
		}

		/// <summary>
		/// Get the specified channel object
		/// </summary>
		/// <param name="chan">Channel to be queried</param>
		/// <returns>Instance of TonalAdjustment object for given channel</returns>
		public TonalAdjustment TonalAdjustment(Channels chan)
		{
			if (chan == Channels.ImageChannelOverall)
			{
				return this;
			}
			chan = LimitChannelIndex(chan);
			return _arrChannels[(int) chan];
		}

		/// <summary>
		/// Enable or disable distribution of changes to overall settings to the channels.
		/// </summary>
		/// <param name="distribute">True to enable distribution. False to disable.</param>
		public void SetOverallChangeDistributed(bool distribute)
		{
			if (_bOverallChangeDistributed == distribute)
			{
				return;
			}

			// Switching distribution off first clears the flag so that ExtractOverallFromChannels
			// takes its branch, which turns each channel gamma into a ratio against the overall
			// gamma.
			if (_bOverallChangeDistributed)
			{
				_bOverallChangeDistributed = false;
				ExtractOverallFromChannels();
			}
			else
			{
				// Switching on first folds the overall values into each channel while the flag is
				// still false, because SpreadOverallToChannels returns early when the flag is set;
				// only then are the overall values rebuilt from the channels.
				SpreadOverallToChannels();
				_bOverallChangeDistributed = true;
				ExtractOverallFromChannels();
			}
		}

		/// <summary>
		/// Extract overall values from the overall object fields
		/// </summary>
		public void ExtractOverallFromChannels()
		{
			LoadOverallFromChannels();
			if (!_bOverallChangeDistributed)
			{
				for (short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
				{ 
					// With distribution off each channel gamma is stored relative to the overall
					// gamma, e.g. a channel gamma of 1.2 under an overall gamma of 2.0 becomes
					// 0.6. A zero overall gamma would make this division give an infinite or NaN
					// value.
					_arrChannels[i].Gamma = Gamma((Channels) i) / base.Gamma;
				}
			}
		}

		/// <summary>
		/// Spread overall values to the channel objects
		/// </summary>
		public void SpreadOverallToChannels()
		{
			// Runs only while distribution is off, because only then do the channels hold values
			// relative to the overall settings.
			if (_bOverallChangeDistributed)
			{
				return;
			}
			short negCount = 0;
			bool negativeChangeRequired = false;
			for (short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
			{
				if (_arrChannels[i].Negative)
				{
  					negCount++;
				}
			}
			// With two or more negative channels the channels count as negative as a group; each
			// channel is inverted when the overall negative flag differs from that result.
			if (negCount > 1)
			{
				negativeChangeRequired = true;
			}
			
			for (short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
			{
				if (base.Negative != negativeChangeRequired)
				{
					_arrChannels[i].InvertIntensityRange();
				}

				double chanAutoBlackMax, chanAutoWhiteMin;
				_arrChannels[i].GetAutoLevels(out chanAutoBlackMax, out chanAutoWhiteMin);
				// Each channel auto black and auto white are raised to at least the overall value,
				// so both take the larger of the two.
				if (base.AutoBlack > chanAutoBlackMax)
				{
					chanAutoBlackMax = base.AutoBlack;
				}

				if (base.AutoWhite > chanAutoWhiteMin)
				{
					chanAutoWhiteMin = base.AutoWhite;
				}
				_arrChannels[i].SetAutoLevels(chanAutoBlackMax, chanAutoWhiteMin);

				double chanWhiteMin, chanBlackMax;
				_arrChannels[i].GetBlackWhite(out chanBlackMax, out chanWhiteMin);
				// The channel range is narrowed to lie inside the overall range: the larger black
				// and the smaller white are kept.
				if (base.Black > chanBlackMax)
				{
					chanBlackMax = base.Black;
				}

				if (base.White < chanWhiteMin)
				{
					chanWhiteMin = base.White;
				}
				_arrChannels[i].SetBlackWhite(chanBlackMax, chanWhiteMin);

				// Turns a relative channel gamma back into an absolute one, e.g. 0.6 times an
				// overall 2.0 gives 1.2, the reverse of the division in
				// ExtractOverallFromChannels.
				_arrChannels[i].Gamma = base.Gamma * _arrChannels[i].Gamma;

				_arrChannels[i].AutoLevelEnabled = base.AutoLevelEnabled;
				_arrChannels[i].AutoLevelMode = base.AutoLevelMode;

				_arrChannels[i].NegativeChange = base.NegativeChange;
				_arrChannels[i].DeviceCorrected = DeviceCorrected;
			}
			// After folding, the overall values are reset to neutral, with full range, gamma 1 and
			// zero auto levels, so that they are not applied a second time on top of the channels.
			base.SetAutoLevels(0,0);
			base.SetBlackWhite(0, 1.0);
			base.Gamma = 1.0;
		}


		/// <summary>
		/// Load the overall object from the values of the three channels so that they are combined
		/// </summary>
		protected void LoadOverallFromChannels()
		{
			// Note, three channels are always present at this time. Code changes will be necessary
			// if this paradigm changes.
			// Note that the overall flag needs to be set only if two or more channels are negative

			short negCount = 0;
			// Starting values let the loop take the lowest channel black and highest channel
			// white, so the overall range covers every channel's range.
			double overallBlack = 1.0;
			double overallWhite = 0.0;
			// Accumulates the channel gammas for an arithmetic mean, e.g. 0.8, 1.0 and 1.2 give an
			// overall gamma of 1.0.
			double overallGamma = 0.0;
			// Both auto-level values take the channel minimum, so the overall auto white is the
			// smallest, not the largest, channel value.
			double overallAutoBlack = 1.0;
			double overallAutoWhite = 1.0;

			short autoLevelCount = 0;
			short autoLevelModeSum = 0;
			short deviceCorrectCount = 0;
			short negativeChangeCount = 0;

			for (short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
			{
				if (_arrChannels[i].DeviceCorrected)
				{
					deviceCorrectCount++;
				}

				if (_arrChannels[i].NegativeChange)
				{
					negativeChangeCount++;
				}

				if (_arrChannels[i].Negative)
				{
  					negCount++;
				}

				if (_arrChannels[i].Black < overallBlack)
				{
					overallBlack = _arrChannels[i].Black;
				}

				if (_arrChannels[i].White > overallWhite)
				{
					overallWhite = _arrChannels[i].White;
				}

				if (_arrChannels[i].AutoBlack < overallAutoBlack)
				{
					overallAutoBlack = _arrChannels[i].AutoBlack;
				}

				if (_arrChannels[i].AutoWhite < overallAutoWhite)
				{
					overallAutoWhite= _arrChannels[i].AutoWhite;
				}

				overallGamma += _arrChannels[i].Gamma;
				if (_arrChannels[i].AutoLevelEnabled)
				{
					autoLevelCount++;
					autoLevelModeSum = (short) (autoLevelModeSum + (int) _arrChannels[i].AutoLevelMode);
				}
			}

			// Majority vote over three channels: (count * 2) / 3 > 0 is true for 2 or 3 channels
			// and false for 0 or 1, e.g. 1 * 2 / 3 = 0, 2 * 2 / 3 = 1.
			base.NegativeChange = ((negativeChangeCount * 2) / (short) Channels.ImageChannelMaxCount) > 0;
			this.DeviceCorrected = ((deviceCorrectCount * 2) / (short) Channels.ImageChannelMaxCount) > 0;
			// The overall negative flag follows the majority, so it is set only when two or more
			// of the three channels are negative.
			base.Negative = (negCount > 1);
			if (autoLevelCount == (short) Channels.ImageChannelMaxCount)
			{
				// The overall mode is taken only when all three channels share one mode; an
				// integer average that divides back exactly is used as that test, e.g. modes 1, 1,
				// 1 give sum 3 and average 1, which passes.
				short tempAutoLevelMode = (short) (autoLevelModeSum / (short) Channels.ImageChannelMaxCount);
				// A sum that is not three times its integer average means the modes differ, e.g.
				// modes 0, 1, 2 give sum 3 and average 1, which passes although the modes are
				// mixed, while 0, 0, 1 give sum 1 and average 0, which fails.
				if (autoLevelModeSum == (tempAutoLevelMode * (short) Channels.ImageChannelMaxCount))
				{
					base.AutoLevelEnabled = true;
					base.AutoLevelMode = (AutoLevelsAdjustment.AutoLevelsMode) tempAutoLevelMode;
				}
				else
				{
					base.AutoLevelEnabled = false;
					base.AutoLevelMode = SELVEZA.Image.Operations.AutoLevelsAdjustment.AutoLevelsMode.BlackWhite;
				}
			}
			else
			{
				base.AutoLevelEnabled = false;
				base.AutoLevelMode = SELVEZA.Image.Operations.AutoLevelsAdjustment.AutoLevelsMode.BlackWhite;
			}
			// Auto levels are written before the black/white limits, and the limits before the
			// gamma; this order is kept for the base setters.
			base.SetAutoLevels(overallAutoBlack, overallAutoWhite);

			// Move the black, if required to satisfy black/white being valid
			base.SetBlackWhite(overallBlack, overallWhite);

			// The divisor is the fixed channel count of three, so this is only the mean while
			// exactly three channels exist.
			overallGamma = overallGamma / (double) Channels.ImageChannelMaxCount;
			base.Gamma = overallGamma;
		}

		/// <summary>
		/// Copy the overall adjustment parameters to the channel objects
		/// </summary>
		public void CopyOverallToChannels()
		{
			if (_bOverallChangeDistributed)
			{
				for (short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
				{
					// While distribution is on, every channel slot gets its own copy of the overall
					// settings.
					_arrChannels[i] = new TonalAdjustment(this, base.AutoLevelAdjustment, base.NegativeChange);
				}
				return;
			}

			// We have to do this the hard way on channel at a time, but first
			// make sure all values are properly set, (this is not optimized, but
			// it should rarely be necessary.)
			ExtractOverallFromChannels();

			for (short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
			{
				_arrChannels[i].DefaultInit();
			}
			SpreadOverallToChannels();
			
		}


		/// <summary>
		/// Compare contents of two instances
		/// </summary>
		/// <param name="obj">Instance to compare</param>
		/// <returns>Flag = true if this instance is equal to the given instance</returns>
		public override bool Equals(object obj)
		{
			// A direct cast, so a non-ColorTonalAdjustment argument throws InvalidCastException,
			// and a null argument makes the field access below throw.
			ColorTonalAdjustment adjust = (ColorTonalAdjustment) obj;
			bool value = true;
			for (short i = 0; i < (short) Channels.ImageChannelMaxCount; i++)
			{
				// Channels are compared with != on references, which unless TonalAdjustment
				// overloads the operator means reference identity rather than equal contents.
				if (_arrChannels[i] != adjust._arrChannels[i])
				{
					value = false;
				}
			}
			if (base.Equals(adjust))
			{
				return value;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Return the hash code
		/// </summary>
		/// <returns>the hash code</returns>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

	}

}


namespace SELVEZA.Image.Operations
{
    /// <summary>
    /// Composite Image class
    /// </summary>
    public class CompositeImage
    {
	    /// <summary>
	    /// Generic Constructor. Should not be used.
	    /// </summary>
	    public CompositeImage()
	    {
	    }

	    /// <summary>
	    /// Create a color image from separate single channel images.
	    /// </summary>
	    /// <param name="redChannelImage">Image for the red channel, or null</param>
	    /// <param name="greenChannelImage">Image for the green channel, or null</param>
	    /// <param name="blueChannelImage">Image for the blue channel, or null</param>
	    /// <returns>Composite image, or null if the channel images do not match</returns>
	    public static IImage Create(IImage redChannelImage, IImage greenChannelImage, IImage blueChannelImage)
	    {
		    int width, height, bpp;

		    // All given channel images must match in width, height and bit depth, and at least one
		    // must be present.
		    if (!IsImageSetValid(redChannelImage, greenChannelImage, blueChannelImage, out width, out height, out bpp))
		    {
			    return null;
		    }
		
		    // Only 8-bit and 16-bit single-channel inputs are accepted; they become 24-bit or
		    // 48-bit RGB, with three channels of the same depth.
		    if (bpp == 16)
		    {
			    bpp = 48;
		    }
		    else if (bpp == 8)
		    {
			    bpp = 24;
		    }
		    else
		    {
			    return null;
		    }

		    IImage dest = new Image(width, height, bpp, ImageKind.RGB);

		    if (redChannelImage != null)
		    {
			    FreeImageBitmap src = ((ImageData)redChannelImage.Data).FIBitmap;
			    ((ImageData)dest.Data).FIBitmap.SetChannel(src, FREE_IMAGE_COLOR_CHANNEL.FICC_RED);
		    }

		    if (greenChannelImage != null)
		    {
			    FreeImageBitmap src = ((ImageData)greenChannelImage.Data).FIBitmap;
			    ((ImageData)dest.Data).FIBitmap.SetChannel(src, FREE_IMAGE_COLOR_CHANNEL.FICC_GREEN);
		    }

		    if (blueChannelImage != null)
		    {
			    FreeImageBitmap src = ((ImageData)blueChannelImage.Data).FIBitmap;
			    ((ImageData)dest.Data).FIBitmap.SetChannel(src, FREE_IMAGE_COLOR_CHANNEL.FICC_BLUE);
		    }

		    ((ImageData)dest.Data).Info.RedChannelExists = (redChannelImage != null);
		    ((ImageData)dest.Data).Info.GreenChannelExists = (greenChannelImage != null);
		    ((ImageData)dest.Data).Info.BlueChannelExists = (blueChannelImage != null);
	
		    if (redChannelImage != null)
		    {
			    ((ImageData)dest.Data).Info.AcquireStateRed = ((ImageData)redChannelImage.Data).Info.AcquireState;
		    }

		    if (greenChannelImage != null)
		    {
			    ((ImageData)dest.Data).Info.AcquireStateGreen = ((ImageData)greenChannelImage.Data).Info.AcquireState;
		    }

		    if (blueChannelImage != null)
		    {
			    ((ImageData)dest.Data).Info.AcquireStateBlue = ((ImageData)blueChannelImage.Data).Info.AcquireState;
		    }
		
		    return dest;
	    }

	    /// <summary>
	    /// Create a color image from offset single channel images, cropped to their common area.
	    /// </summary>
	    /// <param name="redChannelImage">Image for the red channel, or null</param>
	    /// <param name="redOffset">Offset of the red channel image</param>
	    /// <param name="greenChannelImage">Image for the green channel, or null</param>
	    /// <param name="greenOffset">Offset of the green channel image</param>
	    /// <param name="blueChannelImage">Image for the blue channel, or null</param>
	    /// <param name="blueOffset">Offset of the blue channel image</param>
	    /// <returns>Composite image, or null if no channel image is given</returns>
	    public static IImage Create(IImage redChannelImage, Point redOffset, IImage greenChannelImage, Point greenOffset, IImage blueChannelImage, Point blueOffset)
	    {
		    if (redChannelImage == null && greenChannelImage == null && blueChannelImage == null)
		    {
			    return null;
		    }

		    Rectangle redRect = new Rectangle();
		    if (redChannelImage != null)
		    {
			    redRect = new Rectangle(0, 0, redChannelImage.Width, redChannelImage.Height);
		    }

		    redRect.Offset(redOffset);

		    Rectangle greenRect = new Rectangle();
		    if (greenChannelImage != null)
		    {
			    greenRect = new Rectangle(0, 0, greenChannelImage.Width, greenChannelImage.Height);
		    }

		    greenRect.Offset(greenOffset);

		    Rectangle blueRect = new Rectangle();
		    if (blueChannelImage != null)
		    {
			    blueRect = new Rectangle(0, 0, blueChannelImage.Width, blueChannelImage.Height);
		    }
		
		    blueRect.Offset(blueOffset);

		    // The red rectangle starts the intersection even when red is absent; in that case it
		    // is an empty rectangle moved by redOffset.
		    Rectangle interSection = redRect;

		    if (greenChannelImage != null)
		    {
			    interSection = GetCropRectangle(redRect, greenRect);
		    }

		    if (blueChannelImage != null)
		    {
			    interSection = GetCropRectangle(interSection, blueRect);
		    }
		
		    // Each intersection is moved back into that image's own coordinates by subtracting its
		    // offset, e.g. a common area starting at (5,3) in a red image offset by (2,1) is
		    // copied from (3,2).
		    interSection.Offset(-redOffset.X, -redOffset.Y);

		    Rectangle greenInter = greenRect;

		    if (redChannelImage != null)
		    {
			    greenInter = GetCropRectangle(greenRect, redRect);
		    }

		    if (blueChannelImage != null)
		    {
			    greenInter = GetCropRectangle(greenInter, blueRect);
		    }

		    greenInter.Offset(-greenOffset.X, -greenOffset.Y);
		
		    Rectangle blueInter = blueRect;

		    if (redChannelImage != null)
		    {
			    blueInter = GetCropRectangle(blueRect, redRect);
		    }

		    if (greenChannelImage != null)
		    {
			    blueInter = GetCropRectangle(blueInter, greenRect);
		    }

		    blueInter.Offset(-blueOffset.X, -blueOffset.Y);

		    IImage red = null, green = null, blue = null;
		    if (redChannelImage != null)
		    {
			    red = redChannelImage.CopyRect(interSection);
			    ((ImageData)red.Data).Info.AcquireState = ((ImageData)redChannelImage.Data).Info.AcquireState;
		    }

		    if (greenChannelImage != null)
		    {
			    green = greenChannelImage.CopyRect(greenInter);
			    ((ImageData)green.Data).Info.AcquireState = ((ImageData)greenChannelImage.Data).Info.AcquireState;
		    }

		    if (blueChannelImage != null)
		    {
			    blue = blueChannelImage.CopyRect(blueInter);
			    ((ImageData)blue.Data).Info.AcquireState = ((ImageData)blueChannelImage.Data).Info.AcquireState;
		    }
		    // The cropped copies are only needed to build the composite, so they are disposed
		    // whether or not Create succeeds.
		    IImage composite = Create(red, green, blue);
		    if (red != null)
		    {
			    red.Dispose();
		    }

		    if (green != null)
		    {
			    green.Dispose();
		    }

		    if (blue != null)
		    {
			    blue.Dispose();
		    }

		    return composite;
	    }

	    /// <summary>
	    /// Clips rectangle to offsetRect on each side. With no overlap, right can fall below left,
	    /// giving a negative width from FromLTRB.
	    /// </summary>
	    private static Rectangle GetCropRectangle(Rectangle rectangle, Rectangle offsetRect)
	    {
		    int left = rectangle.Left;
		    int right = rectangle.Right;
		
		    if (left < offsetRect.X)
		    {
			    left = offsetRect.X;
		    }

		    if (right > offsetRect.Right)
		    {
			    right = offsetRect.Right;
		    }

		    int top = rectangle.Top;
		    int bottom = rectangle.Bottom;

		    if (top < offsetRect.Y)
		    {
		  	    top = offsetRect.Y;
		    }

		    if (bottom > offsetRect.Bottom)
		    {
			    bottom = offsetRect.Bottom;
		    }

		    return Rectangle.FromLTRB(left, top, right, bottom);
	    }

	    private static bool IsImageSetValid(IImage redChannelImage, IImage greenChannelImage, IImage blueChannelImage,
		    out int width, out int height, out int bpp)
	    {
		    width = 0;
		    height = 0;
		    bpp = 0;
		    if (redChannelImage == null && greenChannelImage == null && blueChannelImage == null)
		    {
			    return false;
		    }

		    bool first = true;
		    if (redChannelImage != null)
		    {
			    width = redChannelImage.Width;
			    height = redChannelImage.Height;
			    bpp = redChannelImage.BitsPerPixel;
			    first = false;
		    }

		    if (greenChannelImage != null)
		    {
			    if (first)
			    {
				    width = greenChannelImage.Width;
				    height = greenChannelImage.Height;
				    bpp = greenChannelImage.BitsPerPixel;
				    first = false;
			    }
			    else if (width != greenChannelImage.Width || height != greenChannelImage.Height ||
				    bpp != greenChannelImage.BitsPerPixel)
			    {
				    return false;
			    }
		    }

		    if (blueChannelImage != null)
		    {
			    // first is not cleared here because no later channel is checked.
			    if (first)
			    {
				    width = blueChannelImage.Width;
				    height = blueChannelImage.Height;
				    bpp = blueChannelImage.BitsPerPixel;
			    }
			    else if (width != blueChannelImage.Width || height != blueChannelImage.Height ||
				    bpp != blueChannelImage.BitsPerPixel)
			    {
				    return false;
			    }
		    }

		    return true;
	    }
    }
}
