/*
 * Declares a parameterless, void callback type that carries no image data.
 */
namespace Prinetix.ImagingSystem
{
	public delegate void ImageGrabCompletedCallback();
}
