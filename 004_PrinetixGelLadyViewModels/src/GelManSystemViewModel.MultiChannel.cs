/*
 * Appends one Application element describing an RGB custom application to the logged-in user's
 * MultiChannel.xml, creating a Config root with an Applications element when the file is absent.
 * Each image channel becomes a Channel element whose attributes hold the channel's current
 * selections and its allowed exposure types, filter positions and light sources. An allowed list
 * whose count equals the full option set is written as "All"; any other is written as a
 * comma-joined list. The whole document is then saved back over the file.
 */
using System;
using System.IO;
using System.Xml;
using Prinetix.ImagingSystem;
using Prinetix.WPF.Framework;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// The RGB custom applications of MultiChannel.xml, shared by both editions' GelManSystemViewModel: edition
    /// C's dark room saves RGB applications through it as edition W's does.
    /// </summary>
    public partial class GelManSystemViewModel
    {
        // Create Multi-channel custom app entry in config file
        public void CreateMultiChannelCustomAppEntry(GelManApplication gmApplication)
        {
            string loginUser = UserSettings.CurrentUser.UserName;
            // The file lives in the user's own config folder, so each user's RGB applications are
            // kept apart.
            string configFilePath = GetLoggedInUserConfigPath(loginUser) + "\\MultiChannel.xml";

            // Retrieve and/or create new config xml file.
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities referenced by the
            // file.
            xmlDoc.XmlResolver = null;
            XmlNode applicationsNode = null;
            Boolean bLoadOk = false;
            if (File.Exists(configFilePath))
            {
                xmlDoc.Load(configFilePath);
                XmlNodeList listApplication = xmlDoc.GetElementsByTagName("Applications");
                // The new application goes under the first Applications element found, after any
                // applications already there. No existing Application with the same name is looked
                // for, so each call adds one.
                applicationsNode = listApplication.Item(0);
                bLoadOk = true;
            }
            if (!bLoadOk)
            {
                xmlDoc.CreateComment("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
                // A missing file gets the Config/Applications structure built here, so the append
                // below works on either path.
                XmlNode rootNode = xmlDoc.CreateElement("Config");
                xmlDoc.AppendChild(rootNode);
                applicationsNode = xmlDoc.CreateElement("Applications");
                rootNode.AppendChild(applicationsNode);
            }
            // Create Application node and set attributes.
            XmlNode appNode = xmlDoc.CreateElement("Application");
            applicationsNode.AppendChild(appNode);

            XmlAttribute attr = xmlDoc.CreateAttribute("Name");
            attr.Value = gmApplication.Name;
            appNode.Attributes.Append(attr);

            int maxChannel = gmApplication.ImageChannels.Count;
            for (int ich = 0; ich < maxChannel; ich++)
            {
                ImageChannelSettings imgSetting = gmApplication.ImageChannels[ich];
                XmlNode channelNode = xmlDoc.CreateElement("Channel");
                appNode.AppendChild(channelNode);

                attr = xmlDoc.CreateAttribute("Name");
                attr.Value = imgSetting.ChannelName;
                channelNode.Attributes.Append(attr);

                attr = xmlDoc.CreateAttribute("BinMode");
                attr.Value = imgSetting.BinningFactor.DisplayName;
                channelNode.Attributes.Append(attr);

                attr = xmlDoc.CreateAttribute("DefaultExposureType");
                // Enum ToString gives the member's name, the same form used in the ExposureTypes
                // list.
                attr.Value = imgSetting.SelectedExposureType.ToString();
                channelNode.Attributes.Append(attr);

                attr = xmlDoc.CreateAttribute("ExposureTypes");
                string[] listExposureTypes = Enum.GetNames(typeof(GelManExposureType));
                int customTypeCount = imgSetting.ExposureTypes.Count;
                // Only the counts are compared: a channel allowing as many types as
                // GelManExposureType has names is written as "All".
                if (customTypeCount == listExposureTypes.Length)
                {
                    attr.Value = "All";	// Same as all exposure types
                }
                else
                {
                    attr.Value = "";
                    foreach (GelManExposureType type in imgSetting.ExposureTypes)
                    {
                        attr.Value += type.ToString();
                        attr.Value += ",";
                    }
                    // Each item was followed by a comma, so dropping the last character leaves the
                    // plain list; for example, items A and B build "A,B," and end as "A,B".
                    attr.Value = attr.Value.Substring(0, attr.Value.Length - 1); // Remove the last ","
                }
                channelNode.Attributes.Append(attr);

                attr = xmlDoc.CreateAttribute("DefaultFilterPosition");
                attr.Value = imgSetting.SelectedEmissionFilter.Position.ToString();
                channelNode.Attributes.Append(attr);

                attr = xmlDoc.CreateAttribute("FilterPositions");
                int count = imgSetting.EmissionFilters.Count;
                // Compared against the owner's full filter wheel option list. Filters are stored
                // by wheel position, so positions 1, 3 and 4 give "1,3,4".
                if (count == _FilterWheelOptions.Count)
                {
                    attr.Value = "All";	// Same as all list
                }
                else
                {
                    attr.Value = "";
                    foreach (FilterWheelType filter in imgSetting.EmissionFilters)
                    {
                        attr.Value += filter.Position;
                        attr.Value += ",";
                    }
                    attr.Value = attr.Value.Substring(0, attr.Value.Length - 1); // Remove the last ","
                }
                channelNode.Attributes.Append(attr);

                attr = xmlDoc.CreateAttribute("DefaultLightSource");
                // Light sources are stored by display name, while filters, aperture and tray are
                // stored by position.
                attr.Value = imgSetting.SelectedLightType.DisplayName;
                channelNode.Attributes.Append(attr);

                attr = xmlDoc.CreateAttribute("LightSources");
                count = imgSetting.LightTypes.Count;
                if (count == _LightingTypeOptions.Count)
                {
                    attr.Value = "All";	// Same as all list
                }
                else
                {
                    attr.Value = "";
                    foreach (LightingType type in imgSetting.LightTypes)
                    {
                        attr.Value += type.DisplayName;
                        attr.Value += ",";
                    }
                    attr.Value = attr.Value.Substring(0, attr.Value.Length - 1); // Remove the last ","
                }
                channelNode.Attributes.Append(attr);

                attr = xmlDoc.CreateAttribute("DefaultApertureType");
                attr.Value = imgSetting.SelectedApertureType.Position.ToString();
                channelNode.Attributes.Append(attr);

                attr = xmlDoc.CreateAttribute("DefaultTrayType");
                attr.Value = imgSetting.SelectedTrayType.Position.ToString();
                channelNode.Attributes.Append(attr);

                attr = xmlDoc.CreateAttribute("ExposureTime");
                attr.Value = imgSetting.ExposureTime.ToString();
                channelNode.Attributes.Append(attr);
            }
            // Saving rewrites the whole file, including the appended application.
            xmlDoc.Save(configFilePath);
        }
    }
}
