using Prinetix.CommandLib;

namespace Prinetix.ImagingSystem
{
	/// <summary>
	/// Status broadcast for an imaging system camera
	/// </summary>
	/// <param name="sender">The issuing command</param>
	/// <param name="strStatus">The status string</param>
	public delegate void ImageFrameCapturedStatusDelegate(BaseCommand sender, string strStatus, string channelName);
}
