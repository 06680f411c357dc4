/*
 * Holds one internal constant string identifying the default camera.
 */
namespace Prinetix.GelGirl.ViewModels
{
    class ExportInterfaceNames
    {
        internal const string DefaultCamera = "Prinetix.GelGirl.ViewModels.CameraService.DefaultCamera";
    }
}
