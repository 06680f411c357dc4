/*
 * Holds system configuration values for binding: a UV light delay in milliseconds, an LED
 * luminance string and a list of binning mode strings for master generation.
 */
using Prinetix.WPF.Framework.Patterns;
using System.Collections.Generic;

namespace Prinetix.ImagingSystem
{
    public class SysConfigSettingsViewModel : ViewModelBase
    {

        private List<string> _MasterGenerationBinModes = new List<string>();

        private int _UVLightDelay_ms = 1000;

        private string _LEDLuminance = "C7";

        /// <summary>
        /// The delay in milliseconds to wait for the UV light to be off.
        /// </summary>
        public int UVLightDelayMs
        {
            get
            {
                return _UVLightDelay_ms;
            }
            set
            {
                // Notifies only when the value actually changes, so assigning the same delay
                // raises no event.
                if (_UVLightDelay_ms != value)
                {
                    _UVLightDelay_ms = value;
                    OnPropertyChanged("UVLightDelayMs");
                }
            }
        }
        public string LEDLuminance
        {
            get
            {
                return _LEDLuminance;
            }
            set
            {
                // This setter stores a changed value without raising a change notification, unlike
                // UVLightDelayMs.
                if ( _LEDLuminance != value)
                {
                    _LEDLuminance = value;                 
                }
            }
        }

        /// <summary>
        /// List of binning modes available for master library generation.
        /// </summary>
        public List<string> MasterGenerationBinningModes
        {
            // Returns the same mutable list every time and has no setter; callers add or remove
            // modes in place, and no change event is raised.
            get
            {
                return _MasterGenerationBinModes;
            }
        }
        
        public SysConfigSettingsViewModel()
        {
        }
    
        
      
    }
}
