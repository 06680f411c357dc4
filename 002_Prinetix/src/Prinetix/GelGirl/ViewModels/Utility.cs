using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SELVEZA.Image;
using System.Windows.Interop;
using Image = System.Drawing.Bitmap;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// Static helpers for time text, disk space checks, image saving and conversions between GDI+
    /// and WPF bitmap types.
    /// </summary>
    public class Utility
    {        
        #region Windows API code

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool GetDiskFreeSpaceEx(string lpDirectoryName,
        out ulong lpFreeBytesAvailable,
        out ulong lpTotalNumberOfBytes,
        out ulong lpTotalNumberOfFreeBytes);

        #endregion

        public const string DATE_FORMAT = "yyyyMMdd HHmm";
        /// <summary>
        /// Space budget per image for spaceAvailable. Three images need more than 27,000,000 free
        /// bytes.
        /// </summary>
        private const int NINEMB = 9000000;
        /// <summary>
        /// Shared by every call to OldBitmap2BitmapImage. Each call replaces it, so it holds only
        /// the most recent conversion.
        /// </summary>
        private static BitmapImage result;

        /// <summary>
        /// Displays the message to be displayed for milli second value in a textbox.
        /// </summary>
        /// <param name="totalMilliSeconds">total milli seconds.</param>
        /// <returns></returns>
        public static string DisplayMilliSeconds(int totalMilliSeconds)
        {
            // Integer division truncates. 65432 ms gives 65 s with 432 ms left over, which formats
            // as "01:05.432".
            int seconds = totalMilliSeconds / 1000;

            //remaining milliseconds
            int milliseconds = totalMilliSeconds - seconds * 1000;

            string result = null;
            if (seconds < 60)
            {
                if (seconds < 10)
                {
                    result = "00:0" + Convert.ToString(seconds);
                }
                else
                {
                    result = "00:" + Convert.ToString(seconds);
                }

                // Milliseconds appear only when non-zero, always as three digits. 5007 gives
                // "00:05.007" and 3000 gives "00:03".
                if (milliseconds > 0)
                {
                    result = result + "." + milliseconds.ToString("000");
                }
                return result;
            }

            //now seconds are over 60, we need minute and second
            int minutes = seconds / 60;
            int remainingSeconds = seconds - minutes * 60;
            if (minutes < 10)
            {
                result = "0" + minutes;
            }
            else
            {
                result = Convert.ToString(minutes);
            }

            if (remainingSeconds < 10)
            {
                result = result + ":0" + remainingSeconds;
            }
            else
            {
                result = result + ":" + remainingSeconds;
            }

            if (milliseconds > 0)
            {
                result = result + "." + milliseconds.ToString("000");
            }
            return result;
        }

        /// <summary>
        /// Displays the minSec value in min sec format.
        /// </summary>
        /// <param name="minsec"></param>
        /// <returns></returns>
        public static string DisplayMinSec(int minsec)
        {
            // Treats the value as MMSS digits. 125 pads to "0125" and yields "01:25.", trailing
            // dot included. 12345 keeps five digits, and only the first four are used ("12:34.").
            string minSecStr = string.Format("{0:0000}", minsec);
            minSecStr = minSecStr.Substring(0, 2) + ":" + minSecStr.Substring(2, 2) + ".";
            return minSecStr;
        }

        /// <summary>
        /// Determinne if space available.
        /// </summary>
        /// <param name="path">The path</param>
        /// <param name="numberOfImage">Number of images.</param>
        /// <returns></returns>
        public static bool spaceAvailable(string path, int numberOfImage)
        {
            // A null path reports no space, and the SaveImage callers then show a message and
            // return null.
            if (path == null)
            {
                return false;
            }

            ulong FreeBytesAvailable = 0;
            ulong TotalNumberOfBytes;
            ulong TotalNumberOfFreeBytes;

            string driveLetter = null;
            // Only the text up to and including the first colon is passed, so "D:\img\a.tif"
            // becomes "D:". Without a colon the directory stays null, and Windows then uses the
            // drive of the current directory.
            int index = path.IndexOf(":");
            if (index > -1)
            {
                driveLetter = path.Substring(0, index + 1);
            }

            try
            {
                // The return value is ignored. If the call throws, FreeBytesAvailable keeps its
                // initial 0 and the check reports no space.
                GetDiskFreeSpaceEx(driveLetter,
                out FreeBytesAvailable,
                out TotalNumberOfBytes,
                out TotalNumberOfFreeBytes);
            }
            catch (Exception)
            {
            }

            // The product is widened to long before multiplying because 300 images need
            // 2,700,000,000 bytes, past int's range. A negative count becomes a huge ulong, which
            // reports no space. Free space must be strictly greater.
            ulong freeSpace = (ulong)((long)NINEMB * numberOfImage);
            return (FreeBytesAvailable > freeSpace);
        }      

        /// <summary>
        /// Gets the current date time.
        /// </summary>
        /// <returns></returns>
        public static string GetCurrentFormattedDateTime()
        {
            // Local time, precise to the minute, with a 24-hour clock and no seconds.
            return DateTime.Now.ToString(DATE_FORMAT);            
        }  

        /// <summary>
        /// Convert object type to a byte array.
        /// </summary>        
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        private static byte[] ObjectToByteArray(object obj)
        {
            // Null input gives null, not an empty array. ByteArrayToObject reverses this
            // conversion.
            if (obj == null)
            {
                return null;
            }
            
            // Serialize throws unless every object in the graph is serializable.
            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            bf.Serialize(ms, obj);
            return ms.ToArray();
        }

        /// <summary>
        /// Convert byte array to object type.
        /// </summary>        
        /// <param name="arrBytes">Byte array</param>
        /// <returns></returns>
        public static object ByteArrayToObject(byte[] arrBytes)
        {
            if (arrBytes == null)
            {
                return null;
            }

            MemoryStream memStream = new MemoryStream();
            BinaryFormatter binForm = new BinaryFormatter();
            memStream.Write(arrBytes, 0, arrBytes.Length);
            memStream.Seek(0, SeekOrigin.Begin);
            return binForm.Deserialize(memStream);
        }        

        /// <summary>
        /// Save the IImage to the specified file folder, and compresses it if the boolean value
        /// is set to true. It returns the filename of the saved image.
        /// <param name="iImage">IImage to save</param>
        /// <param name="fileName">The filen ame of the image</param>
        /// <param name="compressed">True if we want to compress the image</param>
        /// </summary>
        /// <returns></returns>
        public static string SaveImage(IImage img, string fileName, string folder, string imgFormat, bool compressed)
        {            
            // A null image returns null before any folder is created or any message is shown.
            if( img == null)
            {
                return null;
            }
            
            string shortName = null;
            // Any exception, including one from a null fileName or imgFormat, is shown in a
            // message box and the method returns null.
            try
            {
                // The suffix test is case-sensitive. The else branch strips exactly four
                // characters, which matches imgFormat only when it is four characters long, like
                // ".tif". shortName is the base for numbered names.
                if (!fileName.EndsWith(imgFormat))
                {
                    shortName = fileName;
                    fileName = fileName + imgFormat;
                }
                else
                {
                    shortName = fileName.Substring(0, fileName.Length - 4);
                }

                // A null or blank folder leaves fileName relative to the current directory.
                if (folder != null && folder.Trim().Length > 0)
                {                    
                    //make sure the directory exists
                    if (!Directory.Exists(folder))
                    {
                        // The directory is created before the space check, so a failed check can
                        // still leave a new, empty folder.
                        Directory.CreateDirectory(folder);
                    }

                    // Either separator is accepted, so no second separator is added to a folder
                    // that already ends in one.
                    if (!folder.EndsWith("\\") && !folder.EndsWith("/"))
                    {
                        folder = folder + "\\";
                    }
                    fileName = folder + fileName;
                }

                // The check uses the full path, so the drive comes from folder when one is given.
                if (!spaceAvailable(fileName, 1))
                {
                    MessageBox.Show("Not enough space for image storage, delete previously saved images and continue");                   
                    return null;
                }

                // The directory exists now so save the image and metadata to the
                // file system
                if (!File.Exists(fileName))
                {                    
                    SaveImageFile(img, fileName, imgFormat, compressed);
                }
                else
                {
                    // Finds the first unused numbered name. With "a.tif" taken it tries "a_1.tif",
                    // then "a_2.tif", and so on, each inside the same folder.
                    int i = 0;
                    do
                    {
                        i++;
                        fileName = shortName + "_" + i + imgFormat;

                        if (folder != null)
                        {
                            fileName = folder + fileName;
                        }
                    }
                    while (File.Exists(fileName));
                    SaveImageFile(img, fileName, imgFormat, compressed);
                }
                // Returns the path actually written, which may carry a number the caller did not
                // ask for.
                return fileName;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Applies the same naming, folder, space and numbering rules as the IImage overload.
        /// ".jpg" goes through SaveImageAsJPEG. For other formats, saveOriginal picks the document
        /// bitmap over the IImage pixels.
        /// </summary>
        public static string SaveImage(ImageViewModel document, string strFileName, string strFilePath, string strImgFormat, bool bCompressed, bool saveOriginal)
        {
            if (document == null)
            {
                return null;
            }

            /*
             * Save the file.
             * 
             * 1. Does the file name have a .tif extension already?
             *      Yes. Remove it so we have just the top-level file name.
             *      No. Add one.
             * 
             * 2. Does the file path end in a \ or /?
             *      No. Add one.
             * 
             * 3. Prepend the file path to the configured image folder path.
             */
            string strShortName = null;
            try
            {

                if (!strFileName.EndsWith(strImgFormat))
                {
                    strShortName = strFileName;
                    strFileName = strFileName + strImgFormat;
                }
                else
                {
                    strShortName = strFileName.Substring(0, strFileName.Length - 4);
                }

                if (strFilePath != null && strFilePath.Trim().Length > 0)
                {
                    //make sure the directory exists
                    if (!Directory.Exists(strFilePath))
                    {
                        Directory.CreateDirectory(strFilePath);
                    }

                    if (!strFilePath.EndsWith("\\") && !strFilePath.EndsWith("/"))
                    {
                        strFilePath = strFilePath + "\\";
                    }
                    strFileName = strFilePath + strFileName;
                }

                if (!spaceAvailable(strFileName, 1))
                {
                    /* pop up a dialog to notify the customer*/
                    MessageBox.Show("Not enough disk space the save the image");
                    return null;
                }

                // The directory exists now so save the image and metadata to the
                // file system
                if (strImgFormat == ".jpg" && !File.Exists(strFileName))
                {
                    SaveImageAsJPEG(document, strFileName);
                }
                else if (!File.Exists(strFileName))
                {
                    if (saveOriginal)
                    {
                        SaveImageFile(document.iImage, document.BitmapImage, strFileName, strImgFormat, bCompressed);
                    }
                    else
                    {
                        SaveImageFile(document.iImage, strFileName, strImgFormat, bCompressed);
                    }                    
                }
                else
                {
                    int i = 0;
                    do
                    {
                        i++;
                        strFileName = strShortName + "_" + i + strImgFormat;

                        if (strFilePath != null)
                        {
                            strFileName = strFilePath + strFileName;
                        }
                    }
                    while (File.Exists(strFileName));

                    // A numbered name gets the same three-way choice of writer as the original
                    // name.
                    if (strImgFormat == ".jpg")
                    {
                        SaveImageAsJPEG(document, strFileName);
                    }
                    else if (saveOriginal)
                    {
                        SaveImageFile(document.iImage, document.BitmapImage, strFileName, strImgFormat, bCompressed);
                    }
                    else
                    {
                        SaveImageFile(document.iImage, strFileName, strImgFormat, bCompressed);
                    }
                }

                return strFileName;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }      
        
        /// <summary>
        /// Converts the string message to byte data using UTF8.
        /// </summary>
        /// <param name="str">The String to be converted.</param>
        /// <returns>array of byte that is a result of conversion.</returns>
        public static byte[] StrToByteArray(string str)
        {

            // GetBytes emits no byte order mark. A null string throws ArgumentNullException.
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            return encoding.GetBytes(str);
        }

        /// <summary>
        /// Writes the pixels first, then the serialized metadata, both to fileName. The acquire
        /// state's AutoContrast and SaturationEnabled overwrite whatever the existing metadata
        /// held.
        /// </summary>
        private static void SaveImageFile(IImage img, string fileName, string imgFormat, bool compressed)
        {
            IImageWriter writer = new ImageWriter();            

            writer.Save(img, fileName, compressed);
            // img.Data must be an ImageData, or the cast throws InvalidCastException.
            ImageData data = (ImageData)(img.Data);
            AcquireState state = data.Info.AcquireState;

            SELVEZAImageMetadata meta = null;

            if (img.ImageMetadata != null)
            {
                meta = img.ImageMetadata;
            }
            else
            {
                meta = new SELVEZAImageMetadata();
            }
            meta.AutoContrast = state.AutoContrast;
            meta.SaturationEnabled = state.SaturationEnabled;
            byte[] binMetadata = ObjectToByteArray(meta);
            writer.SaveMetaData(fileName, binMetadata, imgFormat, compressed);
        }

        private static void SaveImageFile(IImage img, Bitmap bitmap, string fileName, string imgFormat, bool compressed)
        {
            IImageWriter writer = new ImageWriter();

            // Trouble is that the file to save may have no pixel data in it. The
            // image was loaded from TIFF metadata and the TIFF file on the disk that
            // the metadata belonged to may or may not have graphics data yet, depending
            // on how far along the image acquire process is.

            // A workaround is to take the bit map in this document and save that to
            // the file system.
            writer.SaveBitmapAsTiff(bitmap, fileName, compressed);

            // Need to save the metadata too, but only the metadata that we
            // are supposed to - don't double count offset size or
            // double count the binary metadata size etc.
            ImageData data = (ImageData)(img.Data);
            AcquireState state = data.Info.AcquireState;

            SELVEZAImageMetadata meta = null;

            // The following logic checks the image meta and if exists, use it.
            // Otherwise create a new one.
            if (img.ImageMetadata != null)
            {
                meta = img.ImageMetadata;
            }
            else
            {
                meta = new SELVEZAImageMetadata();
            }
            meta.AutoContrast = state.AutoContrast;
            meta.SaturationEnabled = state.SaturationEnabled;
            byte[] binMetadata = ObjectToByteArray(meta);
            writer.SaveMetaData(fileName, binMetadata, imgFormat, compressed);
        }
        
        private static void SaveImageAsJPEG(ImageViewModel document, string strFileName)
        {
            IImageWriter writer = new ImageWriter();

            IImage iImage = document.iImage;
            Image theImage = document.BitmapImage;
            // Sets 300 DPI on the document's own bitmap, so the new resolution stays on it after
            // the save.
            theImage.SetResolution(300, 300);

            writer.Save(theImage, strFileName, false);
            // The document's image takes the saved path as its file name before the metadata is
            // written.
            document.iImage.FileName = strFileName;
            
            // Need to save the metadata too, but only the metadata that we
            // are supposed to - don't double count offset size or
            // double count the binary metadata size etc.
            ImageData data = (ImageData)(iImage.Data);
            AcquireState state = data.Info.AcquireState;
            SELVEZAImageMetadata meta = null;

            // The following logic checks the image meta and if exists, use it.
            // Otherwise create a new one.
            if (iImage.ImageMetadata != null)
            {
                meta = iImage.ImageMetadata;
            }
            else
            {
                meta = new SELVEZAImageMetadata();
            }
            meta.AutoContrast = state.AutoContrast;
            meta.SaturationEnabled = state.SaturationEnabled;
            byte[] binMetadata = ObjectToByteArray(meta);
            // Metadata for this path is always written as ".jpg" and uncompressed, whatever the
            // caller asked for.
            string imgFormat = ".jpg";
            writer.SaveMetaData(strFileName, binMetadata, imgFormat, false);
        }

        /// <summary>
        /// Gets the first removable disk for import or export use.
        /// </summary>
        /// <returns></returns>
        public static string GetFirstRemovableDisk()
        {
            // Returns the root name, such as "E:\", of the first removable drive in enumeration
            // order, or null if there is none.
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            foreach (DriveInfo d in allDrives)
            {
                if (d.DriveType == DriveType.Removable)
                {
                    return d.Name;
                }
            }
            return null;
        }

        public static void ExportFolder(string sourceFolder, string targetFolder)
        {
            // Copies top-level files only. Subfolders are not copied.
            CopyAllFiles(sourceFolder, targetFolder, false);
        }

        public static void CopyAllFiles(string sourceDirectory, string targetDirectory, bool recursive)
        {
            if (sourceDirectory == null)
            {
                throw new ArgumentNullException("sourceDirectory");
            }

            if (targetDirectory == null)
            {
                throw new ArgumentNullException("targetDirectory");
            }

            CopyAllFiles(new DirectoryInfo(sourceDirectory), new DirectoryInfo(targetDirectory), recursive);
        }

        public static void CopyAllFiles(DirectoryInfo source, DirectoryInfo target, bool recursive)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            if (!source.Exists)
            {
                throw new DirectoryNotFoundException("Source directory not found: " + source.FullName);
            }

            if (!target.Exists)
            {
                target.Create();
            }

            //Copying all files in the current directory
            foreach (FileInfo file in source.GetFiles())
            {
                // Skips any name containing ".gif" anywhere, case-sensitively. "a.gif.bak" is
                // skipped, while "a.GIF" is copied.
                if(!file.Name.Contains(".gif"))
                {
                    // Files that already exist in the target are overwritten.
                    file.CopyTo(Path.Combine(target.FullName, file.Name), true);
                }
            }

            if (!recursive)
            {
                return;
            }

            //Copying all files in subdirectories
            foreach (DirectoryInfo subdir in source.GetDirectories())
            {
                // Each subdirectory is mirrored under the target, and the recursive call creates
                // it when missing.
                CopyAllFiles(subdir, new DirectoryInfo(Path.Combine(target.FullName, subdir.Name)), recursive);
            }
        }

        public static int ConvertHexToInt(string hexNumber)
        {
            string temp = hexNumber;
            // Drops everything up to and including the first "0x", because AllowHexSpecifier does
            // not accept the prefix. "0x1F" and "1F" both give 31, while "0X1F" fails to parse.
            // "FFFFFFFF" gives -1.
            int index = temp.IndexOf("0x");
            if (index > -1)
            {
                temp = temp.Substring(index + 2, temp.Length - index - 2);
            }
            return int.Parse(temp,
                System.Globalization.NumberStyles.AllowHexSpecifier);     
        }

        public static string ConvertIntToHex(int value)
        {
            // Upper-case digits with no prefix or padding. Negative values come out in two's
            // complement, so -1 gives "FFFFFFFF".
            return value.ToString("X");
        }

        public static string RemoveHexPrefix(string hexNumber)
        {
            string temp = hexNumber;
            int index = temp.IndexOf("0x");
            if (index > -1)
            {
                return temp.Substring(index + 2, temp.Length - index - 2);
            }
            return temp;
        }

        /// <summary>
        /// Converts the integer which is the timing in seconds to the format of
        /// 27:3:5h (hours, minutes, seconds, marked with the unit of the first field shown).
        /// </summary>
        /// <param name="timeInSeconds">time in seconds</param>
        /// <returns></returns>
        public static string ParseTimeInSeconds(int timeInSeconds)
        {
            // 3725 gives "1:2:5h", 125 gives "2:5m", 5 gives "5s", 3600 gives "1:0:0h" and 0 gives
            // an empty string.
            string symbol = "";
            string result = "";
            TimeSpan ts = TimeSpan.FromSeconds(timeInSeconds);
            // Adding to DateTime.MinValue lets the "m" and "s" formats give the minute and second
            // parts without padding. Hours come from TotalHours, so 90000 gives "25:0:0h".
            // Negative input throws, since it would fall before DateTime.MinValue.
            DateTime time = DateTime.MinValue.Add(ts);

            string dateTime = (int)ts.TotalHours + time.ToString(":m:s");
            int lastIndex = dateTime.IndexOf(":");

            string hours = dateTime.Substring(0, lastIndex);
            // Leading zero fields are dropped, but every field after the first one shown is kept.
            // The unit letter names only that first field.
            if(hours != "0")
            {
                result = result + hours + ":";
                symbol = "h";
            }

            int nextLastIndex = dateTime.IndexOf(":", lastIndex + 1);
            string minutes = dateTime.Substring(lastIndex + 1, nextLastIndex - lastIndex - 1);
            if(minutes != "0" || result != "")
            {
                result = result + minutes + ":";
                if(symbol == null || symbol == "")
                {
                    symbol = "m";
                }
            }

            string seconds = dateTime.Substring(nextLastIndex + 1, dateTime.Length - nextLastIndex - 1);
            if(seconds != "0" || result != "")
            {
                result = result + seconds + ":";
                if (symbol == null || symbol == "")
                {
                    symbol = "s";
                }
            }

            if(result == null || result == "")
            {
                return result;
            }
            // Swaps the trailing colon for the unit letter.
            result = result.Substring(0, result.Length - 1) + symbol;
            return result;
        }

        /// <summary>
        /// Converts the integer which is the timing in MILLI seconds to the format of
        /// 1h 3m 10.06s.
        /// </summary>
        /// <param name="timeInMilliSeconds">time in MILLI seconds</param>
        /// <returns></returns>
        public static string ParseTimeInMilliSeconds(int timeInMilliSeconds)
        {            
            TimeSpan ts = TimeSpan.FromMilliseconds(timeInMilliSeconds);
            DateTime time = DateTime.MinValue.Add(ts);
            
            // "fff" keeps three digits, so the fourth field is the exact millisecond count.
            // 3723060 gives "1h2m3s60ms", 60000 gives "1m" and 0 gives an empty string.
            string dateTime = (int)ts.TotalHours + time.ToString(":m:s:fff");
            string[] times = dateTime.Split(':');

            int hours = Convert.ToInt32(times[0]);
            int minutes = Convert.ToInt32(times[1]);
            int seconds = Convert.ToInt32(times[2]);
            int ms = Convert.ToInt32(times[3]);     

            string result = "";
            if(hours > 0)
            {
                result = result + hours + "h";               
            }

            if(minutes > 0)
            {
                result = result + minutes + "m";
            }

            if(seconds > 0)
            {
                result = result + seconds + "s";
            }

            if(ms > 0)
            {
                result = result + ms + "ms";
            }

            return result;
        }

        /// <summary>
        /// short version of ParseTimeInMilliSeconds
        /// </summary>
        /// <param name="timeInMilliSeconds"></param>
        /// <returns></returns>
        public static string ParseTimeInMilliSecondsShortDisplay(int timeInMilliSeconds)
        {
            string symbol = "";
            string result = "";
            TimeSpan ts = TimeSpan.FromMilliseconds(timeInMilliSeconds);
            DateTime time = DateTime.MinValue.Add(ts);

            // 3723060 gives "1:2:3.060h", 1500 gives "1.500s" and 2000 gives "2s".
            string dateTime = (int)ts.TotalHours + time.ToString(":m:s:fff");
            string[] times = dateTime.Split(':');
            if (times[0] != "0")
            {
                result = result + times[0] + ":";
                symbol = "h";
            }
            if (times[1] != "0" || result != "")
            {
                result = result + times[1] + ":";
                if (symbol == null || symbol == "")
                {
                    symbol = "m";
                }
            }
            if (times[2] != "0" || result != "")
            {
                result = result + times[2] + ".";
                if (symbol == null || symbol == "")
                {
                    symbol = "s";
                }
            }
            // Milliseconds keep three digits with leading zeros and appear whenever non-zero, even
            // when every earlier field is hidden. 250 gives "250ms".
            if (times[3] != "000")
            {
                result = result + times[3] + ".";
                if (symbol == null || symbol == "")
                {
                    symbol = "ms";
                }
            }

            if (result == "")
            {
                return result;
            }
            
            result = result.Substring(0, result.Length - 1) + symbol;
            return result;
        }

        public static string PaddingString(string step, int size)
        {
            string temp = "";

            // Left-pads with zeros up to size, so ("7", 3) gives "007". Longer strings are
            // returned unchanged, not cut. A null step throws.
            if (step.Length < size)
            {
                for (int i = 0; i < size - step.Length; i++)
                {
                    temp += "0";
                }
                step = temp + step;
            }
            return step;
        }

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Converts from Bitmap (Drawingdiagnostics) to BitmapImage (WPF).
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static System.Windows.Media.Imaging.BitmapSource Bitmap2BitmapImage(Bitmap source)
        {
            try
            {
                // GetHbitmap creates a GDI bitmap that the caller owns. DeleteObject frees it
                // after WPF has copied the pixels, so the handle is released before the method
                // returns.
                IntPtr ip = source.GetHbitmap();
                BitmapSource bitmapSource =
                   System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                        ip,
                        IntPtr.Zero,
                        System.Windows.Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions()
                    );                                    

                DeleteObject(ip);
                // Freezing makes the result usable from threads other than the one that created
                // it.
                bitmapSource.Freeze();

                return bitmapSource;                
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }       

        public static System.Windows.Media.Imaging.BitmapImage OldBitmap2BitmapImage(Bitmap bitmap)
        {
            if (bitmap == null)
            {
                return null;
            }
            
            using (MemoryStream stream = new MemoryStream())
            {                
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
                // Rewinds after writing so the decoder reads from the start.
                stream.Position = 0;
                result = null;
                result = new BitmapImage();
                result.BeginInit();
                // OnLoad decodes the whole stream inside EndInit, which is what allows the stream
                // to be disposed before the image is used.
                result.CacheOption = BitmapCacheOption.OnLoad;
                result.StreamSource = stream;
                result.EndInit();
                result.Freeze();

                //Closing the stream to release the file
                stream.Close();
                stream.Dispose();

                return result;
            }       
        }  

        /// <summary>
        /// !!!!WARNING!!!!! We never tested this piece of code - may or may not cause memory leak!!!
        /// Convert from 'BitmapSource' (the old UI level image class) to BitmapImage, so the resultant class can be bound and displayed
        /// properly in WPF UI.
        /// </summary>
        /// <param name="bitmapSource">BitmapSource</param>
        /// <returns>BitmapImage</returns>
        public static BitmapImage BitmapSource2BitmapImage(System.Windows.Media.Imaging.BitmapSource bitmapSource)
        {            
            // Re-encodes through JPEG, which is lossy, so pixel values can change. The BitmapImage
            // reads from its own copy of the bytes, so closing tempStream does not affect it.
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();               
            MemoryStream tempStream = new MemoryStream();
            BitmapImage bitmapImage = new BitmapImage();            
            
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));            
            encoder.Save(tempStream);

            bitmapImage.BeginInit();
            bitmapImage.StreamSource = new MemoryStream(tempStream.ToArray());            
            bitmapImage.EndInit();            

            tempStream.Close();
            
            return bitmapImage;
        }

        /// <summary>
        /// Convert from an instance of 'BitmapImage' to instance of 'Bitmap'
        /// Bitmap is what is used in SELVEZA's codes for saving, etc. In more recent implementation,
        /// things under UI (like BitmapImage) is replaced by WPF datatypes like 'BitmapSource'; so this logic 
        /// is NOT needed there - but this is needed somewhere else (e.g. when we want to save image, we need the input image to be 
        /// a Bitmap, etc.).
        /// </summary>
        /// <param name="bitmapImage">BitmapImage</param>
        /// <returns>Bitmap</returns>
        public static Bitmap BitmapImage2Bitmap(BitmapImage bitmapImage)
        {
            //convert from bitmapImage to bitmap
            using (MemoryStream outStream = new MemoryStream())
            {
                BitmapEncoder enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapImage));
                enc.Save(outStream);
                // GDI+ needs a Bitmap's source stream open for the bitmap's lifetime, so a copy is
                // returned before the using block disposes the stream.
                Bitmap bitmap = new System.Drawing.Bitmap(outStream);
                return new System.Drawing.Bitmap(bitmap);
            }
        }

        /// <summary>
        /// Generate instance of IImage from a picture (BitmapSource)
        /// Input: _iImage: IImage: the current image
        /// (startX, startY, width, height) : the region from which the image will be generated. 
        /// </summary>
        /// <param name="_iImage"></param>
        /// <param name="startX"></param>
        /// <param name="startY"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static IImage GenIImageFromBitmapSource(IImage _iImage, int startX, int startY, int width, int height)
        {           
            IImage newImage = null;

            ImageData data = (ImageData)(_iImage.Data);                        
            System.Drawing.Size size = new System.Drawing.Size( _iImage.Width, _iImage.Height);

            // Both flags are passed as false whatever the source image's acquire state holds.
            bool autoContrast = false;
            bool saturationEnabled = false;

            // The vertical origin is flipped, so startY counts from the bottom. With image height
            // 1000, startY 100 and crop height 200, the crop starts at row 700.
            Rectangle crop = new Rectangle(startX, _iImage.Height - startY - height, width, height);
            
            try
            {
                ImageReader reader = new ImageReader();                

                // data.Scan0 is described as 16-bit grayscale at the full source size, and only
                // the crop rectangle is taken from it.
                newImage = reader.CreateImageFromBuffer(
                   size,
                   16,
                   ImageKind.IK_GRAYSCALE,
                   crop,
                   autoContrast,
                   saturationEnabled,
                   data.Scan0);                              

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }

            // Sets the maximum to the full 16-bit range, whatever the pixels actually hold.
            newImage.Data.MaxValue = 0xFFFF;             

            return newImage;
        }        

        /// <summary>
        /// Determine the correct image for the given file name.
        /// </summary>
        /// <param name="strFileName"></param>
        /// <returns></returns>
        public static System.Drawing.Imaging.ImageFormat DetermineImageFormat(string strFileName)
        {
            FileInfo fileInfo = new FileInfo(strFileName);
            string strExtension = fileInfo.Extension;
            // Matching is case-insensitive, but only these four extensions are recognised.
            // ".jpeg", ".tiff" and ".png" give null.
            strExtension = strExtension.ToUpper();

            switch (strExtension)
            {
                case ".BMP":
                    return ImageFormat.Bmp;
                case ".GIF":
                    return ImageFormat.Gif;
                case ".JPG":
                    return ImageFormat.Jpeg;
                case ".TIF":
                    return ImageFormat.Tiff;
            }

            return null;
        }

        public static byte[] readMetadata(string filename)
        {
            ImageFormat imageFormat = DetermineImageFormat(filename);
            BitmapSource bitmapSource = BitmapFrame.Create(new Uri(filename));
            BitmapMetadata bitmapMetadata = (BitmapMetadata)bitmapSource.Metadata;

            // The same tag number is read from the TIFF IFD or from the JPEG EXIF block, and other
            // formats give null. A missing tag yields null. A value of another type makes the cast
            // throw.
            if (imageFormat == ImageFormat.Tiff)
            {
                return (byte[])bitmapMetadata.GetQuery("/ifd/{ushort=40092}");
            }
            else if (imageFormat == ImageFormat.Jpeg)
            {
                return (byte[])bitmapMetadata.GetQuery("/app1/ifd/exif:{uint=40092}");
            }

            return null;
        }

        /// <summary>
        /// Covert the image returned by SBIG
        /// </summary>
        /// <param name="imageData"></param>
        /// <param name="imageHeight"></param>
        /// <param name="imageWidth"></param>
        /// <returns>ret is an IImage</returns>
        public static IImage SBIGImage2IImage(ushort[] imageData, int imageHeight, int imageWidth)
        {
            IImage newImage = null;

            unsafe
            {
                // The array is pinned only inside this block, and the reader receives its address
                // while it is pinned. An empty or null array pins to a null pointer.
                fixed (ushort* imagePixels = imageData)
                {
                    // Size takes imageHeight as its width and imageWidth as its height, so the
                    // argument order matters here.
                    System.Drawing.Size size = new System.Drawing.Size(imageHeight, imageWidth);

                    bool autoContrast = false;
                    // Saturation is enabled here, unlike in GenIImageFromBitmapSource.
                    bool saturationEnabled = true;

                    Rectangle crop = new Rectangle(0, 0, size.Width, size.Height);

                    try
                    {
                        ImageReader reader = new ImageReader();
                        newImage = reader.CreateImageFromUshortBuffer(
                           size,
                           16,
                           ImageKind.IK_GRAYSCALE,
                           crop,
                           autoContrast,
                           saturationEnabled,
                           (IntPtr)imagePixels);

                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                        return null;
                    }

                }

            }
            
            newImage.Data.MaxValue = 0xFFFF;            

            return newImage;
        }

        /// <summary>
        /// Returns the private memory size of the current process, or 0 if it cannot be read.
        /// </summary>
        /// <returns>the private memory size in bytes</returns>
        public static long GetMemoryInfo()
        {
            try
            {
                DriveInfo[] allDrives = DriveInfo.GetDrives();

                System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess();
                // Reports this process's private bytes, not free system memory. Any failure
                // returns 0.
                return p.PrivateMemorySize64;
            }
            catch
            { }
            return 0;
        }
    }
}
