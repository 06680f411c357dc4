/*
 * Plain data holder pairing an aperture position index and display name with a motor position
 * value.
 */
namespace Prinetix.ImagingSystem
{
    public class ApertureType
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


        public int MotorPosition
        {
            get;
            set;
        }

    }
}
