namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// Delegate for callbacks from the camera library (events processing, etc)
    /// </summary>
    /// <param name="percentComplete">A count between 0 and Width * Height which indicates the number of pixels processed in a given image</param>
    public delegate void PercentCompleteDelegate(double percentComplete);
}
