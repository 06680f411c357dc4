namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// Delegate for updating images
    /// </summary>
    public delegate void ImageUpdatedHandler(ushort [] imageData, int imageHeight, int imageWidth);
}
