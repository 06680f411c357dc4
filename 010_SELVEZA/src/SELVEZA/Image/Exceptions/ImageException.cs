/*
 * Exception type for image errors, such as an Image constructor given an unsupported depth.
 */
using System;

namespace SELVEZA.Image.Exceptions
{
    public class ImageException : Exception
    {
        public ImageException(string message) : base(message)
        {
        }

        public ImageException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
