using System;
using System.IO;
using System.Reflection;
using Prinetix.Common.Interfaces;
using Prinetix.WPF.Framework;
using Prinetix.WPF.Framework.Patterns;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// What both editions' starts do before their main window shows: the shipped configuration installed into
    /// the application data folder, the imaging system created and configured.
    /// </summary>
    public static class GelManStart
    {
        /// <summary>
        /// Copies each shipped configuration file (*.xml in the given folder) into the application's data folder
        /// where it is absent, so a first start gets the shipped files and later starts keep their own.
        /// </summary>
        public static string InstallConfiguration(string shippedFolder, string applicationName)
        {
            string folder = new CommonApplicationData("Prinetix", applicationName, true).ApplicationFolderPath;
            foreach (string file in Directory.GetFiles(shippedFolder, "*.xml"))
            {
                string installed = Path.Combine(folder, Path.GetFileName(file));
                if (!File.Exists(installed))
                    File.Copy(file, installed);
            }
            return folder;
        }

        /// <summary>
        /// Creates the imaging system for the host (which carries an earlier installation's folder over), installs
        /// the configuration shipped beside the program where still absent, reads the users and loads config.xml.
        /// </summary>
        public static GelManSystemViewModel CreateSystem(IImagingSystemHost host)
        {
            GelManSystemViewModel system = new GelManSystemViewModel(host);
            InstallConfiguration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config"), GelManSystemViewModel.ApplicationName);
            system.UserSettings.Initialize();
            system.LoadConfigurationFile(Path.Combine(system.CommonAppDataPath, "config.xml"));
            system.SendMailSettingsVM.LoadSettings(Path.Combine(system.CommonAppDataPath, "config.xml"));
            NavigationViewPresenter.NavigationMediator = system;
            system.VersionString = GelManSystemViewModel.ApplicationName + " " + Assembly.GetEntryAssembly().GetName().Version;
            return system;
        }
    }
}
