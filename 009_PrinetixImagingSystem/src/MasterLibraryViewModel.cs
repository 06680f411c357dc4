/*
 * Indexes the calibration masters stored in a Masters subfolder of the library path and applies
 * them to captured images. LoadLibraryInfo must run first: it parses each file name into a bias,
 * dark or flat entry and fills three lookups, keyed by a binning string such as '2x2' or by a
 * flat-mode string. The two CalculateCorrectedImage overloads read the dark lookup and build a
 * dark frame for a given exposure, either by scaling the nearest dark or by blending the two darks
 * that bracket it, then subtract it. CalculateFlatCorrectedImage reads the flat lookup, and
 * GetBiasImage reads the bias lookup.
 */
using Prinetix.WPF.Framework.Patterns;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using SELVEZA.Image;
using dotFurther.Imaging.Interfaces;
using dotFurther.Imaging.Processing;
using dotFurther.Imaging;

namespace Prinetix.ImagingSystem
{
    public class MasterLibraryViewModel : ViewModelBase
    {
        /// <summary>
        /// Only files directly inside this subfolder of LibraryPath are scanned; files in the
        /// library path itself and in deeper folders are not read.
        /// </summary>
        private const string _MastersFolder = "Masters";

        private BaseImagingSystemViewModel _ImagingSystemOwner;


        private DarkmasterCommand _DarkmasterCommand;

        /// <summary>
        /// Receives every file that survives parsing, including names that match none of the three
        /// prefixes; those keep the default MasterFileType.
        /// </summary>
        private ObservableCollection<MasterFileViewModel> _AllMasterFiles = new ObservableCollection<MasterFileViewModel>();

        /// <summary>
        /// Directory path to the master image library.  For example, 'c:\MasterLibrary\whatever'.
        /// </summary>
        public string LibraryPath
        {
            get
            {
                return _LibraryPath;
            }
            // Setting the path does not rescan; LoadLibraryInfo has to run again before the
            // lookups reflect the new folder.
            set
            {
                _LibraryPath = value;
                OnPropertyChanged("LibraryPath");
            }
        }

        /// <summary>
        /// The same collection instance is kept for the object's lifetime and refilled in place, so
        /// bindings observe the clear and each add.
        /// </summary>
        public ObservableCollection<MasterFileViewModel> AllMasterFiles
        {
            get
            {
                return _AllMasterFiles;
            }
        }

        /// <summary>
        /// Darkmaster dictionary mapping binning mode (e.g. 1x1, 4x4, etc.) to dark image file name.  
        /// <see cref="MasterFileViewModel"/>.
        /// </summary>
        public Dictionary<string, List<MasterFileViewModel>> DarkMasterByBinningLookup
        {
            get
            {
                return _DarkMasterDictionary;
            }
        }

        /// <summary>
        /// Bias dictionary mapping binning mode (e.g. 1x1, 4x4, etc.) to bias image file name.  
        /// <see cref="MasterFileViewModel"/>.
        /// </summary>
        public Dictionary<string, MasterFileViewModel> BiasByBinningLookup
        {
            get
            {
                return _BiasDictionary;
            }
        }

        /// <summary>
        /// Flat master library dictionary mapping flat mode (filter x light x aperture x tray positions) to flat image file.  
        /// <see cref="MasterFileViewModel"/>.
        /// </summary>
        public Dictionary<string, MasterFileViewModel> FlatDictionary
        {
            get
            {
                return _FlatDictionary;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public MasterLibraryViewModel(BaseImagingSystemViewModel owner, string libraryPath)
        {
            _ImagingSystemOwner = owner;
            LibraryPath = libraryPath;
        }

        /// <summary>
        /// Keys are the binning token exactly as written in the file name, e.g.
        /// 'Darkmaster_2x2_a_1.5' gives key '2x2'. Lookups build the key from integers, so a token
        /// such as '02x2' parses but never matches. Each list holds every indexed dark for its key.
        /// </summary>
        private Dictionary<string, List<MasterFileViewModel>> _DarkMasterDictionary = new Dictionary<string, List<MasterFileViewModel>>();
        /// <summary>
        /// Holds one bias per binning key; a later file with the same key overwrites the earlier
        /// one, so which file survives depends on the directory listing order.
        /// </summary>
        private Dictionary<string, MasterFileViewModel> _BiasDictionary = new Dictionary<string, MasterFileViewModel>();

        /// <summary>
        /// Keyed by the second name token, e.g. 'Flat_1x0x2x3' gives '1x0x2x3'.
        /// CalculateFlatCorrectedImage builds its keys from filter, light, aperture and tray
        /// positions in that order. Duplicate keys overwrite, as bias entries do.
        /// </summary>
        private Dictionary<string, MasterFileViewModel> _FlatDictionary = new Dictionary<string, MasterFileViewModel>();

        private string _LibraryPath = "";


        /// <summary>
        /// Rebuilds the collection and all three lookups from the current LibraryPath. Everything
        /// is cleared before any check, so a thrown exception leaves the library empty rather than
        /// stale.
        /// </summary>
        public void LoadLibraryInfo()
        {
            _AllMasterFiles.Clear();
            _DarkMasterDictionary.Clear();
            _BiasDictionary.Clear();
            _FlatDictionary.Clear();

            if (!Directory.Exists(_LibraryPath))
            {
                throw new ArgumentException("Master image directory does not exist: " + _LibraryPath);
            }

            // If the library path exists but has no Masters subfolder, GetFiles throws
            // DirectoryNotFoundException here.
            DirectoryInfo mastersDirectory = new DirectoryInfo(Path.Combine(_LibraryPath, _MastersFolder));

            FileInfo[] allMasterFiles = mastersDirectory.GetFiles();


            foreach (FileInfo file in allMasterFiles)
            {
                MasterFileViewModel fileViewModel = new MasterFileViewModel(file);

                // Removes the extension text wherever it appears, e.g. 'Bias_1x1.tif' becomes
                // 'Bias_1x1'.
                string fileNoExtension = file.Name.Replace(file.Extension, "");

                // Split always returns at least one element, so tokens[0] exists even for a name
                // without an underscore.
                string[] tokens = fileNoExtension.Split('_');

                //Bias_1x1

                string binningMode = String.Empty;
                string flatMode = String.Empty;

                // Prefixes match regardless of case and only at the start of the name, so
                // 'BIAS_1x1' and 'biasframe_1x1' both count as bias.
                if (tokens[0].StartsWith("bias", StringComparison.OrdinalIgnoreCase) || tokens[0].StartsWith("darkmaster", StringComparison.OrdinalIgnoreCase))
                {
                    // A name with no underscore has a single token and is left out entirely; it is
                    // not even added to AllMasterFiles.
                    if (tokens == null || tokens.Length < 2)
                    {
                        continue;
                    }

                    // Exposure is read from the fourth token, so a name with exactly three tokens
                    // is skipped.
                    if (tokens.Length > 2)
                    {
                        double dValue;
                        // Exposure comes from tokens[3] only, e.g. 'Darkmaster_1x1_a_2.5' gives
                        // 2.5. Double.TryParse uses the current culture, so the machine's settings
                        // decide whether a decimal point or a comma is read.
                        if (tokens.Length < 4 || !Double.TryParse(tokens[3], out dValue))
                        {
                            continue;
                        }
                        fileViewModel.ExposureTime = dValue;
                    }

                    binningMode = tokens[1].Trim();

                    // For example, '2x4' splits into '2' and '4', giving VerticalBins 2 and
                    // HorizontalBins 4. Only a lowercase 'x' separates the parts, so '2X4' is
                    // skipped.
                    string[] tokens2 = binningMode.Split('x');

                    int binFactor;

                    // A binning token without 'x', or with a non-numeric part, skips the file.
                    if (!Int32.TryParse(tokens2[0], out binFactor))
                    {
                        continue;
                    }

                    // Assigned before the horizontal part is validated; if that check fails, the
                    // file is skipped and this view model is dropped.
                    fileViewModel.VerticalBins = binFactor;

                    if (tokens2.Length < 2 || !Int32.TryParse(tokens2[1], out binFactor))
                    {
                        continue;
                    }

                    fileViewModel.HorizontalBins = binFactor;
                }
                else if (tokens[0].StartsWith("flat", StringComparison.OrdinalIgnoreCase))
                {
                    if (tokens == null || tokens.Length < 2)
                    {
                        continue;
                    }

                    // Any tokens after the second are ignored, and the token's format is not
                    // checked here.
                    flatMode = tokens[1].Trim();

                }


                // Bias and dark names with only two tokens also reach this point with exposure 0.
                // Such a dark is listed here but left out of the dark lookup, and it keeps the
                // default type.
                _AllMasterFiles.Add(fileViewModel);

                // The three prefixes cannot overlap, so at most one branch below runs. A bias name
                // with four tokens also carries an exposure, which is stored but not used for the
                // lookup.
                if (tokens[0].StartsWith("bias", StringComparison.OrdinalIgnoreCase))
                {
                    fileViewModel.MasterFileType = MasterFileType.Bias;

                    if (_BiasDictionary.ContainsKey(binningMode))
                    {
                        _BiasDictionary[binningMode] = fileViewModel;
                    }
                    else
                    {
                        _BiasDictionary.Add(binningMode, fileViewModel);
                    }
                }
                else if (tokens[0].StartsWith("darkmaster", StringComparison.OrdinalIgnoreCase) && fileViewModel.ExposureTime > 0)
                {
                    fileViewModel.MasterFileType = MasterFileType.Dark;

                    // Darks keep every file per binning so the correction can interpolate between
                    // exposure times; a dark without an exposure is not indexed.
                    if (_DarkMasterDictionary.ContainsKey(binningMode))
                    {
                        List<MasterFileViewModel> masters = _DarkMasterDictionary[binningMode];
                        masters.Add(fileViewModel);
                    }
                    else
                    {
                        List<MasterFileViewModel> masters = new List<MasterFileViewModel>();
                        masters.Add(fileViewModel);
                        _DarkMasterDictionary.Add(binningMode, masters);
                    }
                }
                else if (tokens[0].StartsWith("flat", StringComparison.OrdinalIgnoreCase))
                {
                    fileViewModel.MasterFileType = MasterFileType.Flat;

                    if (_FlatDictionary.ContainsKey(flatMode))
                    {
                        _FlatDictionary[flatMode] = fileViewModel;
                    }
                    else
                    {
                        _FlatDictionary.Add(flatMode, fileViewModel);
                    }
                }
            }

            // Only the bias and dark lookups are announced. FlatDictionary raises no property
            // notification, and AllMasterFiles signals through its own collection events.
            OnPropertyChanged("DarkMasterByBinningLookup");
            OnPropertyChanged("BiasByBinningLookup");
        }

        /// <summary>
        /// True only when the key built from the bin counts has both a bias and at least one
        /// indexed dark; for example, 4 and 4 give '4x4'. Flats are not checked.
        /// </summary>
        public bool DoesLibraryContainBinMode(BinFactorType binningFactor)
        {
            string binMode = binningFactor.VerticalBins.ToString() + "x" + binningFactor.HorizontalBins;

            if (_BiasDictionary.ContainsKey(binMode) && _DarkMasterDictionary.ContainsKey(binMode))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Subtracts a dark frame matched to exposureTime from source, using the darks stored under
        /// the binning key. correctionStr becomes 'Dark' only when the subtraction ran; a binning
        /// with no dark returns source untouched with correctionStr empty.
        /// </summary>
        public IImageChannel CalculateCorrectedImage(IImageChannel source, double exposureTime, BinFactorType binningFactor, out string correctionStr)
        {
            IImageChannel imageOut = null;
            correctionStr = String.Empty;

            // see if the library contains a mode we can actually use
            string binMode = binningFactor.VerticalBins.ToString() + "x" + binningFactor.HorizontalBins;

            if (!_DarkMasterDictionary.ContainsKey(binMode))
            {
                return source;
            }

            // sort master library
            List<MasterFileViewModel> bestMatchMasterLibrary = _DarkMasterDictionary[binMode];

            // Sorts the list held in the lookup in place, so the stored order changes for every
            // later reader. List.Sort is unstable, so darks with equal exposure keep no fixed
            // order.
            bestMatchMasterLibrary.Sort(delegate(MasterFileViewModel p1, MasterFileViewModel p2) { return p1.ExposureTime.CompareTo(p2.ExposureTime); });


            Subtraction subtraction = new Subtraction();
            Addition addition = new Addition();
            dotFurther.Imaging.Processing.Multiply multiply = new Multiply();

            // Outside the stored range the nearest dark is scaled linearly, e.g. exposure 2
            // against a 4 s dark uses factor 0.5. Only darks with an exposure are indexed, so the
            // factor is finite.
            if (exposureTime <= bestMatchMasterLibrary[0].ExposureTime)
            {
                MasterFileViewModel model = bestMatchMasterLibrary[0];
                ImageFile image1 = new ImageFile();
                image1.OpenFile(model.FileInfo.FullName);
                double multiplyFactor = exposureTime / model.ExposureTime;
                // Only the first channel of the first frame of each dark file is used.
                IImageChannel darkChannel1 = multiply.Execute(image1.ImageFrames[0].ImageChannels[0], new object[] { multiplyFactor });
                imageOut = darkChannel1;
            }
            else if (exposureTime >= bestMatchMasterLibrary[bestMatchMasterLibrary.Count - 1].ExposureTime)
            {
                MasterFileViewModel model = bestMatchMasterLibrary[bestMatchMasterLibrary.Count - 1];
                ImageFile image1 = new ImageFile();
                image1.OpenFile(model.FileInfo.FullName);
                double multiplyFactor = exposureTime / model.ExposureTime;
                IImageChannel darkChannel1 = multiply.Execute(image1.ImageFrames[0].ImageChannels[0], new object[] { multiplyFactor });
                imageOut = darkChannel1;
            }
            else
            {
                MasterFileViewModel lowerMasterModel = null;
                MasterFileViewModel topMasterModel = null;

                // Ends with lowerMasterModel as the last dark below exposureTime and topMasterModel
                // as the first at or above it. The early branches guarantee both are set.
                foreach (MasterFileViewModel model in bestMatchMasterLibrary)
                {
                    if (exposureTime > model.ExposureTime)
                    {
                        lowerMasterModel = model;
                    }
                    if (exposureTime <= model.ExposureTime && topMasterModel == null)
                    {
                        topMasterModel = model;
                        break;
                    }
                }

                // Linear weights summing to 1, e.g. darks at 1 s and 3 s with exposure 2 give 0.5
                // each.
                double lowerTimeMultiply = (topMasterModel.ExposureTime - exposureTime) / (topMasterModel.ExposureTime - lowerMasterModel.ExposureTime);

                double topTimeMultiply = (exposureTime - lowerMasterModel.ExposureTime) / (topMasterModel.ExposureTime - lowerMasterModel.ExposureTime);

                ImageFile image1 = new ImageFile();
                ImageFile image2 = new ImageFile();
                image1.OpenFile(lowerMasterModel.FileInfo.FullName);
                image2.OpenFile(topMasterModel.FileInfo.FullName);

                IImageChannel darkChannel1 = multiply.Execute(image1.ImageFrames[0].ImageChannels[0], new object[] { lowerTimeMultiply });
                IImageChannel darkChannel2 = multiply.Execute(image2.ImageFrames[0].ImageChannels[0], new object[] { topTimeMultiply });
                // Each pixel becomes the weighted sum; for example, weights 0.25 and 0.75 on dark
                // values 10 and 20 give 17.5.
                imageOut = addition.Execute(new IImageChannel[] { darkChannel1, darkChannel2});
            }


            // On a size mismatch the source is returned uncorrected, and correctionStr stays
            // empty.
            if (source.ImageWidth == imageOut.ImageWidth && source.ImageHeight == imageOut.ImageHeight)
            {
                imageOut = subtraction.Execute(new IImageChannel[] { source, imageOut });
                correctionStr = "Dark";
            }
            else
            {
                imageOut = source;
            }
            return imageOut;
        }

        /// <summary>
        /// Same dark interpolation as the IImageChannel overload, using the SELVEZA reader and
        /// arithmetic. correctionStr is "None" when the sizes differ and empty when no dark exists.
        /// </summary>
        public IImage CalculateCorrectedImage(IImage source, double exposureTime, BinFactorType binningFactor, out string correctionStr)
        {
            IImage imageOut = null;

            SELVEZA.Image.ImageReader rdr = new SELVEZA.Image.ImageReader();
            // This ImageArithmetic instance also performs the scaling and the final subtraction,
            // despite its name.
            Prinetix.Imaging.Processing.ImageArithmetic addition = new Prinetix.Imaging.Processing.ImageArithmetic();

            correctionStr = "None";

            // see if the library contains a mode we can actually use
            string binMode = binningFactor.VerticalBins.ToString() + "x" + binningFactor.HorizontalBins;

            if (!_DarkMasterDictionary.ContainsKey(binMode))
            {
                correctionStr = "";
                return source;
            }

            // sort master library
            List<MasterFileViewModel> bestMatchMasterLibrary = _DarkMasterDictionary[binMode];

            // Sorts the shared list in place, exactly as the channel overload does.
            bestMatchMasterLibrary.Sort(delegate(MasterFileViewModel p1, MasterFileViewModel p2) { return p1.ExposureTime.CompareTo(p2.ExposureTime); });

            if (exposureTime <= bestMatchMasterLibrary[0].ExposureTime)
            {
                MasterFileViewModel model = bestMatchMasterLibrary[0];
                IImage darkimage1 = rdr.Load(model.FileInfo.FullName);
                double multiplyFactor = exposureTime / model.ExposureTime;
                IImage darkimage1_scaled = addition.Multiply(darkimage1, multiplyFactor);
                imageOut = darkimage1_scaled;
            }
            else if (exposureTime >= bestMatchMasterLibrary[bestMatchMasterLibrary.Count - 1].ExposureTime)
            {
                MasterFileViewModel model = bestMatchMasterLibrary[bestMatchMasterLibrary.Count - 1];
                IImage darkImage1 = rdr.Load(model.FileInfo.FullName);
                double multiplyFactor = exposureTime / model.ExposureTime;
                IImage imageScaled = addition.Multiply(darkImage1, multiplyFactor);
                imageOut = imageScaled;
            }
            else
            {
                MasterFileViewModel lowerMasterModel = null;
                MasterFileViewModel topMasterModel = null;

                // Same bracketing search as the channel overload. The early branches guarantee
                // that both models are found, so the exposure difference used as the divisor below
                // is positive.
                foreach (MasterFileViewModel model in bestMatchMasterLibrary)
                {
                    if (exposureTime > model.ExposureTime)
                    {
                        lowerMasterModel = model;
                    }
                    if (exposureTime <= model.ExposureTime && topMasterModel == null)
                    {
                        topMasterModel = model;
                        break;
                    }
                }
                double lowerTimeMultiply = (topMasterModel.ExposureTime - exposureTime) / (topMasterModel.ExposureTime - lowerMasterModel.ExposureTime);
                double topTimeMultiply = (exposureTime - lowerMasterModel.ExposureTime) / (topMasterModel.ExposureTime - lowerMasterModel.ExposureTime);

                IImage darkImage1 = rdr.Load(lowerMasterModel.FileInfo.FullName);
                IImage darkImage2 = rdr.Load(topMasterModel.FileInfo.FullName);

                IImage lowImageScaled = addition.Multiply(darkImage1, lowerTimeMultiply);
                IImage topImageScaled = addition.Multiply(darkImage2, topTimeMultiply);

                // Both operands are passed by ref, so the call is allowed to reassign these
                // locals.
                imageOut = addition.AddImage(ref lowImageScaled, ref topImageScaled);

            }


            if (source.Width == imageOut.Width && source.Height == imageOut.Height)
            {
                // source is a by-value parameter, so passing it by ref can reassign only this
                // method's copy of the reference, never the caller's variable.
                imageOut = addition.SubtractImage(ref source, ref imageOut);
                correctionStr = "Dark";
            }
            else
            {
                imageOut = source;
            }
            return imageOut;
        }

        /// <summary>
        /// Looks up the flat whose key matches the channel's filter, light, aperture and tray
        /// positions, loads it and applies flat-field calibration to srcImage. Every path returns
        /// the same srcImage reference; strCorrection becomes 'Flat' only when Apply returns true.
        /// </summary>
        public IImage CalculateFlatCorrectedImage(IImage srcImage, ImageChannelSettings imageChannel, out string strCorrection)
        {
            string mode = String.Empty;
            SELVEZA.Image.IImageReader reader = new SELVEZA.Image.ImageReader();

            strCorrection = String.Empty;

            // For example, filter 1, light 0, aperture 2 and tray 3 give the key '1x0x2x3'.
            mode = String.Format("{0}x{1}x{2}x{3}", imageChannel.SelectedEmissionFilter.Position, imageChannel.SelectedLightType.Position, imageChannel.SelectedApertureType.Position, imageChannel.SelectedTrayType.Position);
            if (!_FlatDictionary.ContainsKey(mode))
            {
                strCorrection = String.Empty;
                return srcImage;
            }

            MasterFileViewModel fileViewModel = _FlatDictionary[mode];
            IImage flat = reader.Load(fileViewModel.FileInfo.FullName);

            // A null load returns the source with an empty correction label instead of failing.
            if (flat == null)
            {
                strCorrection = String.Empty;
                return srcImage;
            }

            // Unlike the dark path, which skips on a size mismatch, the flat is resized to the
            // source's width and height and still applied.
            if (srcImage.Width != flat.Width || srcImage.Height != flat.Height)
            {
                int nWidth = srcImage.Width;
                int nHeight = srcImage.Height;
                System.Drawing.Size sz = new System.Drawing.Size(nWidth, nHeight);

                flat.Resize(sz);
            }

            bool bRetval = SELVEZA.Image.Operations.FlatFieldCalibrate.Apply(srcImage, flat, false);
            if (bRetval)
            {
                strCorrection = "Flat";
            }
          
            return srcImage;
        }

        /// <summary>
        /// Calculates the image used for offsetting/bias.  This is based on current binning factor.
        /// </summary>
        public IImageChannel GetBiasImage(BinFactorType binningFactor)
        {
            string binMode = binningFactor.VerticalBins.ToString() + "x" + binningFactor.HorizontalBins;

            // Unlike the correction methods, a missing master throws here instead of falling back
            // to no correction.
            if (!_BiasDictionary.ContainsKey(binMode))
            {
                throw new Exception("Cannot get bias image mean, master library contains no bias image for binning mode '" + binMode + "'.");
            }

            MasterFileViewModel biasMaster = _BiasDictionary[binMode];
            ImageFile biasFile = new ImageFile();

            // FileInfo was captured when the library loaded, so the file is checked on disk again
            // before opening.
            if (!File.Exists(biasMaster.FileInfo.FullName))
            {
                throw new Exception("Bias image file does not exist '" + biasMaster.FileInfo.FullName + "'.");
            }

            biasFile.OpenFile(biasMaster.FileInfo.FullName);

            // Only the first channel of the first frame is returned.
            return biasFile.ImageFrames[0].ImageChannels[0];
        }

       
    }
}
