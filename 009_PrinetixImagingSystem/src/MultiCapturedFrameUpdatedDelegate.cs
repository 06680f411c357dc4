using SELVEZA.Image;

namespace Prinetix.ImagingSystem
{
	/// <summary>
	/// Definition for frame updated 
	/// </summary>
	/// <param name="image">The updated image</param>
	public delegate void MultiCapturedFrameUpdatedDelegate(IImage image);
}
