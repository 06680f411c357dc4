using Prinetix.WPF.Framework.Patterns;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// The settings page's password reset (ResetPasswordControl): a new password for the logged-in user.
    /// </summary>
    public class AdminSettingsViewModel : ViewModelBase
    {
        private readonly GelManSystemViewModel _Owner;
        private string _Message = string.Empty;

        public AdminSettingsViewModel(GelManSystemViewModel owner)
        {
            _Owner = owner;
        }

        public string Message
        {
            get { return _Message; }
            private set
            {
                _Message = value;
                OnPropertyChanged("Message");
            }
        }

        /// <summary>
        /// Stores the new password when both entries match and are not empty.
        /// </summary>
        public bool ResetPassword(string newPassword, string confirmPassword)
        {
            if (string.IsNullOrEmpty(_Owner.UserSettings.CurrentUser.UserName))
                Message = "Log in to reset the password.";
            else if (string.IsNullOrEmpty(newPassword) || newPassword != confirmPassword)
                Message = "The passwords are empty or do not match.";
            else
            {
                _Owner.UserSettings.ChangePassword(_Owner.UserSettings.CurrentUser.UserName, newPassword);
                Message = "The password was reset.";
                return true;
            }
            return false;
        }
    }
}
