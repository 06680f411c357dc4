/*
 * Runs the config-updating program in process and checks the files it leaves in the machine-wide
 * installed folder. Run loads that assembly by name, sets two private static flags back to false,
 * and calls the private Main through reflection, returning its exit code. Each test writes shipped
 * files into a temp folder that becomes the current directory, writes installed files under the
 * common application data folder, and then reads the results. Because both the current directory
 * and the installed folder are shared by the whole process, the assembly attribute turns off
 * parallel test runs. The constructor and Dispose both remove the installed folder, so each test
 * starts from nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prinetix.Tests
{
    public class UpdateConfigTests : IDisposable
    {
        /// <summary>
        /// This is the one fixed folder where the program finds and writes the installed files.
        /// </summary>
        static readonly string Installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Prinetix", "OmegaLumW");
        readonly string _work = Path.Combine(Path.GetTempPath(), "updcfg-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The current directory is saved here so Dispose can restore it for later tests.
        /// </summary>
        readonly string _oldDir = Environment.CurrentDirectory;

        public UpdateConfigTests()
        {
            if (Directory.Exists(Installed)) Directory.Delete(Installed, true);
            Directory.CreateDirectory(_work);
            // Main picks up shipped files relative to the current directory, so the files written
            // to _work act as the shipped set.
            Environment.CurrentDirectory = _work;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _oldDir;
            Directory.Delete(_work, true);
            if (Directory.Exists(Installed)) Directory.Delete(Installed, true);
        }

        /// <summary>
        /// Static fields live for the whole process, so a flag set by one call to Main would
        /// otherwise carry into the next. Main takes a single string[] argument, so args is wrapped
        /// in an object array.
        /// </summary>
        static int Run(params string[] args)
        {
            Type program = Assembly.Load("Prinetix.UpdateConfig").GetType("Prinetix.UpdateConfig.Program");
            foreach (string flag in new[] { "_IsUpdateConfigXml", "_IsUpdateUserXml" })
                program.GetField(flag, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            return (int)program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Takes alternating position and name arguments. For example, Filters("x", "1", "UV")
        /// gives one Filter with Position="1" and DisplayName="UV". An odd count runs past the end
        /// of the array.
        /// </summary>
        static string Filters(string tag, params string[] positionAndName)
        {
            var root = new XElement("Configuration", new XAttribute("Tag", tag));
            for (int i = 0; i < positionAndName.Length; i += 2)
                root.Add(new XElement("Filter", new XAttribute("Position", positionAndName[i]), new XAttribute("DisplayName", positionAndName[i + 1])));
            return root.ToString();
        }

        static string[] DisplayNames(string path)
        {
            // Returns the names in document order, so the tests also check the filter order.
            return XDocument.Load(path).Descendants("Filter").Select(f => (string)f.Attribute("DisplayName")).ToArray();
        }

        [Fact]
        public void F_SeedsFilterXml_CarriesDisplayNames_AndReplacesConfigWithBackup()
        {
            Directory.CreateDirectory(Installed);
            string installedConfig = Filters("installed", "1", "DAPI", "2", "FITC");
            File.WriteAllText(Path.Combine(Installed, "config.xml"), installedConfig);
            File.WriteAllText(Path.Combine(_work, "config.xml"), Filters("shipped", "1", "UV", "2", "Blue"));
            File.WriteAllText(Path.Combine(_work, "filter.xml"), Filters("filter", "1", "UV", "2", "Blue"));

            // Both "/F" and, in later tests, "/f" are accepted.
            Assert.Equal(0, Run("/F"));

            // With no installed filter.xml, the shipped one is copied. It takes the installed
            // config's names at matching positions 1 and 2, so UV and Blue become DAPI and FITC.
            Assert.Equal(new[] { "DAPI", "FITC" }, DisplayNames(Path.Combine(Installed, "filter.xml")));
            // The old installed config is kept unchanged as config.old before the shipped config
            // replaces it.
            Assert.Equal(installedConfig, File.ReadAllText(Path.Combine(Installed, "config.old")));
            Assert.Equal("shipped", (string)XDocument.Load(Path.Combine(Installed, "config.xml")).Root.Attribute("Tag"));
        }

        [Fact]
        public void F_PositionMismatchCarriesNothingButStillReplacesConfig()
        {
            Directory.CreateDirectory(Installed);
            File.WriteAllText(Path.Combine(Installed, "config.xml"), Filters("installed", "1", "DAPI", "3", "FITC"));
            File.WriteAllText(Path.Combine(Installed, "filter.xml"), Filters("filter", "2", "UV", "3", "Blue"));
            File.WriteAllText(Path.Combine(_work, "config.xml"), Filters("shipped"));

            Assert.Equal(0, Run("/f"));

            // Only position 3 appears in both files, so only that filter takes the installed name
            // FITC. Position 2 keeps UV.
            Assert.Equal(new[] { "UV", "FITC" }, DisplayNames(Path.Combine(Installed, "filter.xml")));
            Assert.Equal("shipped", (string)XDocument.Load(Path.Combine(Installed, "config.xml")).Root.Attribute("Tag"));
        }

        [Fact]
        public void F_ShorterFilterXmlCarriesItsPairs_AndNoShippedConfigKeepsTheInstalledOne()
        {
            Directory.CreateDirectory(Installed);
            string installedConfig = Filters("installed", "1", "DAPI", "2", "FITC");
            File.WriteAllText(Path.Combine(Installed, "config.xml"), installedConfig);
            File.WriteAllText(Path.Combine(Installed, "filter.xml"), Filters("filter", "1", "UV"));

            Assert.Equal(0, Run("/f"));

            // The result has as many filters as filter.xml has, here one, even though the config
            // lists two.
            Assert.Equal(new[] { "DAPI" }, DisplayNames(Path.Combine(Installed, "filter.xml")));
            // With no shipped config.xml, the installed config is left unchanged.
            Assert.Equal(installedConfig, File.ReadAllText(Path.Combine(Installed, "config.xml")));
        }

        [Fact]
        public void F_WithoutInstalledConfigReplacesNothing()
        {
            Directory.CreateDirectory(Installed);
            File.WriteAllText(Path.Combine(_work, "config.xml"), Filters("shipped"));
            File.WriteAllText(Path.Combine(_work, "filter.xml"), Filters("filter", "1", "UV"));

            Assert.Equal(0, Run("/f"));

            // Even with no installed config, the shipped filter.xml is still installed.
            Assert.True(File.Exists(Path.Combine(Installed, "filter.xml")));
            Assert.False(File.Exists(Path.Combine(Installed, "config.xml")));
            Assert.False(File.Exists(Path.Combine(Installed, "config.old")));
        }

        [Fact]
        public void P_ResetsFirstAdminHashAndAddsMissingHash()
        {
            Directory.CreateDirectory(Installed);
            string userXml = Path.Combine(Installed, "user.xml");
            string users = new XElement("Users",
                new XElement("User", new XElement("Name", "bob"), new XElement("PasswordHash", "b")),
                new XElement("User", new XElement("Name", "ADMIN"), new XElement("PasswordHash", "first")),
                new XElement("User", new XElement("Name", "admin"), new XElement("PasswordHash", "second"))).ToString();
            File.WriteAllText(userXml, users);

            Assert.Equal(0, Run("/p"));

            // The untouched user file is backed up as user.old.
            Assert.Equal(users, File.ReadAllText(Path.Combine(Installed, "user.old")));
            string[] hashes = XDocument.Load(userXml).Root.Elements("User").Select(u => (string)u.Element("PasswordHash")).ToArray();
            // Only the first user whose name matches admin in any case, here ADMIN, gets the fixed
            // hash. Later matches and other users keep their hashes.
            Assert.Equal(new[] { "b", "<DEFAULT_ADMIN_PASSWORD_HASH>", "second" }, hashes);

            File.WriteAllText(userXml, new XElement("Users", new XElement("User", new XElement("Name", "Admin"))).ToString());
            Assert.Equal(0, Run("/p"));
            // An admin with no PasswordHash element gets one added.
            Assert.Equal("<DEFAULT_ADMIN_PASSWORD_HASH>", (string)XDocument.Load(userXml).Root.Element("User").Element("PasswordHash"));
        }

        [Fact]
        public void UsageAndMissingInstalledFolderExitWithOne()
        {
            // No arguments, an unknown switch and two switches all give exit code 1. The
            // constructor removed the installed folder, so these calls also run without it.
            Assert.Equal(1, Run());
            Assert.Equal(1, Run("/x"));
            Assert.Equal(1, Run("/f", "/p"));
        }
    }
}
