/*
 * Backs a settings screen covering directory connection fields, license status, profile storage
 * location, execution mode, activity-log retention, theme and product info. Editable fields run
 * through trimming setters that call RecalculateDirty, which compares current values with baseline
 * snapshots. Per-group save methods persist through the configuration services, then move only
 * their own group's baseline, so IsDirty clears group by group. Static AppServiceFactory events
 * for directory reinitialization and licensing changes are moved onto the UI dispatcher to refresh
 * status. The constructor loads everything and captures the baseline last, and Dispose must be
 * called to detach the static handlers.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using ADTermPro.Models;
using ADTermPro.Services;
using ADTermPro.Views;
using Wpf.Ui.Appearance;
using ApplicationTheme = Wpf.Ui.Appearance.ApplicationTheme;

namespace ADTermPro.ViewModels;

public sealed class SettingsViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The three status brushes are shared by the connection and license indicators. Their setters
    /// compare by reference, so each status should reuse one of these instances; a newly built
    /// brush would always count as a change.
    /// </summary>
    private readonly Brush _warningStatusBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
    private readonly Brush _errorStatusBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
    private readonly Brush _successStatusBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22C55E"));

    private bool _isDarkModeEnabled;
    /// <summary>
    /// SetPortForMode raises this while it writes a default port. The Port setter then returns
    /// early, so that write is not treated as a user edit.
    /// </summary>
    private bool _isUpdatingPortForMode;
    /// <summary>
    /// True when the port text is not the default for the current mode. While it is set, toggling
    /// UseLdaps leaves the port text alone.
    /// </summary>
    private bool _portIsCustom;
    private string _domainFqdn = string.Empty;
    private string _baseDn = string.Empty;
    /// <summary>
    /// The defaults agree with each other: LDAPS on with port 636. This matches the UseLdaps ? 636
    /// : 389 rule used throughout.
    /// </summary>
    private bool _useLdaps = true;
    private string _port = "636";
    private Brush _connectionStatusBrush;
    private Brush _licenseStatusBrush;
    private string _connectionStatusValue = "Not connected";
    private string _connectionStatusReason = string.Empty;
    private string _licenseStatusText = "Unknown";
    private string _licensePrimaryMessage = string.Empty;
    private string _licenseSecondaryMessage = string.Empty;
    private string _licenseOrganization = string.Empty;
    private string _licenseType = string.Empty;
    private string _licenseExpiration = string.Empty;
    private string _trialDaysRemainingText = string.Empty;
    private bool _showLicenseOrganization;
    private bool _showLicenseType;
    private bool _showLicenseExpiration;
    private bool _showTrialDaysRemaining;
    private string _sharedLicensePath = string.Empty;
    private string _profileStorageFolder = string.Empty;
    private string _licenseSourceText = "Unknown";
    private string _sharedLicensePathStatus = string.Empty;
    private bool _canRemoveInstalledLicense;
    private ExecutionMode _executionMode;
    private bool _isDirty;
    /// <summary>
    /// This field and the _saved fields below are updated only by CaptureCurrentStateAsBaseline and
    /// the matching Save*Core method.
    /// </summary>
    private ExecutionMode _savedExecutionMode;
    // Baseline values captured on load/save. Dirty state compares current values against these snapshots.
    private string _savedDomainFqdn = string.Empty;
    private string _savedBaseDn = string.Empty;
    private bool _savedUseLdaps = true;
    private string _savedPort = "636";
    private string _savedSharedLicensePath = string.Empty;
    private string _savedProfileStorageFolder = string.Empty;
    /// <summary>
    /// Set around the reinitialize call in RetryDirectoryConnectionAsync. While it is set, the
    /// DirectoryServicesReinitialized handler refreshes the status but does not reload the domain
    /// fields from configuration; the retry reloads them itself afterwards.
    /// </summary>
    private bool _isRetryingDirectoryConnection;

    /// <summary>
    /// Items for the execution-mode picker. Each item pairs the enum value with its display label.
    /// </summary>
    public IReadOnlyList<ExecutionModeOption> ExecutionModeOptions { get; } =
    [
        new ExecutionModeOption(ExecutionMode.DryRun),
        new ExecutionModeOption(ExecutionMode.Live)
    ];

    /// <summary>
    /// The selected entry is stored in LocalAppSettings exactly as written here. These strings are
    /// therefore the persisted values as well as the labels.
    /// </summary>
    public IReadOnlyList<string> ActivityLogRetentionOptions { get; } =
    [
        "30 days",
        "60 days",
        "90 days",
        "Forever"
    ];

    /// <summary>
    /// Replaced in the constructor by the stored retention value.
    /// </summary>
    private string _selectedActivityLogRetention = "Forever";

    /// <summary>
    /// Order matters here. The brushes are assigned first so bindings never read null, and handlers
    /// are attached before loading. The loaders assign through the setters, so RecalculateDirty
    /// runs against empty baselines and IsDirty can turn true. CaptureCurrentStateAsBaseline at the
    /// end makes the loaded values the clean state.
    /// </summary>
    public SettingsViewModel()
    {
        _connectionStatusBrush = _errorStatusBrush;
        _licenseStatusBrush = _warningStatusBrush;
        // Written to the field rather than the property, so the stored theme is neither saved
        // again nor reapplied during construction.
        _isDarkModeEnabled = LocalAppSettings.GetTheme() == ApplicationTheme.Dark;
        AboutProductName = "ADTermPro";
        AboutVersion = BuildVersionText();
        AboutTagline = "Active Directory termination tooling for live search, execution, and audit workflows.";
        AboutWebsite = "vendor.example";
        AboutSupportEmail = "support@vendor.example";
        LocalDataPath = RuntimeDataPaths.LocalRoot;
        ProgramDataPath = RuntimeDataPaths.ProgramDataRoot;
        AppServiceFactory.DirectoryServicesReinitialized += AppServiceFactory_DirectoryServicesReinitialized;
        AppServiceFactory.LicensingStateChanged += AppServiceFactory_LicensingStateChanged;
        LoadDomainSettings();
        LoadProfileStorageSettings();
        LoadExecutionMode();
        _selectedActivityLogRetention = LocalAppSettings.GetActivityLogRetention();
        UpdateDirectoryStatusText();
        RefreshLicenseInformation();
        CaptureCurrentStateAsBaseline();
    }

    /// <summary>
    /// Theme changes take effect and persist at once. They are outside dirty tracking, so they
    /// never make IsDirty true.
    /// </summary>
    public bool IsDarkModeEnabled
    {
        get => _isDarkModeEnabled;
        set
        {
            if (_isDarkModeEnabled == value) return;
            _isDarkModeEnabled = value;
            OnPropertyChanged();
            var theme = value ? ApplicationTheme.Dark : ApplicationTheme.Light;
            LocalAppSettings.SetTheme(theme);
            App.ApplyTheme(theme);
        }
    }

    public string DomainFqdn
    {
        get => _domainFqdn;
        set
        {
            // Null becomes empty and surrounding spaces are dropped. For example, "contoso.com "
            // and "contoso.com" are treated as equal, and no change is raised.
            var normalized = value?.Trim() ?? string.Empty;
            if (_domainFqdn == normalized) return;
            _domainFqdn = normalized;
            OnPropertyChanged();
            // The base DN is filled in only while it is blank. Setting "corp.contoso.com" with an
            // empty base DN yields "DC=corp,DC=contoso,DC=com". Once the base DN has text, later
            // domain edits leave it as it is.
            if (string.IsNullOrWhiteSpace(BaseDn)) BaseDn = DeriveBaseDn(normalized);
            RecalculateDirty();
        }
    }

    public string BaseDn
    {
        get => _baseDn;
        set
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (_baseDn == normalized) return;
            _baseDn = normalized;
            OnPropertyChanged();
            RecalculateDirty();
        }
    }

    public bool UseLdaps
    {
        get => _useLdaps;
        set
        {
            if (_useLdaps == value) return;
            // The old mode's default must be read before the flag flips, because the port check
            // below compares against it.
            var previousDefaultPort = _useLdaps ? 636 : 389;
            _useLdaps = value;
            OnPropertyChanged();

            // The port follows the mode only when it was not custom and is either unparsable or
            // still the old default. With LDAPS on and port "636", turning LDAPS off gives "389".
            // A port of "3269" marked custom stays as it is.
            if (!_portIsCustom)
            {
                if (!int.TryParse(Port, out var parsedCurrentPort) || parsedCurrentPort == previousDefaultPort)
                {
                    SetPortForMode(value);
                }
            }

            RecalculateDirty();
        }
    }

    public string Port
    {
        get => _port;
        set
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (_port == normalized) return;
            _port = normalized;
            OnPropertyChanged();
            // During SetPortForMode the custom flag is managed by that method, so this setter
            // skips both the custom check and the dirty recalculation.
            if (_isUpdatingPortForMode) return;

            var expectedDefaultPort = UseLdaps ? 636 : 389;
            // Custom means "not an integer equal to this mode's default". With LDAPS on, "389" and
            // "" mark the port custom, while "636" clears the flag.
            _portIsCustom = !(int.TryParse(normalized, out var parsedPort) && parsedPort == expectedDefaultPort);
            RecalculateDirty();
        }
    }

    public ExecutionMode ExecutionMode
    {
        get => _executionMode;
        set
        {
            if (_executionMode == value) return;
            _executionMode = value;
            OnPropertyChanged();
            RecalculateDirty();
        }
    }

    /// <summary>
    /// Only RecalculateDirty assigns this. The getter is what bindings and
    /// ConfirmSavePendingChanges read.
    /// </summary>
    public bool IsDirty
    {
        get => _isDirty;
        private set
        {
            if (_isDirty == value) return;
            _isDirty = value;
            OnPropertyChanged();
        }
    }

    public string ConnectionStatusValue
    {
        get => _connectionStatusValue;
        private set
        {
            if (_connectionStatusValue == value) return;
            _connectionStatusValue = value;
            OnPropertyChanged();
        }
    }

    public Brush ConnectionStatusBrush
    {
        get => _connectionStatusBrush;
        private set
        {
            // Brushes are compared by reference, so only a switch to a different one of the three
            // shared instances raises PropertyChanged.
            if (ReferenceEquals(_connectionStatusBrush, value)) return;
            _connectionStatusBrush = value;
            OnPropertyChanged();
        }
    }

    public string ConnectionStatusReason
    {
        get => _connectionStatusReason;
        private set
        {
            if (_connectionStatusReason == value) return;
            _connectionStatusReason = value;
            OnPropertyChanged();
        }
    }

    public string LicenseStatusText
    {
        get => _licenseStatusText;
        private set
        {
            if (_licenseStatusText == value) return;
            _licenseStatusText = value;
            OnPropertyChanged();
        }
    }

    public Brush LicenseStatusBrush
    {
        get => _licenseStatusBrush;
        private set
        {
            if (ReferenceEquals(_licenseStatusBrush, value)) return;
            _licenseStatusBrush = value;
            OnPropertyChanged();
        }
    }

    public string LicensePrimaryMessage
    {
        get => _licensePrimaryMessage;
        private set
        {
            if (_licensePrimaryMessage == value) return;
            _licensePrimaryMessage = value;
            OnPropertyChanged();
        }
    }

    public string LicenseSecondaryMessage
    {
        get => _licenseSecondaryMessage;
        private set
        {
            if (_licenseSecondaryMessage == value) return;
            _licenseSecondaryMessage = value;
            OnPropertyChanged();
        }
    }

    public string LicenseOrganization
    {
        get => _licenseOrganization;
        private set
        {
            if (_licenseOrganization == value) return;
            _licenseOrganization = value;
            OnPropertyChanged();
        }
    }

    public string LicenseType
    {
        get => _licenseType;
        private set
        {
            if (_licenseType == value) return;
            _licenseType = value;
            OnPropertyChanged();
        }
    }

    public string LicenseExpiration
    {
        get => _licenseExpiration;
        private set
        {
            if (_licenseExpiration == value) return;
            _licenseExpiration = value;
            OnPropertyChanged();
        }
    }

    public string TrialDaysRemainingText
    {
        get => _trialDaysRemainingText;
        private set
        {
            if (_trialDaysRemainingText == value) return;
            _trialDaysRemainingText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// RefreshLicenseInformation also assigns this property from the licensing status, so a license
    /// refresh replaces whatever the user has typed.
    /// </summary>
    public string SharedLicensePath
    {
        get => _sharedLicensePath;
        set
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (_sharedLicensePath == normalized) return;
            _sharedLicensePath = normalized;
            OnPropertyChanged();
            RecalculateDirty();
        }
    }

    public string ProfileStorageFolder
    {
        get => _profileStorageFolder;
        set
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (_profileStorageFolder == normalized) return;
            _profileStorageFolder = normalized;
            OnPropertyChanged();
            // IsProfileStorageDefault is computed from this folder, so its change notification is
            // raised here too.
            OnPropertyChanged(nameof(IsProfileStorageDefault));
            RecalculateDirty();
        }
    }

    public string DefaultProfileStorageFolder => ProfileStorageLocationService.DefaultFolder;

    public bool IsProfileStorageDefault => ProfileStorageLocationService.IsDefaultFolder(ProfileStorageFolder);

    public string LicenseSourceText
    {
        get => _licenseSourceText;
        private set
        {
            if (_licenseSourceText == value) return;
            _licenseSourceText = value;
            OnPropertyChanged();
        }
    }

    public string SharedLicensePathStatus
    {
        get => _sharedLicensePathStatus;
        private set
        {
            if (_sharedLicensePathStatus == value) return;
            _sharedLicensePathStatus = value;
            OnPropertyChanged();
            // ShowSharedLicensePathStatus depends on this text, so bindings on it are notified as
            // well.
            OnPropertyChanged(nameof(ShowSharedLicensePathStatus));
        }
    }

    public bool ShowSharedLicensePathStatus => !string.IsNullOrWhiteSpace(SharedLicensePathStatus);

    public bool ShowLicenseOrganization
    {
        get => _showLicenseOrganization;
        private set
        {
            if (_showLicenseOrganization == value) return;
            _showLicenseOrganization = value;
            OnPropertyChanged();
        }
    }

    public bool ShowLicenseType
    {
        get => _showLicenseType;
        private set
        {
            if (_showLicenseType == value) return;
            _showLicenseType = value;
            OnPropertyChanged();
        }
    }

    public bool ShowLicenseExpiration
    {
        get => _showLicenseExpiration;
        private set
        {
            if (_showLicenseExpiration == value) return;
            _showLicenseExpiration = value;
            OnPropertyChanged();
        }
    }

    public bool ShowTrialDaysRemaining
    {
        get => _showTrialDaysRemaining;
        private set
        {
            if (_showTrialDaysRemaining == value) return;
            _showTrialDaysRemaining = value;
            OnPropertyChanged();
        }
    }

    public bool CanRemoveInstalledLicense
    {
        get => _canRemoveInstalledLicense;
        private set
        {
            if (_canRemoveInstalledLicense == value) return;
            _canRemoveInstalledLicense = value;
            OnPropertyChanged();
        }
    }

    public string LocalDataPath { get; }
    public string ProgramDataPath { get; }
    public string AboutProductName { get; }
    public string AboutVersion { get; }
    public string AboutTagline { get; }
    public string AboutWebsite { get; }
    public string AboutSupportEmail { get; }

    public string SelectedActivityLogRetention
    {
        get => _selectedActivityLogRetention;
        set
        {
            // Null becomes "Forever". The value is persisted immediately and is not part of dirty
            // tracking.
            var normalized = value?.Trim() ?? "Forever";
            if (string.Equals(_selectedActivityLogRetention, normalized, StringComparison.Ordinal))
                return;

            _selectedActivityLogRetention = normalized;
            LocalAppSettings.SetActivityLogRetention(normalized);
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns true when nothing is pending or every dirty group saved. Returns false if domain
    /// validation failed (a dialog has already been shown) or something is still dirty afterwards.
    /// </summary>
    public bool ConfirmSavePendingChanges()
    {
        if (!IsDirty)
            return true;

        return SaveAllDirtySettings();
    }

    /// <summary>
    /// On invalid input, validation shows its own dialog and nothing is saved.
    /// </summary>
    public async Task SaveDomainAsync()
    {
        if (!ValidateDomainInputs(out var normalizedDomain, out var normalizedBaseDn, out var parsedPort))
            return;

        SaveDomainCore(normalizedDomain, normalizedBaseDn, parsedPort, saveMessage: "Domain settings saved.");
        await Task.CompletedTask;
    }

    public async Task SaveSharedLicensePathAsync()
    {
        SaveSharedLicensePathCore(saveMessage: "Shared license path saved.");
        await Task.CompletedTask;
    }

    public Task SaveExecutionModeAsync()
    {
        SaveExecutionModeCore(saveMessage: "Execution mode saved.");
        return Task.CompletedTask;
    }

    public Task SaveProfileStorageLocationAsync()
    {
        SaveProfileStorageLocationCore(saveMessage: "Profile storage location saved.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Setting the folder to the default first makes the shared save path switch the active storage
    /// to the default folder.
    /// </summary>
    public Task ResetProfileStorageLocationAsync()
    {
        ProfileStorageFolder = DefaultProfileStorageFolder;
        SaveProfileStorageLocationCore(saveMessage: "Profile storage location reset.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes local state files, then reinitializes the directory and licensing. Those awaits use
    /// ConfigureAwait(false), so the follow-up work is sent back to the dispatcher. There every
    /// field is reloaded from the now-reset stores, a new baseline is captured, and a restart is
    /// offered.
    /// </summary>
    public async Task ResetAppAsync()
    {
        ResetLocalAppState(ProfileStorageLocationService.GetActiveFolder());
        await AppServiceFactory.ReinitializeDirectoryAsync().ConfigureAwait(false);
        var refreshedLicenseState = await AppServiceFactory.RefreshLicensingAsync().ConfigureAwait(false);

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var theme = LocalAppSettings.GetTheme();
            // Written to the field with a manual notification, so the setter does not store the
            // theme again.
            _isDarkModeEnabled = theme == ApplicationTheme.Dark;
            OnPropertyChanged(nameof(IsDarkModeEnabled));
            App.ApplyTheme(theme);
            LoadDomainSettings();
            LoadProfileStorageSettings();
            LoadExecutionMode();
            UpdateDirectoryStatusText();
            RefreshLicenseInformation(refreshedLicenseState);
            CaptureCurrentStateAsBaseline();
            ShowRestartDialogAndRestartIfConfirmed(
                "Reset Complete",
                "ADTermPro was reset to a first-install local state. Restart now to relaunch cleanly.");
        });
    }

    /// <summary>
    /// There is no try/catch here, so any exception from the export reaches the caller before the
    /// overlay is shown.
    /// </summary>
    public Task ExportProfilesAsync(string destinationFolder)
    {
        TerminationConfigService.ExportProfiles(destinationFolder);
        ShowSaveOverlay("Profiles exported.");
        return Task.CompletedTask;
    }

    public Task ImportProfilesAsync(string sourceFolder)
    {
        // A failed import shows the result's own title and message, and the "imported" overlay is
        // skipped.
        var result = TerminationConfigService.ImportProfiles(sourceFolder);
        if (!result.IsSuccess)
        {
            ShowInfoDialog(result.Title, result.Message);
            return Task.CompletedTask;
        }

        ShowSaveOverlay("Profiles imported.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Validates and quietly saves the current domain fields, then reinitializes the directory
    /// service and reports the result. The timeout read here is used only for the trace line.
    /// </summary>
    public async Task RetryDirectoryConnectionAsync()
    {
        if (!ValidateDomainInputs(out var normalizedDomain, out var normalizedBaseDn, out var parsedPort))
            return;

        SaveDomainCore(normalizedDomain, normalizedBaseDn, parsedPort, saveMessage: null);
        var appConfiguration = await AppServiceFactory.AppConfigurationService.LoadAsync().ConfigureAwait(false);
        var connectionOptions = AppServiceFactory.AppConfigurationService.GetActiveProfile(appConfiguration)?.DirectoryConnectionOptions;
        // The comparison on a null-conditional value is false when the options are missing. So
        // missing options or a timeout of 0 give 10, while 30 stays 30.
        var timeoutSeconds = connectionOptions?.ConnectTimeoutSeconds > 0 ? connectionOptions.ConnectTimeoutSeconds : 10;
        StartupTrace.Write($"RetryDirectoryConnectionAsync: UseLdaps={UseLdaps}; Port={parsedPort}; TimeoutSeconds={timeoutSeconds}");

        ConnectionStatusValue = "Checking...";
        ConnectionStatusReason = "Checking connection...";
        ConnectionStatusBrush = _warningStatusBrush;

        // The finally block clears the flag even when reinitialization throws. A stuck flag would
        // stop the event handler from ever reloading the domain fields.
        _isRetryingDirectoryConnection = true;
        DirectoryConnectionState state;
        try
        {
            state = await AppServiceFactory.ReinitializeDirectoryAsync().ConfigureAwait(false);
        }
        finally
        {
            _isRetryingDirectoryConnection = false;
        }

        // After ConfigureAwait(false) the code may be on a pool thread. Property updates and
        // dialogs therefore go through the dispatcher.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            LoadDomainSettings();
            UpdateDirectoryStatusText();
            // A null state counts as a failure. The directory's last error is shown when present;
            // otherwise a generic message is used.
            if (!(state?.IsConnected ?? false))
                ShowInfoDialog("Connection Failed", string.IsNullOrWhiteSpace(state?.LastError) ? "Directory connection failed. Review domain settings and try again." : state.LastError.Trim());
        });
    }

    /// <summary>
    /// The file is evaluated before it is copied, and only InvalidLicense is rejected. An expired
    /// or product-mismatched license is still installed, and the final message notes expiry.
    /// </summary>
    public async Task InstallLicenseAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "License Files (*.json;*.license)|*.json;*.license|JSON Files (*.json)|*.json|All Files (*.*)|*.*",
            DefaultExt = ".json",
            Title = "Install License"
        };

        var result = dialog.ShowDialog();
        if (result != true)
            return;

        var selectedPath = dialog.FileName;
        RuntimeLicenseStatus validation;
        try
        {
            validation = await AppServiceFactory.LicensingService.EvaluateLicenseFileAsync(selectedPath).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Evaluation errors are shown on the dispatcher because this continuation may not be
            // on the UI thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
                ShowInfoDialog(
                    "Install License Failed",
                    "The selected license file could not be validated." + Environment.NewLine + Environment.NewLine + ex.Message));
            return;
        }

        if (validation.State == LicenseRuntimeState.InvalidLicense)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
                ShowInfoDialog(
                    "Invalid License",
                    string.IsNullOrWhiteSpace(validation.Message)
                        ? "The selected file is not a valid license."
                        : validation.Message));
            return;
        }

        try
        {
            // The target folder is created first. The copy overwrites any license that is already
            // installed.
            var destinationPath = LicensingDataPaths.InstalledLicenseFile;
            var destinationDirectory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(destinationDirectory))
                Directory.CreateDirectory(destinationDirectory);

            File.Copy(selectedPath, destinationPath, overwrite: true);
        }
        catch (UnauthorizedAccessException ex)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
                ShowInfoDialog(
                    "Install License Failed",
                    $"The application could not write the installed license file to:{Environment.NewLine}{LicensingDataPaths.InstalledLicenseFile}{Environment.NewLine}{Environment.NewLine}{ex.Message}"));
            return;
        }
        catch (IOException ex)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
                ShowInfoDialog(
                    "Install License Failed",
                    "The application could not write the installed license file." + Environment.NewLine + Environment.NewLine + ex.Message));
            return;
        }

        // Licensing is refreshed so the status reflects the new file. Application.Current can be
        // null during shutdown, in which case the UI update is skipped.
        var refreshed = await AppServiceFactory.RefreshLicensingAsync().ConfigureAwait(false);
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        await dispatcher.InvokeAsync(() =>
        {
            RefreshLicenseInformation(refreshed);
            var message = refreshed.State == LicenseRuntimeState.LicenseExpired
                ? "The license was installed, but it is expired."
                : "The license was installed successfully.";
            ShowInfoDialog("License Installed", message);
        });
    }

    public async Task RemoveInstalledLicenseAsync()
    {
        // When there is no file, the display is still refreshed, so CanRemoveInstalledLicense
        // drops to false.
        if (!File.Exists(LicensingDataPaths.InstalledLicenseFile))
        {
            ShowInfoDialog("Remove License", "No installed local license file was found.");
            RefreshLicenseInformation();
            return;
        }

        var dialog = new ConfirmRemoveLicenseWindow();
        if (Application.Current?.MainWindow is not null)
            dialog.Owner = Application.Current.MainWindow;

        // Nothing is deleted unless the confirmation dialog returns true.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            File.Delete(LicensingDataPaths.InstalledLicenseFile);
        }
        catch (UnauthorizedAccessException ex)
        {
            ShowInfoDialog(
                "Remove License Failed",
                "The application could not remove the installed license file." + Environment.NewLine + Environment.NewLine + ex.Message);
            return;
        }
        catch (IOException ex)
        {
            ShowInfoDialog(
                "Remove License Failed",
                "The application could not remove the installed license file." + Environment.NewLine + Environment.NewLine + ex.Message);
            return;
        }

        var refreshed = await AppServiceFactory.RefreshLicensingAsync().ConfigureAwait(false);
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        await dispatcher.InvokeAsync(() =>
        {
            RefreshLicenseInformation(refreshed);

            // The message follows the state after removal, so a remaining trial is reported as the
            // fallback.
            var message = refreshed.State switch
            {
                LicenseRuntimeState.TrialActive => "The local license was removed. ADTermPro has fallen back to the active trial.",
                LicenseRuntimeState.TrialExpired => "The local license was removed. No active trial remains, so protected actions are unavailable.",
                _ => "The local license was removed. ADTermPro is now using the current runtime licensing state."
            };

            ShowInfoDialog("License Removed", message);
        });
    }

    /// <summary>
    /// AppServiceFactory's events are static and hold references to this instance. Detaching them
    /// lets the instance be collected and stops the handlers from updating a discarded view model.
    /// </summary>
    public void Dispose()
    {
        AppServiceFactory.DirectoryServicesReinitialized -= AppServiceFactory_DirectoryServicesReinitialized;
        AppServiceFactory.LicensingStateChanged -= AppServiceFactory_LicensingStateChanged;
    }

    /// <summary>
    /// Saves each dirty group in a fixed order: domain, shared license path, profile storage, then
    /// execution mode. A domain validation failure returns false before any later group is saved.
    /// The per-group overlays are suppressed, and one combined overlay is shown instead.
    /// </summary>
    private bool SaveAllDirtySettings()
    {
        var changed = false;

        if (IsDomainDirty())
        {
            if (!ValidateDomainInputs(out var normalizedDomain, out var normalizedBaseDn, out var parsedPort))
                return false;

            SaveDomainCore(normalizedDomain, normalizedBaseDn, parsedPort, saveMessage: null);
            changed = true;
        }

        if (IsSharedLicensePathDirty())
        {
            SaveSharedLicensePathCore(saveMessage: null);
            changed = true;
        }

        if (IsProfileStorageDirty())
        {
            SaveProfileStorageLocationCore(saveMessage: null);
            changed = true;
        }

        if (IsExecutionModeDirty())
        {
            SaveExecutionModeCore(saveMessage: null);
            changed = true;
        }

        if (!changed)
            return true;

        ShowSaveOverlay("Settings saved.");
        // Reports whether anything is still dirty after the saves. The license refresh in the
        // shared-path save rewrites SharedLicensePath from the licensing status.
        return !IsDirty;
    }

    /// <summary>
    /// The domain must be non-blank and contain a dot, and the port must be a positive integer. A
    /// blank base DN is derived from the domain. Every exit assigns all three out values, as the
    /// language requires.
    /// </summary>
    private bool ValidateDomainInputs(out string domainFqdn, out string baseDn, out int port)
    {
        domainFqdn = DomainFqdn.Trim();
        if (string.IsNullOrWhiteSpace(domainFqdn) || !domainFqdn.Contains('.'))
        {
            ShowInfoDialog("Invalid domain", "Please enter a valid domain FQDN (for example: contoso.com).");
            baseDn = string.Empty;
            port = 0;
            return false;
        }

        if (!int.TryParse(Port, out port) || port <= 0)
        {
            ShowInfoDialog("Invalid port", "Please enter a valid port number.");
            baseDn = string.Empty;
            return false;
        }

        baseDn = string.IsNullOrWhiteSpace(BaseDn)
            ? DeriveBaseDn(domainFqdn)
            : BaseDn.Trim();
        return true;
    }

    private void SaveDomainCore(string domainFqdn, string baseDn, int port, string? saveMessage)
    {
        // Loads the configuration synchronously, because the callers of this method are not async.
        var configuration = AppServiceFactory.AppConfigurationService.LoadAsync().GetAwaiter().GetResult();
        configuration.DomainProfiles ??= [];
        var profile = AppServiceFactory.AppConfigurationService.GetActiveProfile(configuration);
        if (profile is null)
        {
            // With no active profile, a "Default" profile is added and, a few lines below, made
            // the active one.
            profile = new DomainProfile
            {
                DisplayName = "Default"
            };
            configuration.DomainProfiles.Add(profile);
        }

        // The connection options are replaced as a whole object, not patched field by field.
        profile.DirectoryConnectionOptions = new DirectoryConnectionOptions
        {
            DomainFqdn = domainFqdn,
            BaseDn = baseDn,
            UseLdaps = UseLdaps,
            Port = port
        };
        configuration.UseLdapImplementation = true;
        configuration.ActiveDomainProfileId = profile.Id;
        AppServiceFactory.AppConfigurationService.SaveAsync(configuration).GetAwaiter().GetResult();

        // Written back so the fields show exactly what was saved: a derived base DN appears, and
        // "0636" becomes "636". The Port setter also recomputes the custom flag from the written
        // value.
        BaseDn = baseDn;
        Port = port.ToString();
        ActivityLogService.Append(new ActivityEntry
        {
            ActivityType = ActivityType.Info,
            Title = "Domain Profile Saved",
            Summary = $"Saved directory settings for {domainFqdn}.",
            Details = $"Base DN: {baseDn}{Environment.NewLine}LDAPS: {UseLdaps}{Environment.NewLine}Port: {port}",
            PerformedBy = Environment.UserName
        });

        UpdateDirectoryStatusText();
        // The domain baseline is taken from the fields after the write-back, so IsDomainDirty
        // becomes false. Other groups keep their baselines.
        _savedDomainFqdn = DomainFqdn.Trim();
        _savedBaseDn = BaseDn.Trim();
        _savedUseLdaps = UseLdaps;
        _savedPort = Port.Trim();
        RecalculateDirty();
        if (!string.IsNullOrWhiteSpace(saveMessage))
            ShowSaveOverlay(saveMessage!);
    }

    private void SaveSharedLicensePathCore(string? saveMessage)
    {
        // After saving, licensing is refreshed synchronously. RefreshLicenseInformation then sets
        // SharedLicensePath from the configured path the status reports, and the baseline is taken
        // afterwards so it matches that reported value.
        var configuration = AppServiceFactory.AppConfigurationService.LoadAsync().GetAwaiter().GetResult();
        configuration.SharedLicensePath = SharedLicensePath.Trim();
        AppServiceFactory.AppConfigurationService.SaveAsync(configuration).GetAwaiter().GetResult();

        var refreshed = AppServiceFactory.RefreshLicensingAsync().GetAwaiter().GetResult();
        RefreshLicenseInformation(refreshed);
        _savedSharedLicensePath = SharedLicensePath.Trim();
        RecalculateDirty();

        if (!string.IsNullOrWhiteSpace(saveMessage))
            ShowSaveOverlay(saveMessage!);
    }

    private void SaveProfileStorageLocationCore(string? saveMessage)
    {
        // The folder is read back from the service after switching, and that value becomes both
        // the field and the baseline.
        TerminationConfigService.SwitchActiveProfileStorageFolder(ProfileStorageFolder);
        ProfileStorageFolder = TerminationConfigService.ActiveProfileStorageFolder;
        _savedProfileStorageFolder = ProfileStorageFolder.Trim();
        RecalculateDirty();

        if (!string.IsNullOrWhiteSpace(saveMessage))
            ShowSaveOverlay(saveMessage!);
    }

    private void SaveExecutionModeCore(string? saveMessage)
    {
        // The execution mode is set on the object returned by Clone, and that object is what Save
        // receives.
        var config = TerminationConfigService.Load().Clone();
        config.ExecutionMode = ExecutionMode;
        TerminationConfigService.Save(config);
        ActivityLogService.Append(new ActivityEntry
        {
            ActivityType = ActivityType.Info,
            Title = "Execution Mode Saved",
            Summary = $"Saved execution mode as {ExecutionMode.ToDisplayName()}.",
            Details = $"Execution Mode: {ExecutionMode.ToDisplayName()}",
            PerformedBy = Environment.UserName
        });

        _savedExecutionMode = ExecutionMode;
        RecalculateDirty();
        if (!string.IsNullOrWhiteSpace(saveMessage))
            ShowSaveOverlay(saveMessage!);
    }

    /// <summary>
    /// Prefers the factory's active domain profile over the active profile found in the freshly
    /// loaded configuration. Any exception falls back to a blank domain with LDAPS and its default
    /// port. Every value goes through the setters, so the dirty state is recalculated against the
    /// current baseline.
    /// </summary>
    private void LoadDomainSettings()
    {
        try
        {
            var configuration = AppServiceFactory.AppConfigurationService.LoadAsync().GetAwaiter().GetResult();
            SharedLicensePath = configuration.SharedLicensePath?.Trim() ?? string.Empty;
            var connection = AppServiceFactory.ActiveDomainProfile?.DirectoryConnectionOptions
                ?? AppServiceFactory.AppConfigurationService.GetActiveProfile(configuration)?.DirectoryConnectionOptions;
            if (connection is null)
            {
                DomainFqdn = string.Empty;
                BaseDn = string.Empty;
                UseLdaps = true;
                SetPortForMode(UseLdaps);
            }
            else
            {
                DomainFqdn = connection.DomainFqdn?.Trim() ?? string.Empty;
                BaseDn = string.IsNullOrWhiteSpace(connection.BaseDn)
                    ? DeriveBaseDn(DomainFqdn)
                    : connection.BaseDn.Trim();
                // UseLdaps is set before Port. Any automatic port switch from the UseLdaps setter
                // is then overwritten by the stored port.
                UseLdaps = connection.UseLdaps;

                // A stored port of 0 or below means "use the mode default". The flag is assigned
                // directly because the Port setter returns early when the text is unchanged, which
                // would leave a stale flag. With LDAPS on and port 3269, the flag becomes true.
                if (connection.Port > 0)
                {
                    Port = connection.Port.ToString();
                    var defaultPort = UseLdaps ? 636 : 389;
                    _portIsCustom = connection.Port != defaultPort;
                }
                else
                {
                    SetPortForMode(UseLdaps);
                }
            }
        }
        catch
        {
            SharedLicensePath = string.Empty;
            DomainFqdn = string.Empty;
            BaseDn = string.Empty;
            UseLdaps = true;
            SetPortForMode(UseLdaps);
        }
    }

    private void LoadExecutionMode()
    {
        try
        {
            ExecutionMode = TerminationConfigService.Load().ExecutionMode;
        }
        catch
        {
            // Any load failure shows DryRun.
            ExecutionMode = ExecutionMode.DryRun;
        }
    }

    private void LoadProfileStorageSettings()
    {
        try
        {
            ProfileStorageFolder = TerminationConfigService.ActiveProfileStorageFolder;
        }
        catch
        {
            ProfileStorageFolder = DefaultProfileStorageFolder;
        }
    }
    /// <summary>
    /// While the factory reports a check in progress, that takes precedence. Otherwise the current
    /// state from the connection manager decides between connected and not connected.
    /// </summary>
    private void UpdateDirectoryStatusText()
    {
        if (AppServiceFactory.IsDirectoryConnectionChecking)
        {
            ConnectionStatusValue = "Checking...";
            ConnectionStatusReason = "Checking connection...";
            ConnectionStatusBrush = _warningStatusBrush;
            return;
        }

        var state = AppServiceFactory.DirectoryConnectionManager.Current;
        if (state.IsConnected)
        {
            ConnectionStatusValue = "Connected";
            ConnectionStatusReason = string.Empty;
            ConnectionStatusBrush = _successStatusBrush;
        }
        else
        {
            ConnectionStatusValue = "Not connected";
            ConnectionStatusReason = string.IsNullOrWhiteSpace(state.LastError)
                ? "Directory connection unavailable."
                : state.LastError.Trim();
            ConnectionStatusBrush = _errorStatusBrush;
        }
    }

    private void RefreshLicenseInformation()
    {
        RefreshLicenseInformation(AppServiceFactory.EffectiveLicenseStatus);
    }

    /// <summary>
    /// The secondary message is cleared first and then chosen by state; states not listed below
    /// leave it empty. The visibility flags are computed last, from the texts just set.
    /// CanRemoveInstalledLicense checks the installed license file on disk.
    /// </summary>
    private void RefreshLicenseInformation(RuntimeLicenseStatus status)
    {
        LicenseStatusText = GetLicenseStatusText(status.State);
        LicenseSourceText = GetLicenseSourceText(status.Source);
        LicensePrimaryMessage = status.Message;
        LicenseSecondaryMessage = string.Empty;
        LicenseOrganization = status.License?.LicensedTo?.Trim() ?? string.Empty;
        LicenseType = status.License?.LicenseType?.Trim() ?? string.Empty;
        // The expiry is converted to local time and shown as year-month-day. With no license or no
        // expiry, the text is empty and the row is hidden.
        LicenseExpiration = status.License?.ExpiresUtc?.LocalDateTime.ToString("yyyy-MM-dd") ?? string.Empty;
        // For example, 5 gives "5 day(s)", and null gives an empty text that hides the row.
        TrialDaysRemainingText = status.TrialDaysRemaining.HasValue
            ? $"{status.TrialDaysRemaining.Value} day(s)"
            : string.Empty;
        // This goes through the public setter, which replaces any typed path and triggers a dirty
        // recalculation.
        SharedLicensePath = status.ConfiguredSharedLicensePath;
        // The path status text appears only when a shared path is configured.
        SharedLicensePathStatus = string.IsNullOrWhiteSpace(status.ConfiguredSharedLicensePath)
            ? string.Empty
            : status.SharedLicensePathStatus;
        LicenseStatusBrush = GetLicenseStatusBrush(status.State);

        if (status.State == LicenseRuntimeState.Licensed)
        {
            LicenseSecondaryMessage = "Protected actions are enabled.";
        }
        else if (status.State == LicenseRuntimeState.TrialActive)
        {
            LicenseSecondaryMessage = "Protected actions remain enabled during the active trial.";
        }
        else if (status.State == LicenseRuntimeState.TrialExpired)
        {
            LicenseSecondaryMessage = "A valid license is required to continue protected actions.";
        }
        else if (status.State == LicenseRuntimeState.LicenseExpired)
        {
            LicenseSecondaryMessage = "Install a renewed license to re-enable protected actions.";
        }
        else if (status.State == LicenseRuntimeState.ProductNotLicensed)
        {
            LicenseSecondaryMessage = "The installed license is valid, but it does not include ADTermPro.";
        }
        else if (status.State == LicenseRuntimeState.InvalidLicense)
        {
            LicenseSecondaryMessage = "Install a valid license file to enable protected actions.";
        }

        // The fallback note is appended after the state message, so it also appears when the state
        // left the message empty.
        if (status.FellBackToLocalLicense)
            LicenseSecondaryMessage += " Shared path fallback is active.";

        ShowLicenseOrganization = !string.IsNullOrWhiteSpace(LicenseOrganization);
        ShowLicenseType = !string.IsNullOrWhiteSpace(LicenseType);
        ShowLicenseExpiration = !string.IsNullOrWhiteSpace(LicenseExpiration);
        ShowTrialDaysRemaining = !string.IsNullOrWhiteSpace(TrialDaysRemainingText);
        CanRemoveInstalledLicense = File.Exists(LicensingDataPaths.InstalledLicenseFile);
    }

    /// <summary>
    /// The event may be raised on any thread. With no dispatcher, or when already on the UI thread,
    /// the work runs inline; otherwise it is queued on the dispatcher without waiting.
    /// </summary>
    private void AppServiceFactory_DirectoryServicesReinitialized()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            if (!_isRetryingDirectoryConnection)
                LoadDomainSettings();

            UpdateDirectoryStatusText();
            return;
        }

        _ = dispatcher.InvokeAsync(() =>
        {
            if (!_isRetryingDirectoryConnection)
                LoadDomainSettings();

            UpdateDirectoryStatusText();
        });
    }

    private void AppServiceFactory_LicensingStateChanged()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            RefreshLicenseInformation();
            return;
        }

        // RefreshLicenseInformation() is passed as a method group; it reads the factory's current
        // effective status when it runs.
        _ = dispatcher.InvokeAsync(RefreshLicenseInformation);
    }

    /// <summary>
    /// Snapshots every group from the current trimmed values, then recalculates, which makes
    /// IsDirty false.
    /// </summary>
    private void CaptureCurrentStateAsBaseline()
    {
        _savedDomainFqdn = DomainFqdn.Trim();
        _savedBaseDn = BaseDn.Trim();
        _savedUseLdaps = UseLdaps;
        _savedPort = Port.Trim();
        _savedSharedLicensePath = SharedLicensePath.Trim();
        _savedProfileStorageFolder = ProfileStorageFolder.Trim();
        _savedExecutionMode = ExecutionMode;
        RecalculateDirty();
    }

    private void RecalculateDirty()
    {
        IsDirty = IsDomainDirty()
                  || IsSharedLicensePathDirty()
                  || IsProfileStorageDirty()
                  || IsExecutionModeDirty();
    }

    /// <summary>
    /// Ordinal text comparison on trimmed values. The port is compared as text, so "0636" against a
    /// saved "636" counts as dirty.
    /// </summary>
    private bool IsDomainDirty()
    {
        return !string.Equals(DomainFqdn.Trim(), _savedDomainFqdn, StringComparison.Ordinal)
               || !string.Equals(BaseDn.Trim(), _savedBaseDn, StringComparison.Ordinal)
               || UseLdaps != _savedUseLdaps
               || !string.Equals(Port.Trim(), _savedPort, StringComparison.Ordinal);
    }

    private bool IsSharedLicensePathDirty()
    {
        return !string.Equals(SharedLicensePath.Trim(), _savedSharedLicensePath, StringComparison.Ordinal);
    }

    /// <summary>
    /// Both sides pass through the same normalization, and the comparison ignores case, so folders
    /// differing only in letter case are not dirty.
    /// </summary>
    private bool IsProfileStorageDirty()
    {
        return !string.Equals(
            ProfileStorageLocationService.NormalizeFolderOrDefault(ProfileStorageFolder),
            ProfileStorageLocationService.NormalizeFolderOrDefault(_savedProfileStorageFolder),
            StringComparison.OrdinalIgnoreCase);
    }

    private bool IsExecutionModeDirty()
    {
        return ExecutionMode != _savedExecutionMode;
    }

    /// <summary>
    /// Modal dialog that blocks until it is closed. It is owned by the main window when one exists,
    /// so it opens over that window.
    /// </summary>
    private static void ShowInfoDialog(string title, string message)
    {
        var dialog = new AppMessageWindow(title, title, message, "Close");
        if (Application.Current?.MainWindow is not null)
            dialog.Owner = Application.Current.MainWindow;
        dialog.ShowDialog();
    }

    /// <summary>
    /// The application restarts only when the dialog returns true.
    /// </summary>
    private static void ShowRestartDialogAndRestartIfConfirmed(string title, string message)
    {
        var dialog = new AppMessageWindow(title, title, message, "Restart");
        if (Application.Current?.MainWindow is not null)
            dialog.Owner = Application.Current.MainWindow;

        if (dialog.ShowDialog() == true)
            RestartApplication();
    }

    /// <summary>
    /// The new process is started before Shutdown. If starting fails, the current instance stays
    /// open and shows the error. The working directory is the executable's folder, or the app base
    /// directory when no folder can be taken from the path.
    /// </summary>
    private static void RestartApplication()
    {
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            ShowInfoDialog("Restart Failed", "The application could not determine its current executable path.");
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(processPath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory
            });

            Application.Current?.Shutdown();
        }
        catch (Exception ex)
        {
            ShowInfoDialog("Restart Failed", ex.Message);
        }
    }

    private void ShowSaveOverlay(string message)
    {
        // A blank message falls back to "Saved.".
        ShellSaveConfirmationService.Show(string.IsNullOrWhiteSpace(message) ? "Saved." : message);
    }

    /// <summary>
    /// The flag is cleared in finally, so an exception from a PropertyChanged handler cannot leave
    /// it stuck. A stuck flag would make every later Port edit skip custom detection and the dirty
    /// recalculation.
    /// </summary>
    private void SetPortForMode(bool useLdaps)
    {
        _isUpdatingPortForMode = true;
        try
        {
            Port = useLdaps ? "636" : "389";
            _portIsCustom = false;
        }
        finally
        {
            _isUpdatingPortForMode = false;
        }
    }

    /// <summary>
    /// Each dot-separated label becomes a DC component, and empty labels are dropped.
    /// "corp.contoso.com" gives "DC=corp,DC=contoso,DC=com", "contoso..com" gives
    /// "DC=contoso,DC=com", and "." gives an empty string.
    /// </summary>
    private static string DeriveBaseDn(string domainFqdn)
    {
        if (string.IsNullOrWhiteSpace(domainFqdn))
            return string.Empty;

        var parts = domainFqdn
            .Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0
            ? string.Empty
            : string.Join(",", parts.Select(part => $"DC={part}"));
    }

    private Brush GetLicenseStatusBrush(LicenseRuntimeState state)
    {
        // Only Licensed uses the success brush and only TrialActive the warning brush. Every other
        // state, including states added later, uses the error brush.
        return state switch
        {
            LicenseRuntimeState.Licensed => _successStatusBrush,
            LicenseRuntimeState.TrialActive => _warningStatusBrush,
            _ => _errorStatusBrush
        };
    }

    private static string GetLicenseStatusText(LicenseRuntimeState state)
    {
        // Any state not listed falls through to "Invalid License".
        return state switch
        {
            LicenseRuntimeState.Licensed => "Licensed",
            LicenseRuntimeState.TrialActive => "Trial",
            LicenseRuntimeState.TrialExpired => "Trial Expired",
            LicenseRuntimeState.LicenseExpired => "License Expired",
            LicenseRuntimeState.ProductNotLicensed => "Product Not Licensed",
            _ => "Invalid License"
        };
    }

    private static string GetLicenseSourceText(LicenseSourceKind source)
    {
        return source switch
        {
            LicenseSourceKind.SharedNetworkLicense => "Shared Network License",
            LicenseSourceKind.LocalMachineLicense => "Local Machine License",
            LicenseSourceKind.Trial => "Trial",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Uses the informational version with everything from the first '+' dropped, so "A+B" yields
    /// "A". Without that attribute it falls back to the assembly version, and then to "Unknown".
    /// </summary>
    private static string BuildVersionText()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informationalVersion))
            return informationalVersion.Split('+')[0].Trim();

        return assembly.GetName().Version?.ToString() ?? "Unknown";
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private static void ResetLocalAppState(string activeProfileFolder)
    {
        // The default and the active folder go into a case-insensitive set, so when they are the
        // same folder it is processed only once.
        var profileFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ProfileStorageLocationService.DefaultFolder,
            ProfileStorageLocationService.NormalizeFolderOrDefault(activeProfileFolder)
        };

        foreach (var folder in profileFolders)
        {
            TryDeleteFile(ProfileStorageLocationService.GetTerminationProfilesPath(folder));
            TryDeleteFile(ProfileStorageLocationService.GetCleanupProfilesPath(folder));
        }

        // These files are deleted before the in-memory reset, so LocalAppSettings and the activity
        // log do not read the old files back.
        TryDeleteFile(RuntimeDataPaths.File("settings.json"));
        TryDeleteFile(RuntimeDataPaths.File("config.json"));
        TryDeleteFile(RuntimeDataPaths.File("termination-config.json"));
        TryDeleteFile(RuntimeDataPaths.File("activity-log.json"));
        TryDeleteFile(RuntimeDataPaths.File("activity-log.bad.json"));

        LocalAppSettings.Reset();
        ActivityLogService.Clear();
    }

    /// <summary>
    /// Any error, such as a locked file, is ignored so that one file cannot stop the rest of the
    /// reset.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Pairs an execution mode with its display label. The label is computed once, in the
    /// constructor.
    /// </summary>
    public sealed class ExecutionModeOption
    {
        public ExecutionModeOption(ExecutionMode value)
        {
            Value = value;
            Label = value.ToDisplayName();
        }

        public ExecutionMode Value { get; }

        public string Label { get; }
    }
}
