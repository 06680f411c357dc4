/*
 * Describes one master calibration file: the file itself, fixed at construction, plus a category,
 * an exposure time and vertical and horizontal bin counts that MasterLibraryViewModel fills in
 * while parsing the file name. Each settable property raises a change notification under its own
 * name, so bound views refresh.
 */
using Prinetix.WPF.Framework.Patterns;
using System.IO;

namespace Prinetix.ImagingSystem
{
    public class MasterFileViewModel 
        : ViewModelBase
    {
        private FileInfo _FileInfo;

        private MasterFileType _MasterFileType;

        /// <summary>
        /// Stays 0 unless the file name supplies an exposure; the library indexes only darks above
        /// 0 and divides by this value when scaling.
        /// </summary>
        private double _ExposureTime;

        /// <summary>
        /// Both bin counts start at 1, and flat files never set them, so flats always report 1x1.
        /// </summary>
        private int _VerticalBins = 1;

        private int _HorizontalBins = 1;

        /// <summary>
        /// File type categorization.
        /// </summary>
        public MasterFileType MasterFileType
        {
            get { return _MasterFileType; }
            set
            {
                _MasterFileType = value;
                OnPropertyChanged("MasterFileType");
            }
        }

        /// <summary>
        /// Exposure time associated with this master.
        /// </summary>
        public double ExposureTime
        {
            get
            {
                return _ExposureTime;
            }
            set
            {
                _ExposureTime = value;
                OnPropertyChanged("ExposureTime");
            }
        }

        /// <summary>
        /// Number of vertical bins.
        /// </summary>
        public int VerticalBins
        {
            get
            {
                return _VerticalBins;
            }
            set
            {
                _VerticalBins = value;
                OnPropertyChanged("VerticalBins");
            }
        }

        /// <summary>
        /// Number of horitzontal bins.
        /// </summary>
        public int HorizontalBins
        {
            get
            {
                return _HorizontalBins;
            }
            set
            {
                _HorizontalBins = value;
                OnPropertyChanged("HorizontalBins");
            }
        }

        /// <summary>
        /// File info for master file.
        /// </summary>
        public FileInfo FileInfo
        {
            get
            {
                return _FileInfo;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="fileInfo">The master file.</param>
        public MasterFileViewModel(FileInfo fileInfo)
        {
            // The file is stored as given, without a null check, and FileInfo has no setter.
            _FileInfo = fileInfo;
        }
    }
}
