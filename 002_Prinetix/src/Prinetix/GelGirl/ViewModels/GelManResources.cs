namespace Prinetix.GelGirl.ViewModels
{
    using System.Windows;
    /// <summary>
    /// The GelManResources class gives access to shared WPF resources.
    /// </summary>
    public static class GelManResources
    {
        #region Fields

        /// <summary>
        /// Created once when the type first loads and shared by every caller.
        /// </summary>
        private static ResourceDictionary _Resources = new ResourceDictionary();

        #endregion

        #region Properties

        /// <summary>
        /// Normal Button Style
        /// </summary>
        public static Style NormalButtonStyle
        {
            get
            {
                // The "as" cast returns null when the key is missing or the entry is not a Style,
                // so callers must allow for a null style.
                return _Resources["NormalButtonStyle"] as Style;
            }
        }

        static GelManResources()
        {

        }

        #endregion
    }
}
