/*
 * Exposes the provider's communication log to a UI together with direction and device filters and
 * commands to clear, refresh and copy. The Logs collection is taken from the provider once, in the
 * constructor. The two filters only raise notifications when they change; the filtering itself
 * happens in GetFilteredLogs, which builds a new collection on each call. DeviceOptions is rebuilt
 * from the current entries on every read, so the commands re-announce it after the log content may
 * have changed.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLia.Abstractions;
using MineLia.System.Compat;
using MineLia.Providers;

namespace MineLia.ViewModels
{
    public class DeviceCommunicationLogViewModel : BaseViewModel
    {
        private readonly DeviceCommunicationLogProvider _logProvider;
        private readonly IAlertService _alertService;

        [Obsolete]
        public DeviceCommunicationLogViewModel(
            DeviceCommunicationLogProvider logProvider,
            IAlertService alertService)
        {
            _logProvider = logProvider;
            _alertService = alertService;
            
            Logs = _logProvider.Logs;
            ClearLogsCommand = new Command(ExecuteClearLogs);
            RefreshLogsCommand = new Command(ExecuteRefreshLogs);
            // A null parameter becomes an empty string, which leads to the "No data to copy" alert
            // instead of an exception.
            CopyDataCommand = new Command<string>(async (data) => await ExecuteCopyDataAsync(data ?? string.Empty));
        }

        public ObservableCollection<CommunicationLogEntry> Logs { get; }

        /// <summary>
        /// "ALL" means no filter. Values are compared with exact, case-sensitive string equality
        /// against the entries' Direction and DeviceName.
        /// </summary>
        private string _selectedDirection = "ALL";
        public string SelectedDirection
        {
            get => _selectedDirection;
            set
            {
                if (SetProperty(ref _selectedDirection, value))
                {
                    NotifyLogsChanged();
                }
            }
        }

        private string _selectedDevice = "ALL";
        public string SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                if (SetProperty(ref _selectedDevice, value))
                {
                    NotifyLogsChanged();
                }
            }
        }

        public List<string> DirectionOptions { get; } = new() { "ALL", "SENT", "RECEIVED" };
        
        public List<string> DeviceOptions
        {
            get
            {
                // For example, entries from devices "B", "A" and "B" yield "ALL", "A", "B":
                // duplicates are removed, names are sorted, and "ALL" is inserted at the front.
                var options = Logs
                    .Select(log => log.DeviceName)
                    .Distinct()
                    .OrderBy(d => d)
                    .ToList();
                options.Insert(0, "ALL");
                return options;
            }
        }

        public ICommand ClearLogsCommand { get; }
        public ICommand RefreshLogsCommand { get; }
        public ICommand CopyDataCommand { get; }

        private void ExecuteClearLogs()
        {
            _logProvider.ClearLogs();
            // The device list is computed from Logs, so bindings must be told to read it again
            // after clearing.
            OnPropertyChanged(nameof(DeviceOptions));
        }

        private void ExecuteRefreshLogs()
        {
            // No data is reloaded; only notifications are raised, so bindings re-read both
            // properties.
            OnPropertyChanged(nameof(DeviceOptions));
            OnPropertyChanged(nameof(Logs));
        }

        private void NotifyLogsChanged()
        {
            OnPropertyChanged(nameof(Logs));
        }

        [Obsolete]
        public async Task CopyDataAsync(string data)
        {
            await ExecuteCopyDataAsync(data);
        }

        [Obsolete]
        private async Task ExecuteCopyDataAsync(string data)
        {
            try 
            {
                if (!string.IsNullOrEmpty(data))
                {
                    await Clipboard.SetTextAsync(data);
                    // The preview keeps at most the first 50 characters and always adds "...". A
                    // 20-character value is shown whole, followed by "...".
                    await _alertService.DisplayAlertAsync(
                        "Copied",
                        $"Data copied to clipboard: {data.Substring(0, Math.Min(50, data.Length))}...",
                        "OK",
                        null);
                }
                else
                {
                    await _alertService.DisplayAlertAsync("Error", "No data to copy", "OK", null);
                }
            }
            catch (Exception ex)
            {
                // This catches failures from the clipboard and from the confirmation alert. An
                // exception thrown by this alert itself is not caught.
                await _alertService.DisplayAlertAsync("Error", $"Failed to copy: {ex.Message}", "OK", null);
            }
        }

        public ObservableCollection<CommunicationLogEntry> GetFilteredLogs()
        {
            // The filters are applied in sequence, and both must match when both are set. The
            // result is a new collection, so later changes to Logs do not show up in it.
            var filtered = Logs.AsEnumerable();
            
            if (SelectedDirection != "ALL")
            {
                filtered = filtered.Where(log => log.Direction == SelectedDirection);
            }
            
            if (SelectedDevice != "ALL")
            {
                filtered = filtered.Where(log => log.DeviceName == SelectedDevice);
            }
            
            return new ObservableCollection<CommunicationLogEntry>(filtered);
        }
    }
}
