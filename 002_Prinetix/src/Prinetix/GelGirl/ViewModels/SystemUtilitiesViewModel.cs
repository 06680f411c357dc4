/*
 * Backs the system utilities window with three independent tools, all acting through the owner's
 * hardware objects and ImagingSystemHelper. The LED switch reads and writes DarkRoom's blink
 * state. The two focus commands move the focus motor one step and then read its position back. UVT
 * leveling sets the selected channel's filter, aperture and light, then runs UVTFocusMetricCommand
 * through the owner. IsUVTLevelingStarted is the shared flag that enables Start or Cancel; it is
 * set before the command runs and cleared when the command completes.
 */
using System.Windows.Input;
using Prinetix.CommandLib;
using Prinetix.ImagingSystem;
using Prinetix.WPF.Framework.Patterns;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// The system utilities window: the white LED's flashing in live mode, manual focus moves, and UVT leveling
    /// (UVTFocusMetricCommand on the selected application's channel).
    /// </summary>
    public class SystemUtilitiesViewModel : ViewModelBase
    {
        private readonly GelManSystemViewModel _Owner;
        private bool _IsUVTLevelingStarted;
        private string _UVTLevelingStatus = string.Empty;
        private int _FocusPosition;
        private ICommand _MoveClockwiseCommand;
        private ICommand _MoveCounterclockwiseCommand;
        private ICommand _StartUVTLevelingCommand;
        private ICommand _CancelUVTLevelingCommand;

        public SystemUtilitiesViewModel(GelManSystemViewModel owner)
        {
            _Owner = owner;
        }

        /// <summary>Flashes the white LED with the shutter in live mode; off keeps it lit.</summary>
        public bool IsLEDFlashEnabled
        {
            get { return _Owner.DarkRoom.IsLEDBlinkEnabled; }
            set
            {
                // WhiteLEDBlinkEnable is called only when the requested value differs from
                // DarkRoom's current one. The notification is raised either way, so the check box
                // rereads DarkRoom's actual state.
                if (value != _Owner.DarkRoom.IsLEDBlinkEnabled)
                    _Owner.DarkRoom.WhiteLEDBlinkEnable();
                OnPropertyChanged("IsLEDFlashEnabled");
            }
        }

        /// <summary>
        /// Stays 0 until UpdateFocusPosition first reads the board; the setter is private, so only
        /// that read changes it.
        /// </summary>
        public int FocusPosition
        {
            get { return _FocusPosition; }
            private set
            {
                _FocusPosition = value;
                OnPropertyChanged("FocusPosition");
            }
        }

        /// <summary>Reads the focus motor's position from the controller board.</summary>
        public void UpdateFocusPosition()
        {
            FocusPosition = ImagingSystemHelper.GetFocusMotorPosition(_Owner);
        }

        public ICommand MoveClockwiseCommand
        {
            get
            {
                if (_MoveClockwiseCommand == null)
                {
                    _MoveClockwiseCommand = new RelayCommand(param =>
                    {
                        // Moves one step per click. The position is then read back from the board
                        // rather than counted here, so the display matches the motor.
                        ImagingSystemHelper.MoveFocusMotorClockwise(1, _Owner);
                        UpdateFocusPosition();
                    }, param => !_Owner.IsBusy);
                }
                return _MoveClockwiseCommand;
            }
        }

        public ICommand MoveCounterclockwiseCommand
        {
            get
            {
                if (_MoveCounterclockwiseCommand == null)
                {
                    _MoveCounterclockwiseCommand = new RelayCommand(param =>
                    {
                        ImagingSystemHelper.MoveFocusMotorCounterclockwise(1, _Owner);
                        UpdateFocusPosition();
                    }, param => !_Owner.IsBusy);
                }
                return _MoveCounterclockwiseCommand;
            }
        }

        public bool IsUVTLevelingStarted
        {
            get { return _IsUVTLevelingStarted; }
            private set
            {
                _IsUVTLevelingStarted = value;
                OnPropertyChanged("IsUVTLevelingStarted");
            }
        }

        public string UVTLevelingStatus
        {
            get { return _UVTLevelingStatus; }
            private set
            {
                _UVTLevelingStatus = value;
                OnPropertyChanged("UVTLevelingStatus");
            }
        }

        /// <summary>
        /// Starts UVT leveling on the selected application's channel, with its filter and aperture set and its
        /// light on until the command completes or is cancelled; the corner values go to the log.
        /// </summary>
        public void StartUVTLeveling()
        {
            ImageChannelSettings channel = _Owner.SelectedApplication.SelectedImageChannel;
            // The filter wheel, aperture and lighting are set before the command is built, so the
            // command starts with this channel's filter, aperture and light already in place.
            ImagingSystemHelper.MoveFilterWheel(channel, _Owner.ImagingSystemHost.HostDispatcher);
            ImagingSystemHelper.MoveApertureMotorToPosition(channel.SelectedApertureType.MotorPosition, channel, _Owner.ImagingSystemHost.HostDispatcher);
            ImagingSystemHelper.TurnOnSystemLighting(channel, _Owner.ImagingSystemHost.HostDispatcher);
            // The crop rectangle is chosen by the channel's vertical binning, which is why the
            // start command requires CropRect to be non-null.
            UVTFocusMetricCommand command = new UVTFocusMetricCommand(_Owner.ImagingSystemHost.HostDispatcher, _Owner.Camera,
                channel, _Owner.CropRect[channel.BinningFactor.VerticalBins]);
            // The handler goes through BeginInvokeOnUI, so switching off the lights and updating
            // the bound status happen on the UI thread.
            command.Completed += (sender, state) => _Owner.ImagingSystemHost.BeginInvokeOnUI(() =>
            {
                ImagingSystemHelper.TurnOffAllSystemLighting(_Owner, _Owner.ImagingSystemHost.HostDispatcher);
                IsUVTLevelingStarted = false;
                UVTLevelingStatus = state.Error != null ? state.Error.Message : "UVT leveling " + state.Status + "; the focus metrics are in " + _Owner.LogFilePath;
            });
            // Set before ExecuteCommand, so Start is disabled and Cancel enabled from the moment
            // the command is handed over.
            IsUVTLevelingStarted = true;
            UVTLevelingStatus = "UVT leveling is running.";
            _Owner.ExecuteCommand(command);
        }

        public ICommand StartUVTLevelingCommand
        {
            get
            {
                // Blocks a second start while leveling runs or the owner is busy, and while there
                // is no crop rectangle to index.
                if (_StartUVTLevelingCommand == null)
                    _StartUVTLevelingCommand = new RelayCommand(param => StartUVTLeveling(), param => !_IsUVTLevelingStarted && !_Owner.IsBusy && _Owner.CropRect != null);
                return _StartUVTLevelingCommand;
            }
        }

        public ICommand CancelUVTLevelingCommand
        {
            get
            {
                if (_CancelUVTLevelingCommand == null)
                    _CancelUVTLevelingCommand = new RelayCommand(param => _Owner.CancelCommand(), param => _IsUVTLevelingStarted);
                return _CancelUVTLevelingCommand;
            }
        }
    }
}
