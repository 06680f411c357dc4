using System;
using System.Linq;

namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// Describes one filter-wheel slot; Position is part of the flat-library key.
    /// </summary>
    public class FilterWheelType : ICloneable
    {
        /// <summary>
        /// Zero-based position of the filter wheel.
        /// </summary>
        public int Position
        {
            get;
            set;
        }

        /// <summary>
        /// Model name for the filter wheel (e.g. MZFL-13, WB, B2H-B, EM1, NIR-LP, etc.)
        /// </summary>
        public string DisplayName
        {
            get;
            set;
        }

        /// <summary>
        /// Model x-offset from current settings.
        /// </summary>
        public int xOffset
        {
            get;
            set;
        }

        /// <summary>
        /// Model y-offset from current setting.
        /// </summary>
        public int yOffset
        {
            get;
            set;
        }

        /// <summary>
        /// A shallow copy is enough because every member is a value type or an immutable string.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
