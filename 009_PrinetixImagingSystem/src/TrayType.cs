/*
 * Plain holder pairing a tray position index with its display name.
 */
namespace Prinetix.ImagingSystem
{
    public class TrayType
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
