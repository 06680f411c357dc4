using Prinetix.CommandLib;

namespace Prinetix.ImagingSystem
{
	/// <summary>
	/// Delegate to notify user of captured image frames
	/// </summary>
	public delegate void ImageFrameCapturedDelegate(BaseCommand sender, int iImageFrameSequence);
}
