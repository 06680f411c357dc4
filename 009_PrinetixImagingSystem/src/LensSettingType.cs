/*
 * Plain holder of four integers: a default filter position, default tray type, default aperture
 * type and a focus position.
 */
namespace Prinetix.ImagingSystem
{
    public class LensSettingType
    {
        public int DefaultFilterPosition
        {
            get;
            set;
        }

        public int DefaultTrayType
        {
            get;
            set;
        }

        public int DefaultApertureType
        {
            get;
            set;
        }

        public int FocusPosition
        {
            get;
            set;
        }

    }
}
