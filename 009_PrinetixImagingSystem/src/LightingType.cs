/*
 * Plain holder pairing a lighting position index with its display name.
 */
namespace Prinetix.ImagingSystem
{
    public class LightingType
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
    }
}
