/*
 * Backs a device selection screen. DeviceSelectionViewModel keeps the connectivity method, the
 * automatic or manual configuration mode, the cash register type, the baud rate and the LAN
 * address and port, and raises notifications for each dependent value by hand. Setting the method,
 * mode or register type cascades: visibility flags are re-announced, Daisy is dropped from the
 * register types while LAN is chosen, and in manual LAN mode the port is reset to that type's
 * default. Display names come from i18nProvider. The other classes are list items and holders for
 * discovered Bluetooth and serial devices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using MineLia.Abstractions;
using MineLia.System.Constants.Enums;
using MineLia.Models;
using MineLia.Models.Bluetooth;
using MineLia.Models.Serial;
using MineLia.Providers.i18n;
using MineLia.Services;
using MineLia.Services.SerialCommunication.Interfaces;

namespace MineLia.ViewModels
{
     /// <summary>
     /// This class implements INotifyPropertyChanged itself instead of deriving from BaseViewModel.
     /// Every notification therefore passes the property name explicitly.
     /// </summary>
     public class DeviceSelectionViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        // Available connectivity methods
        public ObservableCollection<ConnectivityMethodViewModel> ConnectivityMethods { get; } = new();
        
        // Available cash register types for manual configuration
        public ObservableCollection<CashRegisterType> AvailableCashRegisterTypes { get; } = new()
        {
            CashRegisterType.Datecs,
            CashRegisterType.Daisy,
            CashRegisterType.Tremol
        };
        
        /// <summary>
        /// The initial method is Bluetooth. The configuration mode field starts at its enum's
        /// default value.
        /// </summary>
        private ConnectivityMethod _selectedConnectivityMethod = ConnectivityMethod.Bluetooth;
        
        // Display names for UI (translated)
        public string SelectedConnectivityMethodDisplayName => 
            GetConnectivityMethodDisplayName(SelectedConnectivityMethod);
        /// <summary>
        /// These computed names are not re-announced on their own; the matching setters and Refresh
        /// methods raise them.
        /// </summary>
        public string SelectedConfigurationDisplayName => 
            GetConfigurationDisplayName(_selectedConfigurationMode);
        public string SelectedCashRegisterTypeDisplayName => 
            GetCashRegisterTypeDisplayName(_selectedCashRegisterType);
        public string SelectedBaudRateDisplayName => 
            _selectedBaudRate.ToString();
        
        // Returns the translated display name for a ConnectivityMethod
        public string GetConnectivityMethodDisplayName(ConnectivityMethod method) => method switch
        {
            ConnectivityMethod.Bluetooth => i18nProvider.GetUIText("CONNECTIVITY_OPTION_BLUETOOTH"),
            ConnectivityMethod.Serial    => i18nProvider.GetUIText("CONNECTIVITY_OPTION_SERIAL"),
            ConnectivityMethod.LAN       => i18nProvider.GetUIText("CONNECTIVITY_OPTION_LAN"),
            _                            => method.ToString()
        };

        // Returns the translated display name for a DeviceSelectionConfigurationMode
        public string GetConfigurationDisplayName(DeviceSelectionConfigurationMode mode) => mode switch
        {
            DeviceSelectionConfigurationMode.Automatic => i18nProvider.GetUIText("CONFIGURATION_OPTION_AUTOMATIC"),
            DeviceSelectionConfigurationMode.Manual    => i18nProvider.GetUIText("CONFIGURATION_OPTION_MANUAL"),
            _                                          => mode.ToString()
        };
        
        // Returns the translated display name for a CashRegisterType
        public string GetCashRegisterTypeDisplayName(CashRegisterType type) => type switch
        {
            CashRegisterType.Datecs => i18nProvider.GetUIText("CASH_REGISTER_TYPE_DATECS"),
            CashRegisterType.Daisy  => i18nProvider.GetUIText("CASH_REGISTER_TYPE_DAISY"),
            CashRegisterType.Tremol => i18nProvider.GetUIText("CASH_REGISTER_TYPE_TREMOL"),
            _                       => type.ToString()
        };

        /// <summary>
        /// These flags derive from the current fields. IsBaudRateVisible needs both manual mode and
        /// Serial. IsLanVisible depends only on the method, so the LAN fields show in automatic
        /// mode too.
        /// </summary>
        public bool IsManualMode => _selectedConfigurationMode == DeviceSelectionConfigurationMode.Manual;
        public bool IsBaudRateVisible => IsManualMode && _selectedConnectivityMethod == ConnectivityMethod.Serial;
        public bool IsLanVisible => _selectedConnectivityMethod == ConnectivityMethod.LAN;

        // Manual configuration properties
        private CashRegisterType _selectedCashRegisterType = CashRegisterType.Datecs;
        /// <summary>
        /// The starting rate is 9600, the first entry in AvailableBaudRates. The setter accepts any
        /// integer and does not check it against that list.
        /// </summary>
        private int _selectedBaudRate = 9600;
        private string _lanIpAddress = string.Empty;
        /// <summary>
        /// The port is kept as text. Defaults from GetDefaultLanPort are written as their string
        /// form, for example "4444".
        /// </summary>
        private string _lanPort = string.Empty;
        
        public string LanIpAddress
        {
            get => _lanIpAddress;
            set
            {
                if (_lanIpAddress != value)
                {
                    _lanIpAddress = value;
                    OnPropertyChanged(nameof(LanIpAddress));
                }
            }
        }

        public string LanPort
        {
            get => _lanPort;
            set
            {
                if (_lanPort != value)
                {
                    _lanPort = value;
                    OnPropertyChanged(nameof(LanPort));
                }
            }
        }

        // UI state properties
        private bool _isPickerEnabled = true;
        private bool _areSelectionItemsVisible = true;

        public bool IsPickerEnabled
        {
            get => _isPickerEnabled;
            set
            {
                if (_isPickerEnabled != value)
                {
                    _isPickerEnabled = value;
                    OnPropertyChanged(nameof(IsPickerEnabled));
                }
            }
        }

        public bool AreSelectionItemsVisible
        {
            get => _areSelectionItemsVisible;
            set
            {
                if (_areSelectionItemsVisible != value)
                {
                    _areSelectionItemsVisible = value;
                    OnPropertyChanged(nameof(AreSelectionItemsVisible));
                }
            }
        }
        
        public CashRegisterType SelectedCashRegisterType
         {
             get => _selectedCashRegisterType;
             set
             {
                 if (_selectedCashRegisterType != value)
                 {
                     _selectedCashRegisterType = value;
                     OnPropertyChanged(nameof(SelectedCashRegisterType));
                     OnPropertyChanged(nameof(SelectedCashRegisterTypeDisplayName));
                     // In manual LAN mode this rewrites LanPort for the new type. For example,
                     // switching to Tremol sets "4444", replacing any port typed earlier.
                     ApplyDefaultLanPortForType();
                 }
             }
         }
        public int SelectedBaudRate
        {
            get => _selectedBaudRate;
            set
            {
                if (_selectedBaudRate != value)
                {
                    _selectedBaudRate = value;
                    OnPropertyChanged(nameof(SelectedBaudRate));
                    OnPropertyChanged(nameof(SelectedBaudRateDisplayName));
                }
            }
        }
        
        // Available baud rates for serial connection
        public static readonly int[] AvailableBaudRates = { 9600, 19200, 38400, 57600, 115200 };
        
        private DeviceSelectionConfigurationMode _selectedConfigurationMode;
        
         public DeviceSelectionConfigurationMode SelectedConfigurationMode
        {
            get => _selectedConfigurationMode;
            set
            {
                if (_selectedConfigurationMode != value)
                {
                    _selectedConfigurationMode = value;
                     OnPropertyChanged(nameof(SelectedConfigurationMode));
                     OnPropertyChanged(nameof(SelectedConfigurationDisplayName));
                     OnPropertyChanged(nameof(IsManualMode));
                     OnPropertyChanged(nameof(IsBaudRateVisible));
                     // Switching into manual mode while LAN is chosen fills in the type's default
                     // port. Switching to automatic leaves LanPort unchanged.
                     ApplyDefaultLanPortForType();
                }
            }
        }
        
         public ConnectivityMethod SelectedConnectivityMethod
        {
            get => _selectedConnectivityMethod;
            set
            {
                if (_selectedConnectivityMethod != value)
                {
                    // The field must be assigned before the steps below, because IsLanVisible
                    // reads it when the register types and the default port are updated.
                    _selectedConnectivityMethod = value;
                     OnPropertyChanged(nameof(SelectedConnectivityMethod));
                     OnPropertyChanged(nameof(SelectedConnectivityMethodDisplayName));
                     OnPropertyChanged(nameof(IsBaudRateVisible));
                     OnPropertyChanged(nameof(IsLanVisible));
                     // Trace for manual mode with Daisy, switching to LAN: Daisy becomes Datecs,
                     // whose setter sets the port to "3999". The next call computes "3999" again,
                     // which the LanPort setter ignores as unchanged.
                     UpdateAvailableCashRegisterTypes();
                     ApplyDefaultLanPortForType();
                }
            }
        }
        
        // Update available cash register types based on connectivity method
        private void UpdateAvailableCashRegisterTypes()
        {
            if (IsLanVisible)
            {
                // For LAN, Daisy protocol does not support LAN. If user had Daisy selected, switch to Datecs.
                if (_selectedCashRegisterType == CashRegisterType.Daisy)
                {
                    SelectedCashRegisterType = CashRegisterType.Datecs;
                }
                
                // Removing an absent item does nothing, so choosing LAN repeatedly is harmless.
                // ObservableCollection raises its own collection notification for bound pickers.
                AvailableCashRegisterTypes.Remove(CashRegisterType.Daisy);
            }
            else
            {
                if (!AvailableCashRegisterTypes.Contains(CashRegisterType.Daisy))
                {
                    // Insert Daisy back into the proper position (Datecs, Daisy, Tremol)
                    AvailableCashRegisterTypes.Insert(1, CashRegisterType.Daisy);
                }
            }
        }

        public static int GetDefaultLanPort(CashRegisterType type)
        {
            return type switch
            {
                CashRegisterType.Tremol => 4444,
                _ => 3999 // Datecs and Daisy use 3999
            };
        }

        private void ApplyDefaultLanPortForType()
        {
            // Defaults apply only in manual mode with LAN chosen. In every other case LanPort is
            // left as the user set it.
            if (IsLanVisible && IsManualMode)
            {
                LanPort = GetDefaultLanPort(_selectedCashRegisterType).ToString();
            }
        }
        
        public DeviceSelectionViewModel()
        {
            // Only the Bluetooth entry is added here. Its Name and Description are fixed English
            // strings, unlike the translated display names above.
            ConnectivityMethods.Add(new ConnectivityMethodViewModel
            {
                Method = ConnectivityMethod.Bluetooth,
                Name = "Bluetooth",
                Description = "Connect via Bluetooth to paired devices"
            });
        }
        
        /// <summary>
        /// These methods raise notifications without changing any value, so bindings re-read the
        /// translated display names.
        /// </summary>
        public void RefreshConnectivityDisplayName()
        {
            OnPropertyChanged(nameof(SelectedConnectivityMethodDisplayName));
        }
        
        public void RefreshConfigurationDisplayName()
        {
            OnPropertyChanged(nameof(SelectedConfigurationDisplayName));
        }
        
        public void RefreshManualConfigDisplayNames()
        {
            OnPropertyChanged(nameof(SelectedCashRegisterTypeDisplayName));
            OnPropertyChanged(nameof(SelectedBaudRateDisplayName));
        }
    }
    
    /// <summary>
    /// This is a plain data holder without change notification. Edits made after an item is bound
    /// are not pushed to the UI.
    /// </summary>
    public class ConnectivityMethodViewModel
    {
        public ConnectivityMethod Method { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    public class DeviceItemViewModel
    {
        /// <summary>
        /// Device may be null. Name and Address are separate strings, so they are not re-derived
        /// from Device.
        /// </summary>
        public IBluetoothDevice? Device { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
    }

    /// <summary>
    /// Holds the Bluetooth device list. Adding or removing items notifies bindings through the
    /// collection itself; the Devices property is never replaced.
    /// </summary>
    public class BluetoothDeviceSelectionViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        // Collection of discovered Bluetooth devices
        public ObservableCollection<DeviceItemViewModel> Devices { get; } = new();
    }

    public class SerialDeviceItemViewModel
    {
        /// <summary>
        /// Device may be null. Name is a separate string.
        /// </summary>
        public ISerialDevice? Device { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Holds the serial device list. Changes reach bindings through the collection's own
    /// notifications.
    /// </summary>
    public class SerialDeviceSelectionViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        // Collection of discovered Serial devices with detailed information
        public ObservableCollection<SerialDeviceItemViewModel> Devices { get; } = new();
    }

}
