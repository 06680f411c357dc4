using System;

namespace Prinetix.GelGirl.ViewModels
{    
    /// <summary>
    /// Enum type for GelManMode that shows different mode of operations availability
    /// </summary>
    public enum GelManMode
    {
        /// <summary>
        /// DarkRoomSELVEZA is 0 and the three aliases below equal it, so a switch can list only one
        /// of these four names.
        /// </summary>
        DarkRoomSELVEZA,

        // The capture mode's names in the two editions' view models; the order is the tab index.
        ImageCapture = DarkRoomSELVEZA,

        DarkRoom = DarkRoomSELVEZA,

        BasicImageViewer = DarkRoomSELVEZA,

        ImageGallerySELVEZA,

        Settings,

        Help,

        Login
    }

    public enum UserPermissions
    {
        Admin,

        StandardUser,

        Guest
    }  
}
