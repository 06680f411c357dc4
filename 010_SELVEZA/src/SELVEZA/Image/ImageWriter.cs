/*
 * Writes images to disk and adds metadata to files already written. Save sends an IImage through
 * FreeImage, first reversing channel order for 48-bit data through ConvertData, and writes only
 * when the target extension is .tif; the Bitmap overloads use GDI+ for TIFF or for quality-100
 * JPEG. SaveMeta and SaveMetaData then reopen the existing file, decode its first frame with WPF,
 * attach tags through BitmapMetadata queries, encode to a temporary file and copy it over the
 * original, so the image must exist before they are called. JPEG files are instead rewritten by
 * AddMetadataToJpeg from an in-memory copy.
 */
using System;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace SELVEZA.Image
{
    //Class for saving an image to file using ImageWriters (e.g. FreeImageNDotNet)
    public class ImageWriter : IImageWriter
    {
        #region IImageWriter Members

        //Method for saving image object 
        public bool Save(IImage theImage, string strFileName, bool bCompressed)
        {
            // Starts as the caller's image and is replaced by the clone ConvertData returns only
            // when the input is 48-bit.
            IImage imgWrite = theImage;

            try
            {
                //Handle 48 bit/16bit/pixel images
                if (theImage.BitsPerPixel == 48)
                {
                    // ConvertData swaps the first and third 16-bit sample of every pixel in a
                    // clone.
                    imgWrite = ConvertData(theImage);
                }
                
                //Only TIFF files are written
                if (System.IO.Path.GetExtension(strFileName).ToLower() == ".tif")
                {
                    // The extension must be ".tif" after lowercasing, so ".tiff" and every other
                    // extension fall through to false with nothing written; Data must be an
                    // ImageData or this access fails and surfaces as the Exception below.
                    FreeImageAPI.FreeImageBitmap imgTiff = (imgWrite.Data as ImageData).FIBitmap;
                    
                    // The flag selects LZW compression or none for the FreeImage TIFF writer.
                    if (bCompressed)
                        imgTiff.Save(strFileName, FreeImageAPI.FREE_IMAGE_FORMAT.FIF_TIFF, FreeImageAPI.FREE_IMAGE_SAVE_FLAGS.TIFF_LZW);
                    else
                        imgTiff.Save(strFileName, FreeImageAPI.FREE_IMAGE_FORMAT.FIF_TIFF, FreeImageAPI.FREE_IMAGE_SAVE_FLAGS.TIFF_NONE);
                    
                    // FileName is set on the caller's image, not the converted clone, so the
                    // caller's object records where it was saved.
                    theImage.FileName = strFileName;
                    return true;
                }
                return false;
            }
            catch (System.Exception exp)
            {
                // Any failure is rethrown as a plain Exception carrying only the message, so the
                // original exception type and stack trace are not kept.
                throw new Exception(exp.Message);
            }
        }

        //Method for saving TIFF image 
        public bool SaveBitmapAsTiff(Bitmap bmpImage, string strFileName, bool bCompressed)
        {
            try
            {
                // Same ".tif" rule as Save: any other extension returns false and no file is
                // touched.
                if (System.IO.Path.GetExtension(strFileName).ToLower() == ".tif")
                {
                    bmpImage.Save(strFileName, ImageFormat.Tiff);
                    return true;
                }
                return false;
            }
            catch (System.Exception exp)
            {
                throw new Exception(exp.Message);
            }
        }

        public bool Save(Bitmap bmpImage, string strFileName,bool compressed=false)
        {
            // Always writes JPEG at quality 100 through SaveJPG100, whatever extension strFileName
            // has, and returns true; failures surface as exceptions.
            bmpImage.SaveJPG100(strFileName);
            return true;
        }
        //Save Meta Information (Acquire State) to Image e.g. TIFF
        public bool SaveMeta(AcquireState acquirestate, string strFileName)
        {
            string imgDirectory = Path.GetDirectoryName(strFileName);
            string tifDirectory = System.IO.Path.GetDirectoryName(imgDirectory);
            string imgFile = Path.GetFileNameWithoutExtension(strFileName);
            string tiffPath = tifDirectory + "\\" + imgFile + ".tif";

            #region CALCULATE META DATA PROPERTIES

            #region Exposure Mode

            string exif_Exposuremode = acquirestate.ExposureMode;

            #endregion

            #region Exposure Time

            string exif_ExposureTime = acquirestate.ExposureTimeText;

            #endregion

            #region Image name & description

            string exif_iptc_ImageName = acquirestate.ImageName;

            #endregion

            #region Software

            string exif_software = "SELVEZA";

            #endregion

            #region HostComputer

            // Binning text is the Bin value followed by " binning", e.g. "2 binning" when Bin is
            // 2.
            string exif_hostcomputer = acquirestate.Sensitivity.Bin + " binning";

            #endregion

            #endregion

            #region SAVE HEADER

            // FileMode.Open without an access argument opens read/write and requires the file to
            // exist; the stream stays open because the decoder reads from it.
            using (System.IO.FileStream fsTiff = new System.IO.FileStream(strFileName, System.IO.FileMode.Open))
            {
                // Create a BitmapMetadata instance to use as Bitamp encoder
                System.Windows.Media.Imaging.BitmapMetadata encoderMetadata = new System.Windows.Media.Imaging.BitmapMetadata("tiff");

                // Exif data properties
                encoderMetadata.SetQuery("/ifd/{ushort=40092}", System.Text.Encoding.Unicode.GetBytes(exif_Exposuremode.ToCharArray()));
                // Text fields are stored as UTF-16 byte arrays through Encoding.Unicode, while the
                // fixed notice and the binning text are passed as strings.
                encoderMetadata.SetQuery("/ifd/{ushort=33434}", System.Text.Encoding.Unicode.GetBytes(exif_ExposureTime.ToCharArray()));
                // The acquisition time goes into the exif sub-directory rather than the top-level
                // IFD and is passed as is.
                encoderMetadata.SetQuery("/ifd/exif/{uint=36867}", acquirestate.AcquisitionTime);

                encoderMetadata.SetQuery("/ifd/{ushort=40091}", System.Text.Encoding.Unicode.GetBytes(exif_iptc_ImageName.ToCharArray()));
                encoderMetadata.SetQuery("/ifd/{ushort=40093}", System.Text.Encoding.Unicode.GetBytes(exif_software.ToCharArray()));
                encoderMetadata.SetQuery("/ifd/{ushort=33432}", "Copyright 2011 ElleVel");
                encoderMetadata.SetQuery("/ifd/{ushort=37500}", exif_hostcomputer);

                // Create a Tiff codec for use as decoder
                System.Windows.Media.Imaging.TiffBitmapDecoder tiffBitmapDecoder = new System.Windows.Media.Imaging.TiffBitmapDecoder(fsTiff, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.Default);

                // Insert information from encoder and decoder in a bitmap frame
                System.Windows.Media.Imaging.BitmapFrame bitmapFrame = System.Windows.Media.Imaging.BitmapFrame.Create(tiffBitmapDecoder.Frames[0], null, encoderMetadata, tiffBitmapDecoder.ColorContexts);

                // Create a Tiff Encoder and add updated image to it.
                System.Windows.Media.Imaging.TiffBitmapEncoder tiffBitmapEncoder = new System.Windows.Media.Imaging.TiffBitmapEncoder();
                // Only frame 0 is re-encoded, and it carries just the metadata built above, so any
                // further pages of a multi-page TIFF are not written back.
                tiffBitmapEncoder.Frames.Add(bitmapFrame);

                // Save image back to file
                string tempfile = Path.GetTempFileName();
                // Encoding goes to a temporary file because the source file is still open for
                // decoding.
                using (System.IO.FileStream fsEncoder = new System.IO.FileStream(tempfile, System.IO.FileMode.Create))
                {
                    tiffBitmapEncoder.Save(fsEncoder);
                }

                // The source stream must be closed before File.Copy overwrites the same path, or
                // the copy would hit the still-open handle.
                fsTiff.Close();
                File.Copy(tempfile, strFileName, true);
                File.Delete(tempfile);
            }

            // Returns true whenever it gets this far; every failure above throws instead.
            return true;

            #endregion
        }

        #endregion

        #region save metadata on already created image

        public bool SaveMetaData(string strFileName, byte[] metadata, string imgFormat, bool compressed)
        {
            // Only the exact lowercase ".jpg" takes the JPEG path; ".JPG", ".jpeg" and any other
            // value are handled as TIFF.
            if (imgFormat == ".jpg")
            {
                AddMetadataToJpeg(strFileName, metadata);
                return true;
            }

            // The file must already exist, and it stays open while the decoder reads the first
            // frame.
            using (System.IO.FileStream fsTiff = new System.IO.FileStream(strFileName, System.IO.FileMode.Open))
            {
                // Create a BitmapMetadata instance to use as Bitamp encoder
                System.Windows.Media.Imaging.BitmapMetadata encoderMetadata = new System.Windows.Media.Imaging.BitmapMetadata("tiff");

                // Exif data properties
                encoderMetadata.SetQuery("/ifd/{ushort=40092}", metadata);

                // Create a Tiff codec for use as decoder
                System.Windows.Media.Imaging.TiffBitmapDecoder tiffBitmapDecoder = new System.Windows.Media.Imaging.TiffBitmapDecoder(fsTiff, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.Default);

                // Insert information from encoder and decoder in a bitmap frame
                System.Windows.Media.Imaging.BitmapFrame bitmapFrame = System.Windows.Media.Imaging.BitmapFrame.Create(tiffBitmapDecoder.Frames[0], null, encoderMetadata, tiffBitmapDecoder.ColorContexts);

                // Create a Tiff Encoder and add updated image to it.
                System.Windows.Media.Imaging.TiffBitmapEncoder tiffBitmapEncoder = new System.Windows.Media.Imaging.TiffBitmapEncoder();
                // As in SaveMeta, only the first frame is written back, and it carries only the
                // metadata built here.
                tiffBitmapEncoder.Frames.Add(bitmapFrame);

                // Save image back to file
                string tempfile = Path.GetTempFileName();
                using (Stream stream = File.Open(tempfile, FileMode.Create, FileAccess.ReadWrite))
                {
                    // The compression option is applied on re-encoding, so this call also decides
                    // whether the rewritten TIFF is LZW-compressed.
                    if (compressed)
                        tiffBitmapEncoder.Compression = TiffCompressOption.Lzw;
                    else
                        tiffBitmapEncoder.Compression = TiffCompressOption.None;

                    tiffBitmapEncoder.Save(stream);

                    // Both streams are closed before File.Copy replaces the original; the
                    // surrounding using blocks dispose them again, which FileStream allows.
                    fsTiff.Close();
                    fsTiff.Dispose();

                    stream.Close();
                    stream.Dispose();

                    // The temporary file replaces the original and is then deleted.
                    File.Copy(tempfile, strFileName, true);
                    File.Delete(tempfile);

                   
                }
            }

            return true;
        }

        private  void AddMetadataToJpeg(string imageFilePath,
                                          byte[] comments)
        {

            BitmapDecoder decoder = null;
            BitmapFrame frame = null;

            FileInfo fi = new FileInfo(imageFilePath);

               

            // A missing file returns silently with nothing written.
            if (File.Exists(imageFilePath))
            {
                // The frame stays backed by the file's encoded bytes, so the encoder below copies
                // the JPEG data instead of compressing decoded pixels again.
                decoder = new JpegBitmapDecoder(new MemoryStream(File.ReadAllBytes(imageFilePath)), BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);

                // Only the first frame is used, matching the single frame a JPEG holds.
                frame = decoder.Frames[0];

                if (frame != null)
                {
                    // Metadata from a decoded frame cannot be changed in place, so it is cloned;
                    // if the clone is not a BitmapMetadata nothing is written.
                    var metadata = frame.Metadata.Clone() as BitmapMetadata;
                    if (metadata != null)
                    {
                        // The comment bytes are stored under the exif directory of the APP1 block.
                        metadata.SetQuery("/app1/ifd/exif:{uint=40092}", comments);

                        JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                        encoder.Frames.Add(
                          BitmapFrame.Create(
                            frame,
                            frame.Thumbnail,
                            metadata,
                            frame.ColorContexts));

                        // The original file can be deleted here because its bytes were already
                        // read into memory, which lets the new file be created with
                        // FileMode.CreateNew.
                        fi.Delete();

                        using (Stream stream = File.Open(imageFilePath, FileMode.CreateNew, FileAccess.ReadWrite))
                        {
                            encoder.Save(stream);

                        }
                    }
                }
            }
        }
        #endregion
        #region IImageWriter Members

        //Get the ImageFormat according to Image Type. e.g. TIF or JPG
        private ImageFormat DetermineImageFormat(string strFileName, bool bDeleteFile)
        {
            //Get the image information
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(strFileName);

            //If the file exists then delete
            if (fileInfo.Exists)
            {
                //If the delete file flag is set
                if (bDeleteFile)
                //Try to delete it
                {
                    // Deletion errors are swallowed, so a locked file stays in place and the
                    // method still returns a format.
                    try
                    { fileInfo.Delete(); }
                    //Catch and ignore any file deletion exceptions
                    catch
                    { }
                }
            }

            //Get the file extention
            string strExt = fileInfo.Extension;
            // Upper-casing makes the match case-insensitive: ".jpg" and ".JPG" both give Jpeg,
            // while ".jpeg", ".tiff" or no extension give null.
            strExt = strExt.ToUpper();

            //Check the different file extentions to find the correct format
            switch (strExt)
            {
                case ".JPG":
                    return ImageFormat.Jpeg;
                case ".TIF":
                    return ImageFormat.Tiff;
            }
            return null;
        }

        //Handle 16 bit per channel (48 bit) images       
        [System.Security.SecuritySafeCritical]
        private unsafe IImage ConvertData(IImage source)
        {
            //Clone the source
            IImage imgx = (IImage)source.Clone();

            //Get the scan line range of both images            
            ushort* pSrc = (ushort*)(source.Data.Scan0.ToPointer());
            ushort* pDest = (ushort*)(imgx.Data.Scan0.ToPointer());

            // BufferWidth is taken as bytes per row, and halving it gives the row pitch in ushort
            // elements, e.g. 600 bytes gives 300.
            int destPitch = (int)imgx.Data.BufferWidth / 2;
            int srcPitch = (int)source.Data.BufferWidth / 2;
            int w = source.Width;
            int h = source.Height;

            ushort* pSrcPixel;
            ushort* pDestPixel;

            //Reverse the channel order of every pixel in each scan line
            for (int y = 0; y < h; ++y)
            {
                // Each row starts at its own pitch offset, so any row padding beyond 3 × w samples
                // is skipped.
                pSrcPixel = pSrc + y * srcPitch;
                pDestPixel = pDest + y * destPitch;

                for (int x = 0; x < w; ++x)
                {
                    for (int c = 0; c < 3; ++c)
                    {
                        // Sample c goes to slot 2 - c, so the first and third samples are
                        // exchanged and the middle one stays: (R, G, B) becomes (B, G, R).
                        pDestPixel[2 - c] = pSrcPixel[c];
                    }
                    pSrcPixel += 3;
                    pDestPixel += 3;
                }
            }

            // Returns the clone; only its pixel data has been changed here.
            return imgx;

        }

        /// <summary>
        /// Swaps Red and Blue channels to save in TIFF, open tiff with fiji app and swaps R and B channel
        /// </summary>
        private IImage SwapRedBlueChannels(IImage rgbSource)
        {
            try
            {
                // Each channel image gets a third of the source's bits per pixel, e.g. 48 gives
                // 16, so each holds one channel.
                IImage imgBlue = new Image(rgbSource.Width, rgbSource.Height, rgbSource.BitsPerPixel / 3, ImageKind.GrayScale);
                IImage imgGreen = new Image(rgbSource.Width, rgbSource.Height, rgbSource.BitsPerPixel / 3, ImageKind.GrayScale);
                IImage imgRed = new Image(rgbSource.Width, rgbSource.Height, rgbSource.BitsPerPixel / 3, ImageKind.GrayScale);

                ((ImageData)imgBlue.Data).FIBitmap = new FreeImageAPI.FreeImageBitmap(((ImageData)rgbSource.Data).FIBitmap.GetChannel(FreeImageAPI.FREE_IMAGE_COLOR_CHANNEL.FICC_RED));
                ((ImageData)imgBlue.Data).Info.AcquireState = ((ImageData)rgbSource.Data).Info.AcquireStateRed;

                ((ImageData)imgGreen.Data).FIBitmap = new FreeImageAPI.FreeImageBitmap(((ImageData)rgbSource.Data).FIBitmap.GetChannel(FreeImageAPI.FREE_IMAGE_COLOR_CHANNEL.FICC_GREEN));
                ((ImageData)imgGreen.Data).Info.AcquireState = ((ImageData)rgbSource.Data).Info.AcquireStateGreen;

                ((ImageData)imgRed.Data).FIBitmap = new FreeImageAPI.FreeImageBitmap(((ImageData)rgbSource.Data).FIBitmap.GetChannel(FreeImageAPI.FREE_IMAGE_COLOR_CHANNEL.FICC_BLUE));
                ((ImageData)imgRed.Data).Info.AcquireState = ((ImageData)rgbSource.Data).Info.AcquireStateBlue;

                // imgRed holds the source's blue channel and imgBlue its red one, each with the
                // matching acquire state, so combining them in red, green, blue order exchanges
                // red and blue.
                rgbSource = SELVEZA.Image.Operations.CompositeImage.Create(imgRed, imgGreen, imgBlue);

                return rgbSource;
            }
            catch (System.Exception exp)
            {
                // Any failure is rethrown as a plain Exception carrying only the message.
                throw new Exception(exp.Message);
            }
        }

        #endregion
    }
}
