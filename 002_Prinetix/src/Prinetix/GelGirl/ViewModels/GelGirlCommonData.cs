using System;

namespace Prinetix.GelGirl.ViewModels
{    
    /// <summary>
    /// Enum type for GelManMode that shows different mode of operations availability
    /// </summary>
    public enum GelManMode
    {
        DarkRoomSELVEZA,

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
