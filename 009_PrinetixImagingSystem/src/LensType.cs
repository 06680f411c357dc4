namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// One lens on the turret, identified by its position.
    /// </summary>
    public class LensType
    {
        /// <summary>
        /// Zero-based position of the lens on the lens turret.
        /// </summary>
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
    }
}
