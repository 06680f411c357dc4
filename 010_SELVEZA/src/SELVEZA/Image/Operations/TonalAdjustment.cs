using System;

namespace SELVEZA.Image.Operations
{
    /// <summary>
    /// Black and white limits (fractions of the full range, black not above white), gamma, negative display
    /// and device correction of an image or channel.
    /// </summary>
    public class TonalConfig
    {
        private double black;
        private double white = 1.0;

        public TonalConfig()
        {
            Gamma = 1.0;
        }

        public TonalConfig(double black, double white, double gamma, bool negative, bool corrected)
        {
            SetLimits(black, white);
            Gamma = gamma;
            Negative = negative;
            DeviceCorrected = corrected;
        }

        public double Black { get { return black; } }

        public double White { get { return white; } }

        public double Gamma { get; set; }

        public bool Negative { get; set; }

        public bool DeviceCorrected { get; set; }

        /// <summary>
        /// Keeps both limits within 0..1 and moves the black down to the white when it lies above it.
        /// </summary>
        protected void SetLimits(double newBlack, double newWhite)
        {
            white = Math.Max(0.0, Math.Min(1.0, newWhite));
            black = Math.Max(0.0, Math.Min(white, newBlack));
        }
    }

    /// <summary>
    /// Automatic black and white levels: the fraction of pixels clipped to black, and the level (1.0 - the
    /// fraction clipped to white) of white.
    /// </summary>
    public class AutoLevelsAdjustment
    {
        public enum AutoLevelsMode
        {
            BlackWhite = 0
        }

        public AutoLevelsAdjustment()
        {
            White = 1.0;
        }

        public bool Enabled { get; set; }

        public double Black { get; set; }

        public double White { get; set; }

        public AutoLevelsMode AutoLevelMode { get; set; }
    }

    /// <summary>
    /// A tonal configuration with auto levels and the negative-change flag; defaults to the full range, gamma 1,
    /// positive, auto levels off.
    /// </summary>
    public class TonalAdjustment : TonalConfig
    {
        public TonalAdjustment()
        {
        }

        public TonalAdjustment(TonalAdjustment adjust)
            : this(adjust, adjust.AutoLevelAdjustment, adjust.NegativeChange)
        {
        }

        public TonalAdjustment(TonalAdjustment adjust, AutoLevelsAdjustment autoLevels, bool negChange)
            : base(adjust.Black, adjust.White, adjust.Gamma, adjust.Negative, adjust.DeviceCorrected)
        {
            AutoLevelAdjustment = autoLevels;
            NegativeChange = negChange;
        }

        public bool NegativeChange { get; set; }

        public bool AutoLevelEnabled { get; set; }

        public double AutoBlack { get; private set; }

        public double AutoWhite { get; private set; }

        public AutoLevelsAdjustment.AutoLevelsMode AutoLevelMode { get; set; }

        /// <summary>
        /// The auto-level settings; the white level is kept as the amount of range above it, 1.0 - White.
        /// </summary>
        public AutoLevelsAdjustment AutoLevelAdjustment
        {
            get
            {
                return new AutoLevelsAdjustment { Enabled = AutoLevelEnabled, Black = AutoBlack, White = 1.0 - AutoWhite, AutoLevelMode = AutoLevelMode };
            }
            set
            {
                AutoLevelEnabled = value.Enabled;
                AutoLevelMode = value.AutoLevelMode;
                SetAutoLevels(value.Black, 1.0 - value.White);
            }
        }

        public virtual void DefaultInit()
        {
            Set(0.0, 1.0, 1.0, false, false);
            NegativeChange = false;
            AutoLevelEnabled = false;
            AutoLevelMode = AutoLevelsAdjustment.AutoLevelsMode.BlackWhite;
            SetAutoLevels(0.0, 0.0);
        }

        /// <summary>
        /// Toggles the negative display and mirrors the black/white range: black' = 1 - white, white' = 1 - black.
        /// </summary>
        public void InvertIntensityRange()
        {
            Negative = !Negative;
            SetLimits(1.0 - White, 1.0 - Black);
        }

        public void SetBlackWhite(double black, double white)
        {
            SetLimits(black, white);
        }

        public void GetBlackWhite(out double black, out double white)
        {
            black = Black;
            white = White;
        }

        public void SetAutoLevels(double black, double white)
        {
            AutoBlack = black;
            AutoWhite = white;
        }

        public void GetAutoLevels(out double black, out double white)
        {
            black = AutoBlack;
            white = AutoWhite;
        }

        public virtual void Set(double black, double white, double gamma)
        {
            Set(black, white, gamma, false);
        }

        public virtual void Set(double black, double white, double gamma, bool negative)
        {
            Set(black, white, gamma, negative, false);
        }

        public virtual void Set(double black, double white, double gamma, bool negative, bool corrected)
        {
            SetLimits(black, white);
            Gamma = gamma;
            Negative = negative;
            DeviceCorrected = corrected;
        }

        public virtual void Set(TonalConfig config, AutoLevelsAdjustment adjust)
        {
            Set(config, adjust, false);
        }

        public virtual void Set(TonalConfig config, AutoLevelsAdjustment adjust, bool negChange)
        {
            Set(config.Black, config.White, config.Gamma, config.Negative, config.DeviceCorrected);
            AutoLevelAdjustment = adjust;
            NegativeChange = negChange;
        }

        /// <summary>
        /// Equal when every setting is equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            TonalAdjustment other = obj as TonalAdjustment;
            return !ReferenceEquals(other, null) && Black == other.Black && White == other.White && Gamma == other.Gamma &&
                Negative == other.Negative && DeviceCorrected == other.DeviceCorrected && NegativeChange == other.NegativeChange &&
                AutoLevelEnabled == other.AutoLevelEnabled && AutoLevelMode == other.AutoLevelMode &&
                AutoBlack == other.AutoBlack && AutoWhite == other.AutoWhite;
        }

        public override int GetHashCode()
        {
            return Black.GetHashCode() ^ White.GetHashCode() ^ Gamma.GetHashCode() ^ Negative.GetHashCode();
        }

        public static bool operator ==(TonalAdjustment a, TonalAdjustment b)
        {
            return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        }

        public static bool operator !=(TonalAdjustment a, TonalAdjustment b)
        {
            return !(a == b);
        }
    }

    /// <summary>
    /// Flat-field correction of a 16-bit image in place.
    /// </summary>
    public static class FlatFieldCalibrate
    {
        /// <summary>
        /// Scales each pixel by mean(flat) / flat (or by flat / mean(flat) when reversed), rounding and clamping
        /// to 65535; pixels where the flat is 0 are left as they are. Returns false, changing nothing, when the
        /// images are not both 16-bit of one size or the flat's mean is 0.
        /// </summary>
        public static unsafe bool Apply(IImage src, IImage flat, bool reversed)
        {
            if (src == null || flat == null || src.BitsPerPixel != 16 || flat.BitsPerPixel != 16 ||
                src.Width != flat.Width || src.Height != flat.Height)
                return false;

            int width = src.Width, height = src.Height;
            int srcStride = (int)src.Data.BufferWidth, flatStride = (int)flat.Data.BufferWidth;
            byte* pSrc = (byte*)src.Data.Scan0.ToPointer();
            byte* pFlat = (byte*)flat.Data.Scan0.ToPointer();

            double sum = 0;
            for (int row = 0; row < height; row++)
                for (int col = 0; col < width; col++)
                    sum += ((ushort*)(pFlat + row * flatStride))[col];
            double mean = sum / ((double)width * height);
            if (mean == 0)
                return false;

            for (int row = 0; row < height; row++)
            {
                ushort* s = (ushort*)(pSrc + row * srcStride);
                ushort* f = (ushort*)(pFlat + row * flatStride);
                for (int col = 0; col < width; col++)
                {
                    if (f[col] == 0)
                        continue;
                    double value = reversed ? s[col] * (f[col] / mean) : s[col] * (mean / f[col]);
                    s[col] = (ushort)Math.Min(65535.0, Math.Round(value));
                }
            }
            return true;
        }
    }
}
