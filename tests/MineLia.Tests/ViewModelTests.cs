/*
 * Covers the settings, log and device-selection view models against real host services. The
 * language tests save through a view model, rebuild the host, and check the language read back
 * from SecureStorage. The log tests connect to a fiscal device server or fill a
 * DeviceCommunicationLogProvider by hand, then filter, copy and clear through
 * DeviceCommunicationLogViewModel. The device-selection tests check how connectivity,
 * configuration mode and register type drive each other. Process-wide state such as the current
 * language, stored keys and the clipboard implementation is restored in finally blocks, since all
 * tests share it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MineLia.Abstractions;
using MineLia.Desktop.Transport.Linux.Providers;
using MineLia.Hosting;
using MineLia.Host;
using MineLia.Models;
using MineLia.Providers;
using MineLia.Providers.Connection.Network;
using MineLia.Providers.i18n;
using MineLia.System.Compat;
using MineLia.System.Constants.Enums;
using MineLia.ViewModels;
using Xunit;

namespace MineLia.Tests;

#pragma warning disable CS0612 // the log view model and its copy call are marked obsolete
public class ViewModelTests
{
    /// <summary>Records the alerts the view models raise (their "OK", null calls bind to the accept/cancel overload).</summary>
    sealed class RecordingAlerts : IAlertService
    {
        public List<(string Title, string Message)> Shown { get; } = [];
        /// <summary>
        /// Forwards to the four-argument overload with a null cancel, so both overloads record into
        /// Shown.
        /// </summary>
        public Task DisplayAlertAsync(string title, string message, string cancel, object? preferredElement = null) =>
            DisplayAlertAsync(title, message, cancel, null!, preferredElement);
        public Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel, object? preferredElement = null)
        {
            Shown.Add((title, message));
            // Always answers false, as though the user cancelled.
            return Task.FromResult(false);
        }
        public Task<AlertChoice> DisplayChoiceAsync(string title, string message, string primary, string secondary, string cancel, object? preferredElement = null) => Task.FromResult(AlertChoice.Cancel);
    }

    /// <summary>
    /// Starts only the host's I18nInitializerHost, the step these tests rely on to apply the stored
    /// language.
    /// </summary>
    static Task StartI18n(IHost host) =>
        host.Services.GetServices<IHostedService>().OfType<I18nInitializerHost>().Single().StartAsync(default);

    /// <summary>Runs body with a LanguageChanged counter, restoring the language and the stored key after.</summary>
    static async Task WithLanguage(Func<List<string>, Task> body)
    {
        var before = i18nProvider.GetCurrentLanguage();
        var changes = new List<string>();
        EventHandler<string> onChange = (_, language) => changes.Add(language);
        i18nProvider.LanguageChanged += onChange;
        try { await body(changes); }
        finally
        {
            i18nProvider.LanguageChanged -= onChange;
            // The stored key is removed before the language is restored, so no later start picks
            // up this test's choice.
            SecureStorage.Default.Remove("language");
            i18nProvider.SetLanguage(before);
        }
    }

    [Fact]
    public Task Language_saved_from_the_settings_screen_is_read_back_by_the_next_start() => WithLanguage(async changes =>
    {
        using (var first = MineLiaHost.Build([]))
            await StartI18n(first);
        var vm = new ConfigurationViewModel();
        Assert.Equal(i18nProvider.GetCurrentLanguage(), vm.SelectedLanguage);
        Assert.Equal("1.0.0 (1)", vm.AppVersionText); // MineLiaVersion / MineLiaBuild defaults of MineLia.Core.csproj

        // Picks whichever language differs from the current one, so the save must raise a change.
        var chosen = vm.SelectedLanguage == "ro" ? "en" : "ro";
        vm.SelectedLanguage = chosen;
        // Cleared so only the change raised by the save is counted.
        changes.Clear();
        await vm.SaveLanguageAsync();
        Assert.Equal([chosen], changes);
        Assert.Equal(chosen, await SecureStorage.Default.GetAsync("language"));

        // Switches away so that only the next start's read of the stored key can bring chosen
        // back.
        i18nProvider.SetLanguage(chosen == "ro" ? "en" : "ro");
        using (var next = MineLiaHost.Build([]))
            await StartI18n(next);
        Assert.Equal(chosen, i18nProvider.GetCurrentLanguage());
        // A new AppSettingsViewModel starts from the same current language.
        Assert.Equal(chosen, new AppSettingsViewModel().SelectedLanguage);
    });

    [Theory]
    [InlineData(typeof(AppSettingsViewModel))]
    [InlineData(typeof(ConfigurationViewModel))]
    public Task Unsupported_language_falls_back_to_English_and_an_empty_selection_changes_nothing(Type viewModel) => WithLanguage(async changes =>
    {
        i18nProvider.SetLanguage("ro");
        // dynamic lets one body drive both view model types through their shared member names.
        dynamic vm = Activator.CreateInstance(viewModel)!;
        Assert.Equal("ro", (string)vm.SelectedLanguage);
        changes.Clear();

        // An unsupported language is saved as English, raising a single change to "en".
        vm.SelectedLanguage = "de";
        await vm.SaveLanguageAsync();
        Assert.Equal(["en"], changes);
        Assert.Equal("en", i18nProvider.GetCurrentLanguage());

        vm.SelectedLanguage = "";
        await vm.SaveLanguageAsync();
        vm.SelectedLanguage = "en";
        await vm.SaveLanguageAsync();
        // An empty selection and a re-save of the current "en" raise no further change.
        Assert.Equal(["en"], changes);
        Assert.Equal("en", await SecureStorage.Default.GetAsync("language"));
    });

    [Fact]
    public async Task Log_of_an_exchange_with_the_register_is_filtered_copied_and_cleared()
    {
        using var host = MineLiaHost.Build([]);
        await using var register = FiscalDevice.FiscalDeviceServer.Start("datecs");
        var lan = (LinuxTcpConnectionProvider)host.Services.GetRequiredService<INetworkConnectionProvider>();
        var logs = host.Services.GetRequiredService<DeviceCommunicationLogProvider>();
        // Cleared before connecting so the device options hold only this register.
        logs.ClearLogs();
        try
        {
            Assert.True(await lan.ConnectAsync("127.0.0.1", register.Port, CashRegisterType.Datecs));
            var alerts = new RecordingAlerts();
            var vm = new DeviceCommunicationLogViewModel(logs, alerts);
            var device = $"127.0.0.1:{register.Port}";
            // Options list ALL first, then each device keyed as address:port.
            Assert.Equal(["ALL", device], vm.DeviceOptions);
            Assert.Contains(vm.Logs, l => l.Direction == "RECEIVED");

            vm.SelectedDirection = "SENT";
            vm.SelectedDevice = device;
            var sent = vm.GetFilteredLogs();
            Assert.NotEmpty(sent);
            Assert.All(sent, l => Assert.Equal("SENT", l.Direction));
            // The direction filter drops the received entries, leaving fewer than the full log.
            Assert.True(sent.Count < vm.Logs.Count);

            await vm.CopyDataAsync(sent[0].Data); // headless: no clipboard installed, the copy is a no-op
            Assert.Equal("Copied", alerts.Shown.Single().Title);

            // Clearing also resets the device options to ALL alone.
            vm.ClearLogsCommand.Execute(null);
            Assert.Empty(vm.Logs);
            Assert.Equal(["ALL"], vm.DeviceOptions);
        }
        finally
        {
            await lan.DisconnectAsync();
            // The stored LAN address keys are removed so later tests don't read them.
            SecureStorage.Default.Remove("lan_device_ip");
            SecureStorage.Default.Remove("lan_device_port");
        }
    }

    [Fact]
    public async Task Log_filters_combine_and_copy_reports_empty_data_and_clipboard_failures()
    {
        var logs = new DeviceCommunicationLogProvider();
        logs.AddSentLog("01", "B");
        logs.AddReceivedLog("02", "A");
        logs.AddSentLog("03", "A");
        var alerts = new RecordingAlerts();
        var vm = new DeviceCommunicationLogViewModel(logs, alerts);
        // The options list ALL, then the device names with A before B, though B was logged first.
        Assert.Equal(["ALL", "A", "B"], vm.DeviceOptions);

        vm.SelectedDirection = "SENT";
        // The direction and device filters combine; setting a filter back to ALL removes only that
        // one.
        Assert.Equal(["01", "03"], vm.GetFilteredLogs().Select(l => l.Data));
        vm.SelectedDevice = "A";
        Assert.Equal(["03"], vm.GetFilteredLogs().Select(l => l.Data));
        vm.SelectedDirection = "ALL";
        Assert.Equal(["02", "03"], vm.GetFilteredLogs().Select(l => l.Data));

        var copied = new List<string>();
        try
        {
            Clipboard.SetImplementation(text => { copied.Add(text); return Task.CompletedTask; });
            await vm.CopyDataAsync("AA BB");
            // The command runs with no data, which raises the "No data to copy" alert.
            vm.CopyDataCommand.Execute(null);
            // A throwing clipboard is caught and reported with the exception message.
            Clipboard.SetImplementation(_ => throw new InvalidOperationException("no clipboard"));
            await vm.CopyDataAsync("CC");
        }
        finally
        {
            Clipboard.SetImplementation(null!); // back to the headless default
        }
        // Only the first copy reached the clipboard, as the later copies had no data or failed.
        Assert.Equal(["AA BB"], copied);
        Assert.Equal([
            ("Copied", "Data copied to clipboard: AA BB..."),
            ("Error", "No data to copy"),
            ("Error", "Failed to copy: no clipboard")], alerts.Shown);
    }

    [Fact]
    public void Manual_LAN_form_drops_Daisy_fills_the_type_port_and_puts_Daisy_back()
    {
        var vm = new DeviceSelectionViewModel { SelectedCashRegisterType = CashRegisterType.Daisy };
        vm.SelectedConfigurationMode = DeviceSelectionConfigurationMode.Manual;
        vm.SelectedConnectivityMethod = ConnectivityMethod.LAN;
        // Choosing manual LAN drops Daisy from the types, falls back to Datecs and fills its port.
        Assert.Equal(CashRegisterType.Datecs, vm.SelectedCashRegisterType);
        Assert.Equal([CashRegisterType.Datecs, CashRegisterType.Tremol], vm.AvailableCashRegisterTypes);
        Assert.Equal("3999", vm.LanPort);

        vm.SelectedConnectivityMethod = ConnectivityMethod.Serial;
        // Leaving LAN puts Daisy back among the available types.
        Assert.Equal([CashRegisterType.Datecs, CashRegisterType.Daisy, CashRegisterType.Tremol], vm.AvailableCashRegisterTypes);
    }

    [Fact]
    public void Port_follows_the_type_only_in_manual_LAN_mode_and_names_follow_the_language()
    {
        var vm = new DeviceSelectionViewModel { SelectedConnectivityMethod = ConnectivityMethod.LAN, LanPort = "5000" };
        vm.SelectedCashRegisterType = CashRegisterType.Tremol;
        // Outside manual mode a type change leaves the typed port as it is.
        Assert.Equal("5000", vm.LanPort);
        vm.SelectedConfigurationMode = DeviceSelectionConfigurationMode.Manual;
        // Entering manual mode fills in the port for the selected type.
        Assert.Equal("4444", vm.LanPort);
        vm.SelectedCashRegisterType = CashRegisterType.Datecs;
        Assert.Equal("3999", vm.LanPort);

        vm.SelectedConnectivityMethod = ConnectivityMethod.Bluetooth;
        vm.SelectedConnectivityMethod = ConnectivityMethod.Serial;
        // After passing through Bluetooth to Serial, Daisy appears exactly once.
        Assert.Single(vm.AvailableCashRegisterTypes, CashRegisterType.Daisy);

        var before = i18nProvider.GetCurrentLanguage();
        try
        {
            i18nProvider.SetLanguage("ro");
            // Display names are looked up in the current language each time they are read.
            Assert.Equal("Manual", vm.SelectedConfigurationDisplayName);
            Assert.Equal("Automat", vm.GetConfigurationDisplayName(DeviceSelectionConfigurationMode.Automatic));
            i18nProvider.SetLanguage("en");
            Assert.Equal("Automatic", vm.GetConfigurationDisplayName(DeviceSelectionConfigurationMode.Automatic));
            Assert.Equal("Serial", vm.SelectedConnectivityMethodDisplayName);
        }
        finally { i18nProvider.SetLanguage(before); }
    }
}
