using System;
using System.Drawing;

using System.Xml;
using System.Xml.Serialization;

using Prinetix.SharedLibrary.Storage;
using System.Reflection;

namespace SELVEZA.Image
{
	/// <summary>
	/// This class serves as data container for the state of an image, i.e. 
	/// modified, negative and kind.
	/// </summary>
	[XmlType("ImageState")]
	public class ImageState : IXmlConvertable
	{
		private bool modified;
		private bool negative;
		/// <summary>
		/// Defaults to GrayScale, with modified and negative both false.
		/// </summary>
		private ImageKind imageKind = ImageKind.GrayScale;

		#region Construction

		/// <summary>
		/// Constructs state object with all states false. Need to set each property differently.
		/// </summary>
		public ImageState()
		{
		}

		/// <summary>
		/// Construct state object with states assigned in this call.
		/// </summary>
		public ImageState(
			bool modified,
			bool negative,
			ImageKind imageKind)
		{
			this.modified = modified;
			this.negative = negative;
			this.imageKind = imageKind;
		}

		#endregion

		private ImageState(XmlElement element)
		{
			// Every child element must be present; a missing one throws a NullReferenceException.
			this.imageKind = (ImageKind)XmlConvert.ToInt32(element["ImageKind"].InnerText);
			// Only the text "0" reads as false; any other value, including "false", reads as true.
			this.modified  = (element["Modified"].InnerText == "0") ? false : true;
			this.negative  = (element["Negative"].InnerText == "0") ? false : true;
		}

		public XmlElement ToXmlElement(XmlDocument doc)
		{
			string xmlType;
			Type type = this.GetType();
			// The element name comes from the XmlType attribute ("ImageState"), falling back to
			// the class name, so renaming the class does not change the saved XML.
			object[] objAttrArray = Attribute.GetCustomAttributes(type, typeof(XmlTypeAttribute));
			if(objAttrArray.Length > 0)
			{
				xmlType     = ((XmlTypeAttribute)objAttrArray[0]).TypeName;
			}
			else
			{
				xmlType = type.Name;
			}
			XmlElement root           = doc.CreateElement(xmlType);

			XmlElement imageKindElement         = doc.CreateElement("ImageKind");
			XmlElement modifiedElement    = doc.CreateElement("Modified");
			XmlElement negativeElement    = doc.CreateElement("Negative");

			// ImageKind is stored as its integer value, so renumbering the enum changes how
			// existing files load.
			imageKindElement.InnerText         = ((int)imageKind).ToString();
			modifiedElement.InnerText    = (modified == false ? "0" : "1");
			negativeElement.InnerText    = (negative == false ? "0" : "1");
			
			root.AppendChild(imageKindElement);
			root.AppendChild(modifiedElement);
			root.AppendChild(negativeElement);
			return root;
		}

		public object FromXmlElement(XmlElement element)
		{
			// Returns a new object rather than filling this one; the caller must use the return
			// value.
			return new ImageState(element);
		}
	}
}
