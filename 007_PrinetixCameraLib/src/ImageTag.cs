/*
 * Holds one string key-value pair, set through its properties or its two-argument constructor.
 */
namespace Prinetix.CameraLib
{
    public class ImageTag
    {
        public string Key { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Leaves Key and Value null until they are assigned.
        /// </summary>
        public ImageTag()
        {
        }

        public ImageTag(string key, string value)
        {
            Key = key;
            Value = value;
        }

    }

}
