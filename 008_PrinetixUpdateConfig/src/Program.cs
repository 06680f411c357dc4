/*
 * Command-line updater for an application's settings files under the common application data
 * folder. Main reads the /f and /p switches into two static flags, then runs the config path and
 * the user path in that order. The /f path copies each DisplayName from the installed config.xml
 * into filter.xml, backs up config.xml, and replaces it with the copy in the current directory.
 * The /p path backs up user.xml and resets the admin user's password hash to a fixed value.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.IO;

namespace Prinetix.UpdateConfig
{
    class Program
    {
        #region Constants

        /// <summary>
        /// These values are joined into the settings folder path and file names; the folder must
        /// already exist or Main exits early.
        /// </summary>
        private static readonly string _CompanyName = "Prinetix";
        private static readonly string _ApplicationName = "OmegaLumW";
        private static readonly string _ConfigXmlFile = "config.xml";
        private static readonly string _UserXmlFile = "user.xml";
        private static readonly string _FilterXmlFile = "filter.xml";
        
        /// <summary>
        /// Element name under each User element, used both to read and to write the admin hash.
        /// </summary>
        private static readonly string _PasswordHash = "PasswordHash";
        private static readonly string _DefaultAdminPwd = "<DEFAULT_ADMIN_PASSWORD_HASH>";
        #endregion

        #region Variables
        /// <summary>
        /// Set only by Main's argument loop; read later in the same Main call to pick which files
        /// to update.
        /// </summary>
        static bool _IsUpdateConfigXml = false;
        static bool _IsUpdateUserXml = false;
        #endregion

        #region Methods
        static int Main(string[] args)
        {
            // Exit code 1 means nothing was attempted: no arguments, no recognised switch, or a
            // missing settings folder.
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: Prinetix.UpdateConfig /f /p");
                return 1;
            }

            // make sure the arguments contain at least /f or /p
            for (int i = 0; i < args.Length; ++i)
            {
                // Matching ignores case, so "/F" and "/P" also work; any other argument is
                // silently ignored.
                if (string.Equals(args[i], "/f", StringComparison.OrdinalIgnoreCase))
                    _IsUpdateConfigXml = true;

                if (string.Equals(args[i], "/p", StringComparison.OrdinalIgnoreCase))
                    _IsUpdateUserXml = true;
            }

            if (!_IsUpdateConfigXml && !_IsUpdateUserXml)
            {
                Console.WriteLine("Usage: Prinetix.UpdateConfig /f /p");
                return 1;
            }

            string currentDir = System.IO.Directory.GetCurrentDirectory();

            
            // Resolves to the common application data folder followed by the company and
            // application folder names.
            string systemPath = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData), String.Concat (_CompanyName, @"\", _ApplicationName));

            string configXmlPath = String.Concat(systemPath, "\\", _ConfigXmlFile);
            // GetFileNameWithoutExtension turns "config.xml" into "config", so the backup is
            // "config.old" in the same folder.
            string configXmlPath_old = String.Concat(systemPath, "\\", Path.GetFileNameWithoutExtension(configXmlPath), ".old");

            string newUpdatedConfigXmlPath = String.Concat (currentDir, "\\", _ConfigXmlFile);

            string userXmlPath = String.Concat(systemPath, "\\", _UserXmlFile);
            string userXmlPath_old = String.Concat(systemPath, "\\", Path.GetFileNameWithoutExtension(userXmlPath), ".old");


            string filterXmlPath = String.Concat(systemPath, "\\", _FilterXmlFile);

            if (Directory.Exists (systemPath) == false)
                return 1;

            // update config.xml
            if (_IsUpdateConfigXml)
            {
                // The filter.xml in the current directory is copied in only when none is installed
                // yet; an installed one is never replaced here.
                if (File.Exists (filterXmlPath) == false)
                {
                    string apppath = currentDir + "\\" + _FilterXmlFile;

                    System.IO.File.Copy(apppath, filterXmlPath);
                }

                // A false result, such as when config.xml is absent or filter.xml failed to save,
                // skips both the backup and the replacement.
                if (UpdateConfigXml (configXmlPath, filterXmlPath))
                {
                    if (File.Exists (configXmlPath)) // backup config.xml to config.old before update
                    {
                        try
                        {
                            if (File.Exists(configXmlPath_old))
                                File.Delete(configXmlPath_old);

                            File.Copy(configXmlPath, configXmlPath_old);

                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error updating config.xml: {0}", ex.Message);

                        }
                    }

                    // Runs even when the backup above failed, so a failed backup still ends with
                    // the installed config.xml overwritten; without a shipped config.xml it is kept.
                    if (File.Exists(newUpdatedConfigXmlPath))
                    {
                        // File.Copy without the overwrite flag throws if the target exists, so the
                        // old file is deleted first.
                        File.Delete(configXmlPath);
                        File.Copy(newUpdatedConfigXmlPath, configXmlPath);
                    }
                    else
                        Console.WriteLine("{0} not found; the installed config.xml is kept.", newUpdatedConfigXmlPath);

                }


            }

            
            // update user.xml
            if (_IsUpdateUserXml)
            {
                // Same delete-then-copy backup as config.xml, giving "user.old"; a failed backup
                // only prints a message and the update still runs.
                if (File.Exists(userXmlPath)) // backup it into user.old
                {
                    try
                    {
                        if (File.Exists(userXmlPath_old))
                            File.Delete(userXmlPath_old);

                        File.Copy(userXmlPath, userXmlPath_old);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error copying user.xml to usr.old: {0}", ex.Message);
                    }
                }


                // The result is ignored, so Main returns 0 whether or not user.xml was changed or
                // saved.
                UpdateUserXml(userXmlPath);
            }

            return 0;
        }

        /// <summary>
        /// Returns true when filter.xml needed no change or was saved; returns false when
        /// config.xml is missing or the save failed.
        /// </summary>
        private static bool UpdateConfigXml(string configPath, string filterPath)
        {

            if (File.Exists(configPath) == false)
                return false; // no config.xml exist to backup update

            bool saveFlag = false;
            bool changedFlag = false;

            XmlDocument configDoc = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities referenced by the
            // files.
            configDoc.XmlResolver = null;
            configDoc.Load(configPath);


            XmlNodeList configList = configDoc.GetElementsByTagName("Filter");
            if (configList != null)
            {
                XmlDocument FilterDoc = new XmlDocument();
                FilterDoc.XmlResolver = null;
                FilterDoc.Load(filterPath);

                XmlNodeList FilterList = FilterDoc.GetElementsByTagName("Filter");

                for (int cnt = 0; cnt < configList.Count && cnt < FilterList.Count; ++cnt)
                {
                    // Every paired Filter element needs Position and DisplayName attributes; a
                    // missing one makes .Value throw, and nothing in this method catches it.
                    string configPosition_value = configList[cnt].Attributes["Position"].Value;
                    // FilterList is indexed by the same position as configList, up to the shorter
                    // of the two; elements are paired by order, and the Position check only guards
                    // against a mismatched pair.
                    string filterPosition_value = FilterList[cnt].Attributes["Position"].Value;

                    // Ordinal, case-sensitive comparison: config Position "2" and filter Position
                    // "2" copy the config DisplayName onto the filter element, while "2" against
                    // "02" leaves it unchanged.
                    if (String.Equals(configPosition_value, filterPosition_value))
                    {
                        // override filterconfig's DisplayName value
                        FilterList[cnt].Attributes["DisplayName"].Value = configList[cnt].Attributes["DisplayName"].Value;

                        // Set on any Position match even if the DisplayName was already equal, so
                        // filter.xml is then rewritten anyway.
                        changedFlag = true;
                    }
                }

                if (changedFlag)
                {
                    try
                    {
                        FilterDoc.Save(filterPath);
                        saveFlag = true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine ("Updating filter.xml error: {0}", ex.Message);
                        saveFlag = false;
                    }
                }
                else
                {
                    // Nothing matched, so the file on disk is left as it was and the caller still
                    // proceeds with the config replacement.
                    saveFlag = true;
                }
            } // if (configList != null)

            return saveFlag;
        }

        private static bool UpdateUserXml(string userXmlPath)
        {
           

            if (File.Exists(userXmlPath) == false)
            {
                return false;
            }

            bool saveFlag = false;

            if (File.Exists(userXmlPath))
            {
                XDocument doc = XDocument.Load(userXmlPath);

                bool bChanged = false;

                // Only direct User children of the root are considered; nested elements are not
                // searched.
                var userQuery = from Q in doc.Root.Elements("User")
                                select Q;

                if (userQuery.Count() > 0)
                {
                    foreach (var user in userQuery)
                    {
                        // A User element without a Name child throws here, and the exception is
                        // not caught.
                        string userName = user.Element("Name").Value;
                        if (string.Equals(userName, "admin", StringComparison.OrdinalIgnoreCase))
                        {
                            XElement xUserElem = user;
                            try
                            {
                                // If the admin has no PasswordHash child, Element returns null and
                                // .Value throws; the catch below then adds the element with the
                                // default hash.
                                if (String.Equals(_DefaultAdminPwd, user.Element(_PasswordHash).Value, StringComparison.CurrentCulture) == false)
                                {
                                    xUserElem.SetElementValue(_PasswordHash, _DefaultAdminPwd);
                                    user.ReplaceWith(xUserElem);
                                    bChanged = true;
                                }
							} 
							catch {
								xUserElem.Add(new XElement(_PasswordHash, _DefaultAdminPwd));
								bChanged = true;
							}

                            // Only the first user whose name matches "admin" in any letter case is
                            // handled.
                            break;
                        } // if (string.Equals(userName, "admin", StringComparison.OrdinalIgnoreCase))
                    } // foreach (var user in userQuery)
                } // if (userQuery.Count() > 0)


                // When the hash already equals the default, the file is not rewritten and the
                // method returns false.
                if (bChanged)
                {
                    // save user
                    try
                    {
                        doc.Save(userXmlPath);
                        saveFlag = true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine ("Error saving user.xml: {0}", ex.Message);
                        saveFlag = false;
                    }
                }
            }

            return saveFlag;
        }
        #endregion
    }
}
