/*
 * Pairs a sequence index with its own list of image channel settings.
 */
using System;
using System.Windows;
using System.Collections.Generic;

namespace Prinetix.ImagingSystem
{
    public class ImageSequenceItem
    {
        #region Members
        protected int _Index;
        private List<ImageChannelSettings> _ImageChannels;
        #endregion

        #region Properties
        public int Index
        {
            get { return _Index; }
        }

        public List<ImageChannelSettings> ImageChannels
        {
            get { return _ImageChannels; }
        }
        #endregion

        #region Constructors
        public ImageSequenceItem(int index, List<ImageChannelSettings> imageChannels)
        {
            _Index = index;
            // Copies the list, so later adds or removals on the caller's list do not change this
            // item; a null list throws ArgumentNullException.
            _ImageChannels = new List<ImageChannelSettings>(imageChannels);
        }
        #endregion
    }
}   
