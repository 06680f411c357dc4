using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Prinetix.WPF.Framework.Patterns;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// A user of user.xml.
    /// </summary>
    public class UserProfile
    {
        public string UserName { get; set; }
        public string FullName { get; set; }
        public bool IsAutoSaveEnabled { get; set; }
        public string LastUsedApplication { get; set; }
    }

    /// <summary>
    /// The users of user.xml in the application data folder (a root of User elements, each with Name, FullName,
    /// PasswordHash and IsAutoSaveEnabled) and the login form. A password is stored as the
    /// lower-case hex SHA-256 hash of its UTF-8 bytes.
    /// </summary>
    public class UserSettingsViewModel : ViewModelBase
    {
        private static readonly UserProfile NoUser = new UserProfile { UserName = string.Empty, FullName = string.Empty };

        private readonly GelManSystemViewModel _Owner;
        private XDocument _Users;
        private string _UserXmlPath;
        private UserProfile _CurrentUser = NoUser;
        private string _UserName = string.Empty;
        private string _ErrorMessage = string.Empty;

        public UserSettingsViewModel(GelManSystemViewModel owner)
        {
            _Owner = owner;
        }

        /// <summary>
        /// Reads the application data folder's user.xml.
        /// </summary>
        public void Initialize()
        {
            Load(Path.Combine(_Owner.CommonAppDataPath, "user.xml"));
        }

        /// <summary>
        /// Reads the users of a user.xml; without the file there are none.
        /// </summary>
        public void Load(string userXmlPath)
        {
            _UserXmlPath = userXmlPath;
            _Users = File.Exists(userXmlPath) ? XDocument.Load(userXmlPath) : new XDocument(new XElement("Users"));
        }

        /// <summary>The logged-in user; a guest with empty names while nobody is logged in.</summary>
        public UserProfile CurrentUser
        {
            get { return _CurrentUser; }
            private set
            {
                _CurrentUser = value;
                OnPropertyChanged("CurrentUser");
            }
        }

        public string UserName
        {
            get { return _UserName; }
            set
            {
                _UserName = value;
                OnPropertyChanged("UserName");
            }
        }

        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            private set
            {
                _ErrorMessage = value;
                OnPropertyChanged("ErrorMessage");
            }
        }

        public static string HashPassword(string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b => b.ToString("x2")).ToArray());
            }
        }

        private XElement FindUser(string userName)
        {
            return _Users.Root.Elements("User").FirstOrDefault(u => string.Equals((string)u.Element("Name"), userName.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The user whose stored hash matches the password's; null, with the reason in ErrorMessage, otherwise.
        /// </summary>
        public UserProfile Authenticate(string userName, string password)
        {
            XElement user = FindUser(userName);
            if (user == null || !string.Equals((string)user.Element("PasswordHash"), HashPassword(password), StringComparison.OrdinalIgnoreCase))
            {
                ErrorMessage = "The user name or password is incorrect.";
                return null;
            }

            ErrorMessage = string.Empty;
            return new UserProfile
            {
                UserName = (string)user.Element("Name"),
                FullName = (string)user.Element("FullName") ?? (string)user.Element("Name"),
                IsAutoSaveEnabled = (bool?)user.Element("IsAutoSaveEnabled") ?? false
            };
        }

        /// <summary>
        /// Logs the user in when the password is right, and opens image capture.
        /// </summary>
        public bool Login(string userName, string password)
        {
            UserProfile user = Authenticate(userName, password);
            if (user == null)
                return false;
            CurrentUser = user;
            _Owner.UserLoggedIn = true;
            _Owner.GelManMode = GelManMode.ImageCapture;
            return true;
        }

        /// <summary>
        /// Returns to the login form, which logs the user out (ClearFormObjects).
        /// </summary>
        public void Logout()
        {
            _Owner.GelManMode = GelManMode.Login;
        }

        /// <summary>
        /// Stores the hash of the user's new password in user.xml.
        /// </summary>
        public void ChangePassword(string userName, string password)
        {
            FindUser(userName).SetElementValue("PasswordHash", HashPassword(password));
            _Users.Save(_UserXmlPath);
        }

        /// <summary>
        /// Clears the login form and, when a user was logged in, removes the user's custom apps and the user.
        /// </summary>
        public void ClearFormObjects()
        {
            if (_CurrentUser != NoUser)
            {
                _Owner.RemoveCustomApps();
                CurrentUser = NoUser;
            }
            UserName = string.Empty;
            ErrorMessage = string.Empty;
        }
    }
}
