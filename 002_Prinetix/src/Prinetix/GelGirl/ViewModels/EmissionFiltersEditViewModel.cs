using System;
using System.Collections.ObjectModel;
using System.Xml;
using System.IO;
using Prinetix.WPF.Framework.Patterns;
using Prinetix.ImagingSystem;
using System.Windows.Threading;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// Edits the emission filter names on a cloned working copy, so the owner's filters stay
    /// unchanged until the changes are saved.
    /// </summary>
    public class EmissionFiltersEditViewModel : ViewModelBase
    {
        private GelManSystemViewModel _Owner;

        // Emission Filter Selected from UI
        private FilterWheelType lastSelectedEmissionFilter = null;
        private FilterWheelType _SelectedEmissionFilter  = new FilterWheelType();
        private String _DisplayName = string.Empty;

        // Emission Filter Collection
        private ObservableCollection<FilterWheelType> _EmissionFiltersWorkingCopy  = new ObservableCollection<FilterWheelType>();
        private ObservableCollection<FilterWheelType> _EmissionFilters = new ObservableCollection<FilterWheelType>();

        // Commands
        private RelayCommand _SaveChangesCommand;

        //Flags
        private Boolean _IsFilterChanged;

        /// <summary>
        /// Public constructor. _Owner is GelManSystemViewModel
        /// </summary>
        /// <param name="owner"></param>
        public EmissionFiltersEditViewModel(GelManSystemViewModel owner)
        {
            _Owner = owner;
        }

        public EmissionFiltersEditViewModel()
        {
        }

        public GelManSystemViewModel Owner
        {
            get
            {
                return _Owner;
            }
        }

        /// <summary>
        /// Gets or sets the emission filter collection.
        /// </summary>
        public ObservableCollection<FilterWheelType> EmissionFilters
        {
            get
            {
                if (_EmissionFilters != null)
                {
                    _EmissionFilters = null;
                }
                
                // A new collection is returned on each read from the working copy, so the edits
                // show while the owner's list stays as it was.
                _EmissionFilters = new ObservableCollection<FilterWheelType>(_EmissionFiltersWorkingCopy);
                return _EmissionFilters;
            }
            set
            {
                if (_EmissionFilters != value)
                {
                    _EmissionFilters = value;
                    OnPropertyChanged("EmissionFilters");
                }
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
                    // Only shows the selected filter's name; a selection alone is not a change.
                    _DisplayName = _SelectedEmissionFilter.DisplayName;
                    OnPropertyChanged("DisplayName");

                    // Move the filter wheel to display the selected filter image sample
                    lastSelectedEmissionFilter = this.Owner.SelectedApplication.SelectedImageChannel.SelectedEmissionFilter;
                    ImageChannelSettings channel = this.Owner.SelectedApplication.SelectedImageChannel;
                    channel.SelectedEmissionFilter = value;

                    Dispatcher dispatcher = this.Owner.ImagingSystemHost.HostDispatcher;
                    ImagingSystemHelper.MoveFilterWheel(channel, dispatcher);
                    // Restores the channel's selection; only the physical wheel position is left
                    // on the chosen filter.
                    this.Owner.SelectedApplication.SelectedImageChannel.SelectedEmissionFilter = lastSelectedEmissionFilter;

                    OnPropertyChanged("SelectedEmissionFilter");
                }
            }
        }

        /// <summary>
        /// Gets or sets the custom name associated with the selected Emission Filter
        /// </summary>
        public String DisplayName
        {
            get
            {
                return _SelectedEmissionFilter.DisplayName;
            }
            set
            {
                if (value.Trim() != _DisplayName)
                {
                    // Need to assign vaue to both _DisplayName for OnPropertyChanged() and _SelectedEmissionFilter.DisplayName to UI
                    _DisplayName = value.Trim();
                    OnPropertyChanged("DisplayName");

                    _SelectedEmissionFilter.DisplayName = _DisplayName;

                    // Update the _EmissionFiltersWorkingCopy. Not changing the _EmissionFilters. This intentionally allows to not confuse the order of the filter after rename
                    _EmissionFiltersWorkingCopy = new ObservableCollection<FilterWheelType>(_EmissionFilters);
                    OnPropertyChanged("EmissionFilters");

                    _IsFilterChanged = true;
                }
            }
        }

        /// <summary>
        /// Must run before the view binds EmissionFilters; until then the working copy is empty.
        /// </summary>
        public void Initialize()
        {
            // Create a deep copy of the EmissioFilter Collection in GelManSystemViewModel
            _EmissionFiltersWorkingCopy = DeepCopy(Owner.FilterWheelOptions);
        }

        // Creates a deep copy of the collection by cloning each item.
        private static ObservableCollection<FilterWheelType> DeepCopy(ObservableCollection<FilterWheelType> list)
        {
            ObservableCollection<FilterWheelType> tmp = new ObservableCollection<FilterWheelType>();

            foreach (FilterWheelType item in list)
            {
                // Using ICloneable for a deep copy of the FilterWheelType object.
                tmp.Add((FilterWheelType)item.Clone());
            }

            return tmp;
        }

        /// <summary>
        /// Gets the SaveChangesCommand.
        /// </summary>
        public System.Windows.Input.ICommand SaveChangesCommand
        {
            get
            {
                if (_SaveChangesCommand == null)
                {
                    _SaveChangesCommand = new RelayCommand(ExecuteSaveChangesCommand, CanExecuteSaveChangesCommand);
                }
                return _SaveChangesCommand;
            }
        }

        /// <summary>
        /// Method to invoke when the SaveChangesCommand command is executed.
        /// </summary>
        protected void ExecuteSaveChangesCommand(object parameter)
        {
            _Owner.FilterWheelOptions = null;
            // The owner's options are replaced by the edited copies; every channel's list and
            // selection below is then rebuilt from them.
            _Owner.FilterWheelOptions = new ObservableCollection<FilterWheelType>(_EmissionFiltersWorkingCopy);

            //update the filter for agarose control panel list box for GelManSystemViewModel  
            var emissionFilterList = new System.Collections.Generic.List<FilterWheelType>();
            foreach(FilterWheelType fwt in _Owner.FilterWheelOptions)
            {
                emissionFilterList.Add(fwt);
			}
            // The selected filter is matched again by Position, because the old object is not in
            // the new list.
            int foundPos = _Owner.SelectedApplication.SelectedImageChannel.SelectedEmissionFilter?.Position ?? -1;
            _Owner.SelectedApplication.SelectedImageChannel.EmissionFilters = emissionFilterList;
            foreach (FilterWheelType linq in _Owner.SelectedApplication.SelectedImageChannel.EmissionFilters)
            {
                if (linq.Position == foundPos)
                {
                    _Owner.SelectedApplication.SelectedImageChannel.SelectedEmissionFilter = linq;
                    break;
                }
            }

            for (int i = 0; i < _Owner.Applications.Count; i++)
            {
                _Owner.Applications[i].SelectedImageChannel.EmissionFilters = new System.Collections.Generic.List<FilterWheelType>(emissionFilterList);
                // Channels with no selected filter keep none; the others are matched by Position
                // against the shared list.
                if (_Owner.Applications[i].SelectedImageChannel.SelectedEmissionFilter != null)
                {
                    foundPos = _Owner.Applications[i].SelectedImageChannel.SelectedEmissionFilter.Position;
                    foreach (FilterWheelType linq in _Owner.SelectedApplication.SelectedImageChannel.EmissionFilters)
                    {
                        if (linq.Position == foundPos)
                        {
                            _Owner.Applications[i].SelectedImageChannel.SelectedEmissionFilter = linq;
                            break;
                        }
                    }
				}
            }
            

            //update Xml file.
            UpdateEmissionFilter();
            _Owner.BuildFlatField.UpdateEmissionFilters();
            _Owner.DeleteFlatField.UpdateEmissionFilters();
            _Owner.FocusCalibration.UpdateEmissionFilters();

            //move to the new saved filter
            ImageChannelSettings channel = this.Owner.SelectedApplication.SelectedImageChannel;
            Dispatcher dispatcher = this.Owner.ImagingSystemHost.HostDispatcher;
            // Moves the wheel back to the selected channel's filter, because selecting filters for
            // preview may have left it elsewhere.
            ImagingSystemHelper.MoveFilterWheel(channel, dispatcher);
            _IsFilterChanged = false;
        }

        /// <summary>
        /// Method to check whether the SaveChangesCommand command can be executed.
        /// </summary>
        protected bool CanExecuteSaveChangesCommand(object parameter)
        {
            return _IsFilterChanged;
        }

        /// <summary>
        /// This method writes the new emission filters to the XML-based instrument configuration file.
        /// </summary>
        public void UpdateEmissionFilter()
        {
            String path = Owner.CommonAppDataPath;
            String filename = "filter.xml";
            String xmlFilePath = Path.Combine(path, filename);

            if (!File.Exists(xmlFilePath))
            {
                // The file is only updated, never created; without it the save throws here after
                // the in-memory lists have already changed.
                throw new Exception("Missing system configuration file.");
            }

            // We need to update the file by read the values from the UI object.
            XmlDocument doc = new XmlDocument();
            // With no resolver, the load does not fetch external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(xmlFilePath);

            XmlNodeList oldFilter = doc.GetElementsByTagName("Filter");

            for (int i = 0; i < oldFilter.Count; i++)
            {
                // A Filter element without Position or DisplayName attributes throws a
                // NullReferenceException here and below.
                String position = oldFilter[i].Attributes["Position"].Value;

                foreach (FilterWheelType uiFilter in this._Owner.FilterWheelOptions)
                {
                    // Elements are matched to filters by position, compared as text; positions not
                    // in the list keep their old names.
                    if (position == uiFilter.Position.ToString())
                    {
                        oldFilter[i].Attributes["DisplayName"].Value = uiFilter.DisplayName;
                        break;
                    }
                }   
            }

            doc.Save(xmlFilePath); 
        }
    }
}
