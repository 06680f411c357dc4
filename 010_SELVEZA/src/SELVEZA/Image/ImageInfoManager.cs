/*
 * Keeps a set of image properties in a PrivateProfile and stores it as an XML file beside the
 * image. Setting ImageInformationFile switches the path's extension to .xml, and Load and Save
 * read or write that path. The path constructor loads at once. Saving wraps the profile element in
 * an ImagePara root, and loading takes that root's first child back into the profile, so the two
 * formats match. Property getters, setters and removal pass straight to the profile.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections;
using System.Drawing;
using Prinetix.SharedLibrary.Storage;
using SELVEZA.Image.Operations;

namespace SELVEZA.Image
{
	/// <summary>
	/// Summary description for ImageInfoManager.
	/// </summary>
	public class ImageInfoManager : IImageInfoManager
	{
		private string infoFilePath = string.Empty;
		private readonly string imageFileVersion = "1.0";
		private readonly string imageInfoXmlRootNodeName = "ImagePara";

		/// <summary>
		/// Holds every property value; the getters, setters, cloning and XML conversion all go
		/// through this one object.
		/// </summary>
		private PrivateProfile privateProfile = new PrivateProfile();
		
		public ImageInfoManager()
		{
		}

		public ImageInfoManager(string filePath)
		{
			// The path has to be set before loading, because LoadImageInformation reads
			// infoFilePath.
			this.ImageInformationFile = filePath;
			this.LoadImageInformation();
		}

		public string ImageInformationFile
		{
			get
			{
				return this.infoFilePath;
			}

			set 
			{
				// Only the extension changes, so scan.tif maps to scan.xml; a name without an
				// extension gains .xml.
				this.infoFilePath = Path.ChangeExtension(value, "xml");
			}
		}


		public void Save()
		{
			SaveImageInformation();
		}

		public void Load()
		{
			LoadImageInformation();
		}

		public Object GetProperty(string key, Object defaultValue)
		{
			return this.privateProfile.GetProperty(key, defaultValue);
		}

		public Object GetProperty(string key)
		{
			return this.privateProfile.GetProperty(key);
		}

		public int GetProperty(string key, int defaultValue)
		{
			return this.privateProfile.GetProperty(key, defaultValue);
		}

		public bool GetProperty(string key, bool defaultValue)
		{
			return this.privateProfile.GetProperty(key, defaultValue);
		}

		public short GetProperty(string key, short defaultValue)
		{
			return this.privateProfile.GetProperty(key, defaultValue);
		}

		public byte GetProperty(string key, byte defaultValue)
		{
			return this.privateProfile.GetProperty(key, defaultValue);
		}

		public float GetProperty(string key, float defaultValue)
		{
			return this.privateProfile.GetProperty(key, defaultValue);
		}

		public double GetProperty(string key, double defaultValue)
		{
			return this.privateProfile.GetProperty(key, defaultValue);
		}

		public string GetProperty(string key, string defaultValue)
		{
			return this.privateProfile.GetProperty(key, defaultValue);
		}

		public Enum GetProperty(string key, Enum defaultValue)
		{
			return this.privateProfile.GetProperty(key, defaultValue);
		}

		public int[] GetProperty(string key, int[] defaultValue)
		{
			return this.privateProfile.GetProperty(key, defaultValue);
		}

		public void SetProperty(string key, Object val)
		{
			this.privateProfile.SetProperty(key, val);
		}

		public Object FromXmlElement(XmlElement element)
		{
			return this.privateProfile.FromXmlElement(element);
		}

		public XmlElement ToXmlElement(XmlDocument document)
		{
			XmlElement node = document.CreateElement(this.imageInfoXmlRootNodeName);
			node.AppendChild(privateProfile.ToXmlElement(document));
			return node;
		}

		public IPrivateProfile Clone()
		{
			// The copy gets its own cloned profile but keeps an empty file path, so
			// ImageInformationFile must be set on it before Load or Save.
			ImageInfoManager imageInfo = new ImageInfoManager();
			imageInfo.privateProfile = (PrivateProfile)this.privateProfile.Clone();
			return imageInfo;
		}

		public Hashtable GetHashTable()
		{
			return this.privateProfile.GetHashTable();
		}

		public void RemoveProperty(string key)
		{
			this.privateProfile.RemoveProperty(key);
		}

		private void SetValueFromXmlElement(XmlElement element)
		{
			this.privateProfile.SetValueFromXmlElement(element);
		}

		private void OnPropertyChanged(PrivateProfileEventArgs e)
		{
			this.privateProfile.OnPropertyChanged(e);
		}

		private void LoadImageInformation()
		{
			// The loader's success flag is dropped here, so a failed load is only written to the
			// console and never reaches the caller.
			LoadImageInformationFromFile(this.infoFilePath);
		}

		private void SaveImageInformation()
		{
			WriteImageInformationToFile(this.infoFilePath);
		}

		private bool LoadImageInformationFromFile(string fileName)
		{
			try
			{
				XmlTextReader reader = new XmlTextReader(fileName);
				// Clearing the resolver stops the reader from fetching external DTDs or entities
				// named in the file.
				reader.XmlResolver = null;
				XmlDocument document = new XmlDocument();
				try
				{
					document.Load(reader);
				}
				finally
				{
					// Closing in finally releases the file even when the XML is malformed.
					reader.Close();
				}
				// Expects the layout that ToXmlElement writes: an ImagePara root whose first child
				// is the profile element.
				SetValueFromXmlElement(((XmlElement)document.DocumentElement.FirstChild));
			}
			catch(Exception e)
			{
				Console.WriteLine("Exception while load PrivateProfile from stream :\n " + e.ToString());
				return false;
			}
		
			return true;
		}

		public void WriteImageInformationToFile(string fileName)
		{
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(this.ToXmlElement(doc));
			// Unlike loading, failures here are not caught and propagate to the caller.
			doc.Save(fileName);
		}

		#region PrivateProfileEventHandler Region

		public event PrivateProfileEventHandler PropertyChanged;

		#endregion

	}
}
