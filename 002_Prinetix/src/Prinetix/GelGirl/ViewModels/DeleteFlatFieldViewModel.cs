/*
 * Lets a user pick an emission filter, lighting type, aperture and tray from the owner's option
 * lists, checks whether the owner's master library holds a flat field image for that combination,
 * and deletes both the file and its dictionary entry. The lookup key joins the four Position
 * values with "x". Each selection setter clears the deleted flag and raises a change for
 * IsMatchingFlatFound; re-reading that property recomputes the match, updates the status text and
 * caches the flag. The delete command's CanExecute reads only that cached flag, so the command
 * follows whatever the getter last computed. The owner constructor is required, since the option
 * lists and the match check dereference the owner.
 */
using System;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using Prinetix.WPF.Framework.Patterns;
using Prinetix.ImagingSystem;

namespace Prinetix.GelGirl.ViewModels
{
    public class DeleteFlatFieldViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplies the four option lists and MasterLibrary.FlatDictionary, which is the only
        /// record this class consults to decide whether a flat exists.
        /// </summary>
        private GelManSystemViewModel _Owner;

        private string _DeleteFlatFieldStatus = string.Empty;
        private FilterWheelType _SelectedEmissionFilter;
        private ObservableCollection<FilterWheelType> _EmissionFilters;
        private LightingType _SelectedLightType;
        protected ObservableCollection<LightingType> _LightingTypes;
        private ApertureType _SelectedApertureType;
        private ObservableCollection<ApertureType> _ApertureTypes;
        private TrayType _SelectedTrayType;
        private ObservableCollection<TrayType> _TrayTypes;
        /// <summary>
        /// Written by the IsMatchingFlatFound getter and read by
        /// CanExecuteDeleteFlatFieldImageCommand, so command enablement lags until the getter runs
        /// again.
        /// </summary>
        private bool _IsMatchingFlatFound;
        /// <summary>
        /// Set after a successful delete so that the following no-match refresh keeps the success
        /// message instead of replacing it; every selection change clears it again.
        /// </summary>
        private bool _IsFileDeleted;

        //Commands
        private RelayCommand _DeleteFlatFieldImageCommand;

        public DeleteFlatFieldViewModel(GelManSystemViewModel owner)
        {
            _Owner = owner;
        }

        /// <summary>
        /// Leaves _Owner null, so the option lists, UpdateEmissionFilters and the match check throw
        /// NullReferenceException if used.
        /// </summary>
        public DeleteFlatFieldViewModel()
        {
        }

        public GelManSystemViewModel Owner
        {
            get
            {
                return _Owner;
            }
        }

        public FilterWheelType SelectedEmissionFilter
        {
            get
            {
                return _SelectedEmissionFilter;
            }
            set
            {
                if (value != _SelectedEmissionFilter)
                {
                    _SelectedEmissionFilter = value;
                    // A new selection makes any earlier success message stale, so a no-match
                    // result may overwrite the status again.
                    _IsFileDeleted = false;
                    OnPropertyChanged("SelectedEmissionFilter");
                    // Notifying IsMatchingFlatFound makes bindings re-read its getter, which is
                    // where the match and status are recomputed.
                    OnPropertyChanged("IsMatchingFlatFound");
                }
            }
        }

        public ObservableCollection<FilterWheelType> EmissionFilters
        {
            get
            {
                if (_EmissionFilters != null)
                {
                    _EmissionFilters.Clear();
                    _EmissionFilters = null;
                }
                // Each read builds a new collection from the owner's current options, so raising
                // "EmissionFilters" publishes the latest list; the previous collection is emptied
                // first, which also empties anything still bound to it.
                _EmissionFilters = new ObservableCollection<FilterWheelType>(Owner.FilterWheelOptions);

                return _EmissionFilters;
            }
        }

        /// <summary>
        /// Shows the emission filters that EmissionFiltersEditViewModel saved, the selected one matched by position.
        /// </summary>
        public void UpdateEmissionFilters()
        {
            // Captured before the notification; the match uses Position rather than reference
            // because a saved list can hold different filter instances.
            FilterWheelType selected = _SelectedEmissionFilter;
            OnPropertyChanged("EmissionFilters");
            if (selected != null)
                SelectedEmissionFilter = Owner.FilterWheelOptions.FirstOrDefault(f => f.Position == selected.Position);
        }

        public LightingType SelectedLightType
        {
            get
            {
                return _SelectedLightType;
            }
            set
            {
                if (value != _SelectedLightType)
                {
                    _SelectedLightType = value;
                    _IsFileDeleted = false;
                    OnPropertyChanged("SelectedLightType");
                    OnPropertyChanged("IsMatchingFlatFound");
                }
            }
        }

        public ObservableCollection<LightingType> LightingTypes
        {
            get
            {
                if (_LightingTypes != null)
                {
                    _LightingTypes.Clear();
                    _LightingTypes = null;
                }
                _LightingTypes = new ObservableCollection<LightingType>(Owner.LightingTypeOptions);
                return _LightingTypes;
            }
        }

        public ApertureType SelectedApertureType
        {
            get
            {
                return _SelectedApertureType;
            }
            set
            {
                if (value != _SelectedApertureType)
                {
                    _SelectedApertureType = value;
                    _IsFileDeleted = false;
                    OnPropertyChanged("SelectedApertureType");
                    OnPropertyChanged("IsMatchingFlatFound");
                }
            }
        }

        public ObservableCollection<ApertureType> ApertureTypes
        {
            get
            {
                if (_ApertureTypes != null)
                {
                    _ApertureTypes.Clear();
                    _ApertureTypes = null;
                }
                _ApertureTypes = new ObservableCollection<ApertureType>(Owner.ApertureTypeOptions);
                return _ApertureTypes;
            }
        }

        public TrayType SelectedTrayType
        {
            get
            {
                return _SelectedTrayType;
            }
            set
            {
                if (value != _SelectedTrayType)
                {
                    _SelectedTrayType = value;
                    _IsFileDeleted = false;
                    OnPropertyChanged("SelectedTrayType");
                    OnPropertyChanged("IsMatchingFlatFound");
                }
            }
        }

        public ObservableCollection<TrayType> TrayTypes
        {
            get
            {
                if (_TrayTypes != null)
                {
                    _TrayTypes.Clear();
                    _TrayTypes = null;
                }

                _TrayTypes = new ObservableCollection<TrayType>(Owner.TrayTypeOptions);
                return _TrayTypes;
            }
        }

        public bool IsMatchingFlatFound
        {
            get
            {
                // When any of the four selections is null, the cached flag and the status text
                // stay as they were.
                if (_SelectedEmissionFilter != null && _SelectedLightType != null && _SelectedApertureType != null && _SelectedTrayType != null)
                {
                    // For example, filter 2, light 1, aperture 3 and tray 0 give "2x1x3x0"; the
                    // delete command builds the same key, so both must stay in this format.
                    String key = _SelectedEmissionFilter.Position + "x" + _SelectedLightType.Position + "x" + _SelectedApertureType.Position + "x" + _SelectedTrayType.Position;

                    //Check the flat dictionary.
                    if (_Owner.MasterLibrary.FlatDictionary.ContainsKey(key))
                    {
                        _IsMatchingFlatFound = true;
                        DeleteFlatFieldStatus = "A matching flat field image found.";
                    }
                    else
                    {
                        _IsMatchingFlatFound = false;
                        // After a delete, the refresh reaches this branch with no entry left, and
                        // the flag keeps the success message visible.
                        if (!_IsFileDeleted)
                        {
                            DeleteFlatFieldStatus = "No matching flat field image found.";
                        }
                    }
                }
                return _IsMatchingFlatFound;
            }
            set
            {
                // Notifies only on a real change.
                if (_IsMatchingFlatFound != value)
                {
                    _IsMatchingFlatFound = value;
                    OnPropertyChanged("IsMatchingFlatFound");
                }
            }
        }

        public String DeleteFlatFieldStatus
        {
            get
            {
                return _DeleteFlatFieldStatus;
            }
            set
            {
                // Skipping equal values avoids redundant notifications when the same status is
                // reassigned on every match check.
                if (_DeleteFlatFieldStatus != value)
                {
                    _DeleteFlatFieldStatus = value;
                    OnPropertyChanged("DeleteFlatFieldStatus");
                }
            }
        }

        /// <summary>
        /// Gets the DeleteFlatFieldImageCommand.
        /// </summary>
        public System.Windows.Input.ICommand DeleteFlatFieldImageCommand
        {
            get
            {
                if (_DeleteFlatFieldImageCommand == null)
                {
                    // Created once and reused for every read.
                    _DeleteFlatFieldImageCommand = new RelayCommand(ExecuteDeleteFlatFieldImageCommand, CanExecuteDeleteFlatFieldImageCommand);
                }
                return _DeleteFlatFieldImageCommand;
            }
        }

        /// <summary>
        /// Method to invoke when the DeleteFlatFieldImageCommand command is executed.
        /// </summary>
        protected void ExecuteDeleteFlatFieldImageCommand(object parameter)
        {
            // Selections can be null before the user has chosen all four, so nothing happens then.
            if ((_SelectedEmissionFilter == null ||
                 _SelectedLightType == null ||
                 _SelectedApertureType == null ||
                 _SelectedTrayType == null))
            {
                return;
            }

            String key = _SelectedEmissionFilter.Position + "x" + _SelectedLightType.Position + "x" + _SelectedApertureType.Position + "x" + _SelectedTrayType.Position;

            if (_Owner.MasterLibrary.FlatDictionary.ContainsKey(key))
            {
                // The entry must be read before removal because it holds the file path.
                MasterFileViewModel flatFile = _Owner.MasterLibrary.FlatDictionary[key];
                //Delete the physical flat file.
                try
                {
                    // If this throws, the method returns after the message box, leaving the
                    // dictionary entry and the cached flag unchanged, so the combination still
                    // reports a match.
                    System.IO.File.Delete(flatFile.FileInfo.FullName);
                    _IsFileDeleted = true;
                    DeleteFlatFieldStatus = "Successfully delete the flat field image file.";
                }
                catch (Exception exp)
                {
                    MessageBox.Show(String.Format("Error deleting the flat field file: {0}", exp.Message));
                    return;
                }

                //Remove key from the flat dictionary.
                _Owner.MasterLibrary.FlatDictionary.Remove(key);
                // Re-running the getter now finds no entry and sets the cached flag to false,
                // which CanExecute then reports.
                OnPropertyChanged("IsMatchingFlatFound");
            }
        }

        /// <summary>
        /// Method to check whether the DeleteFlatFieldImageCommand command can be executed.
        /// </summary>
        protected bool CanExecuteDeleteFlatFieldImageCommand(object parameter)
        {
            // Returns the cached value without rebuilding the key or checking the dictionary.
            return _IsMatchingFlatFound;
        }

    }
}
