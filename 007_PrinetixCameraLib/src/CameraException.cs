using System;

namespace Prinetix.CameraLib
{
    /// <summary>
    /// Exception class for camera exceptions
    /// </summary>
    public class CameraException : Exception
    {
        /// <summary>
        /// Set only by the constructor, so the code a caller reads always matches the one appended
        /// to the message text.
        /// </summary>
        private CameraError _CommandError;

        /// <summary>
        /// Returns the camera error code, if any.
        /// </summary>
        public CameraError CameraError
        {
            get
            {
                return _CommandError;
            }
        }

        /// <summary>
        /// Constructer to set the exception message and error code.
        /// </summary>
        /// <param name="msg">Exception message string.</param>
        /// <param name="errorCode">Camera error code.</param>
        public CameraException(string msg, CameraError errorCode) : base((msg + " Camera Error Code = " + errorCode.ToString()))
        {
            // The message already ends with the code's name, so callers can match on this value
            // instead of parsing text.
            _CommandError = errorCode;
        }
    }

}
