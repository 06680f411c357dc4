/*
 * Holds the descriptive information of an image, a user comment, five capture strings and an
 * annotation collection, and converts it to and from a small XML document rooted at Info.
 * ParseImageInfo reads Comment, CaptureInfo and AnnInfo elements from a string into the existing
 * objects, and GetImageInfoAsXml writes the same element and attribute names back, so the output
 * of one can be fed to the other.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

using Prinetix.WPF.Framework;
using Prinetix.WPF.Framework.Patterns;
using System.Text;

namespace Prinetix.ImagingSystem
{
    /// <summary>
    /// Unlike the other setters in this file, these raise a change notification on every
    /// assignment, even when the value is unchanged.
    /// </summary>
    public class CaptureInfo : ViewModelBase
    {
        #region Properties
        private string _Exposure = "";
        public string Exposure
        {
            get { return _Exposure; }
            set
            {
                _Exposure = value;
                OnPropertyChanged("Exposure");
            }
        }

        private string _BinningMode = "";
        public string BinningMode
        {
            get { return _BinningMode; }
            set
            {
                _BinningMode = value;
                OnPropertyChanged("BinningMode");
            }
        }

        private string _Filter = "";
        public string Filter
        {
            get { return _Filter; }
            set
            {
                _Filter = value;
                OnPropertyChanged("Filter");
            }
        }

        private string _Lighting = "";
        public string Lighting
        {
            get { return _Lighting; }
            set
            {
                _Lighting = value;
                OnPropertyChanged("Lighting");
            }
        }

        private string _CorrectionType = "";
        public string CorrectionType
        {
            get { return _CorrectionType; }
            set
            {
                _CorrectionType = value;
                OnPropertyChanged("CorrectionType");
            }
        }
        #endregion
    }

    /// <summary>
    /// Base type for the items of the annotation collection; Comment raises a notification only
    /// when the text actually changes.
    /// </summary>
    public class AnnotationBase : ViewModelBase
    {
        public AnnotationBase(){}

        #region Properties
        private string _Comment = "";
        public string Comment
        {
            get { return _Comment; }
            set
            {
                if ( _Comment != value )
                {
                    _Comment = value;
                    OnPropertyChanged("Comment");
                }
            }
        }
        #endregion
    }

    public class ImageInfoViewModel : ViewModelBase
    {
        #region Properties
        string _UserComment = "";
        public string UserComment
        {
            get { return _UserComment; }
            set
            {
                if ( _UserComment != value )
                {
                    _UserComment = value;
                    OnPropertyChanged("UserComment");
                }
            }
        }

        /// <summary>
        /// Both members are read-only and created once; parsing updates them in place, so bindings
        /// to ImageCaptureInfo and ImageAnnotation keep pointing at the live objects.
        /// </summary>
        CaptureInfo _CaptureInfo = new CaptureInfo();
        public CaptureInfo ImageCaptureInfo { get { return _CaptureInfo; } }

        ObservableCollection<AnnotationBase> _Annotations = new ObservableCollection<AnnotationBase>();
        public ObservableCollection<AnnotationBase> ImageAnnotation { get { return _Annotations; } }

        #endregion

        #region Public
        public void ParseImageInfo(string xmlImageInfo)
        {
            // Null or empty input returns at once and leaves all current values untouched.
            if( string.IsNullOrEmpty(xmlImageInfo) )
                return;

            using (XmlReader xmlReader = XmlReader.Create(new System.IO.StringReader(xmlImageInfo)))
            {
                XPathDocument document = new XPathDocument(xmlReader);
                XPathNavigator myNav = document.CreateNavigator();

                XPathNodeIterator nodeIter = myNav.Select(@"/Info/Comment");
                // Each matching element overwrites UserComment, so the last Comment with child
                // nodes decides; an empty Comment element leaves the previous text.
                while (nodeIter.MoveNext())
                {
                    if (nodeIter.Current.HasChildren && nodeIter.Current.MoveToFirst())
                    {
                        string comment = nodeIter.Current.Value;
                        this.UserComment = comment.Trim();
                    }
                }

                nodeIter = myNav.Select(@"/Info/CaptureInfo");
                // GetAttribute returns an empty string for a missing attribute, so an element
                // without Filt clears Filter; with no CaptureInfo element at all, the old values
                // stay.
                while (nodeIter.MoveNext())
                {
                    _CaptureInfo.Exposure = nodeIter.Current.GetAttribute("Exp", "");
                    _CaptureInfo.BinningMode = nodeIter.Current.GetAttribute("Bin", "");
                    _CaptureInfo.Filter = nodeIter.Current.GetAttribute("Filt", "");
                    _CaptureInfo.Lighting = nodeIter.Current.GetAttribute("Light", "");
                    _CaptureInfo.CorrectionType = nodeIter.Current.GetAttribute("Corr", "");
                }

                // The annotation collection is emptied on every parse of non-empty input.
                _Annotations.Clear();
                nodeIter = myNav.Select(@"/Info/AnnInfo");
                if (nodeIter.Count > 0)
                {
                    while (nodeIter.MoveNext())
                    {
                        switch (nodeIter.Current.Name.ToLower())
                        {
                            case "text":
                                break;
                            case "rect":
                                break;
                        }
                    }
                }
            }
        }

        public string GetImageInfoAsXml()
        {
            StringBuilder ret = new StringBuilder();
            ret.AppendLine("<?xml version=\"1.0\" encoding=\"utf-16\" ?>");
            ret.AppendLine("<Info>");

            // CDATA lets the comment keep characters such as < and & as plain text; since parsing
            // trims it, leading and trailing spaces are lost on a round trip, so "  note " comes
            // back as "note".
            ret.AppendLine(" <Comment><![CDATA[" + this.UserComment + "]]></Comment>");
            // The attribute names here must match the ones ParseImageInfo reads: Exp, Bin, Filt,
            // Light and Corr.
            ret.AppendLine(string.Format(" <CaptureInfo Exp=\"{0}\" Bin=\"{1}\" Filt=\"{2}\" Light=\"{3}\" Corr=\"{4}\"/>",
                                this._CaptureInfo.Exposure,
                                this._CaptureInfo.BinningMode,
                                this._CaptureInfo.Filter,
                                this._CaptureInfo.Lighting,
                                this._CaptureInfo.CorrectionType));

            // AnnInfo is written only when annotations exist, so an empty collection yields a
            // document with just Comment and CaptureInfo.
            if (_Annotations.Count > 0)
            {
                ret.AppendLine(" <AnnInfo>");
                foreach (AnnotationBase annBase in _Annotations)
                {
                }
                ret.AppendLine(" </AnnInfo>");
            }
            ret.AppendLine("</Info>");

            return ret.ToString();
        }
        #endregion
    }
}
