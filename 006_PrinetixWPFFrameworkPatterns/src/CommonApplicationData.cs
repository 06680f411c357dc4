using System;
using System.IO;

namespace Prinetix.WPF.Framework
{
    /// <summary>
    /// The folder of a company's application under the common application data folder (all users) or the
    /// user's application data folder; it is created if missing.
    /// </summary>
    public class CommonApplicationData
    {
        public CommonApplicationData(string companyFolder, string applicationFolder, bool allUsers)
        {
            string root = Environment.GetFolderPath(allUsers ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData);
            ApplicationFolderPath = Path.Combine(Path.Combine(root, companyFolder), applicationFolder);
            Directory.CreateDirectory(ApplicationFolderPath);
        }

        public string ApplicationFolderPath { get; private set; }
    }
}
