/*
 * Holds one binning choice: a position, a display name, and vertical and horizontal bin counts,
 * plus a copy constructor.
 */
namespace Prinetix.ImagingSystem
{
    public class BinFactorType
    {
        public int Position
        {
            get;
            set;
        }

        public string DisplayName
        {
            get;
            set;
        }

        public int VerticalBins
        {
            get;
            set;
        }

        public int HorizontalBins
        {
            get;
            set;
        }

        public BinFactorType()
        {
        }


        /// <summary>
        /// Copies all four properties one by one; binFactor must be non-null, because its members
        /// are read without a check.
        /// </summary>
        public BinFactorType(BinFactorType binFactor)
        {
            Position = binFactor.Position;
            DisplayName = binFactor.DisplayName;
            VerticalBins = binFactor.VerticalBins;
            HorizontalBins = binFactor.HorizontalBins;
        }
    }
}
