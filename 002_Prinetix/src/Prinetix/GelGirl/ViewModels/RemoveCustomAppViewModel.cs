using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Prinetix.WPF.Framework.Patterns;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// Lists the logged-in user's custom applications and removes one, from the user's files and the
    /// application list.
    /// </summary>
    public class RemoveCustomAppViewModel : ViewModelBase
    {
        private readonly GelManSystemViewModel _Owner;
        private string _SelectedCustomApp;
        private ICommand _RemoveCommand;

        public RemoveCustomAppViewModel(GelManSystemViewModel owner)
        {
            _Owner = owner;
        }

        /// <summary>The user's custom applications, as login, logout, saving and removing change them.</summary>
        public ObservableCollection<string> CustomApps
        {
            get { return _Owner.UserCustomAppList; }
        }

        public string SelectedCustomApp
        {
            get { return _SelectedCustomApp; }
            set
            {
                _SelectedCustomApp = value;
                OnPropertyChanged("SelectedCustomApp");
            }
        }

        public void RemoveCustomApp(string name)
        {
            _Owner.DeleteUserCustomApplication(name);
            GelManApplication app = _Owner.Applications.FirstOrDefault(a => a.Name == name);
            if (app != null)
            {
                // Reselected first, so the capture list never selects the removed app's empty place.
                if (_Owner.SelectedApplication == app)
                    _Owner.SelectedApplication = _Owner.Applications.First(a => a != app);
                _Owner.Applications.Remove(app);
            }
            _Owner.CustomAppList.Remove(name);
            _Owner.UserCustomAppList.Remove(name);
            _Owner.HasCustomApplication = _Owner.UserCustomAppList.Count > 0;
            OnPropertyChanged("CustomApps");
        }

        public ICommand RemoveCommand
        {
            get
            {
                if (_RemoveCommand == null)
                    _RemoveCommand = new RelayCommand(param => RemoveCustomApp(_SelectedCustomApp), param => _SelectedCustomApp != null);
                return _RemoveCommand;
            }
        }
    }
}
