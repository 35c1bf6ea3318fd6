/*
 * Drives an administrator's license dashboard: each command reads the admin token and form fields,
 * calls an admin endpoint on the license backend, and publishes the result as bound status texts,
 * counters and observable table rows. Every call goes through RequestJsonAsync and SendJsonAsync,
 * which add a Bearer header and turn an HTTP error status into a message passed to the caller's
 * onError callback and a default result. Exceptions from the network or JSON parsing reach each
 * operation's own catch block. IsBusy is raised for the length of each call and disables all nine
 * async commands. A successful metrics load chains into the region statistics, and a successful
 * device action reloads the device list.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Checks;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

public sealed partial class LicenseDashboardViewModel : ViewModelBase
{
    /// <summary>
    /// Stored without a trailing slash, because every endpoint path starts with '/' and is appended
    /// by plain concatenation.
    /// </summary>
    private readonly string _backendBaseUrl;
    /// <summary>
    /// Shared by every request; the default client built in the constructor gives up after 60
    /// seconds, and the resulting exception lands in the calling operation's catch block.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Web defaults give case-insensitive property matching when reading replies; the same options
    /// serialize POST payloads.
    /// </summary>
    private static readonly JsonSerializerOptions SJ = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Bound to the token input; every operation reads it through AdminTokenTrimmed and stops with
    /// a status message when it is blank.
    /// </summary>
    private string _adminToken = string.Empty;
    private string _statusText = AppRuntime.Indonesian ? "Admin token belum diisi." : "Admin token has not been provided.";
    private string _loadMetricsButtonText = AppRuntime.Indonesian ? "Refresh" : "Refresh";
    private bool _isBusy;
    private bool _appVisible;
    private bool _metricsVisible;
    /// <summary>
    /// Metric tiles show the EmptyValue placeholder until a metrics load succeeds.
    /// </summary>
    private string _activePerpetual = AppRuntime.EmptyValue;
    private string _seenPerpetual30d = AppRuntime.EmptyValue;
    private string _activeSubscriptions = AppRuntime.EmptyValue;
    private string _subscriptionsUpdated30d = AppRuntime.EmptyValue;
    private string _totalDevices = AppRuntime.EmptyValue;
    private string _paymentsPaid7d = AppRuntime.EmptyValue;
    private string _updated = string.Empty;

    /// <summary>
    /// Kept as text because it is bound to an input box; "15" matches the fallback ParseInt uses
    /// for blank, zero, negative or non-numeric input.
    /// </summary>
    private string _regionActiveMinutes = "15";
    private string _regionStatus = string.Empty;
    private string _regionDebug = string.Empty;
    private bool _regionTableVisible;
    private string _hardwareFilter = string.Empty;
    private string _deviceStatus = string.Empty;
    private bool _deviceTableVisible;

    private string _grantHardware = string.Empty;
    private string _grantEmail = string.Empty;
    private string _grantOrganization = string.Empty;
    private string _grantKind = AppRuntime.Indonesian ? "subscription" : "subscription";
    private string _grantMonths = string.Empty;
    private string _grantDays = string.Empty;
    private string _grantNote = string.Empty;
    private string _grantStatus = string.Empty;

    /// <summary>
    /// Choices offered for GrantKind; whatever is selected is passed through NormalizeGrantKind
    /// before sending.
    /// </summary>
    private readonly IReadOnlyList<string> _grantKinds = new[] { AppRuntime.Indonesian ? "subscription" : "subscription", "perpetual" };
    /// <summary>
    /// Both collections are cleared and refilled in place by their load methods, so bound tables
    /// see Clear and Add notifications instead of a new collection.
    /// </summary>
    private readonly ObservableCollection<LicenseRegionRow> _regionRows = new();
    private readonly ObservableCollection<LicenseDeviceRow> _deviceRows = new();

    /// <summary>
    /// Both dependencies are optional; the license service is used only to read the backend base
    /// URL.
    /// </summary>
    public LicenseDashboardViewModel(LicenseService? licenseService = null, HttpClient? httpClient = null)
    {
        // The fallback service is built with null arguments just to obtain its BackendBaseUrl.
        var resolved = licenseService ?? new LicenseService(null, null, null, null, null, null);
        _backendBaseUrl = resolved.BackendBaseUrl.TrimEnd('/');
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // Every async command shares the !IsBusy guard, so only one backend operation can be
        // started from the UI at a time.
        LoadMetricsCommand = new AsyncRelayCommand(_ => LoadMetricsAsync(), _ => !IsBusy);
        LoadRegionStatsCommand = new AsyncRelayCommand(_ => LoadRegionStatsAsync(), _ => !IsBusy);
        LoadDevicesCommand = new AsyncRelayCommand(_ => LoadDevicesAsync(), _ => !IsBusy);
        GrantExtendCommand = new AsyncRelayCommand(_ => GrantLicenseAsync(), _ => !IsBusy);
        ResetRestoreCommand = new AsyncRelayCommand(_ => ResetHardwareAsync(), _ => !IsBusy);
        // The four device commands take the clicked LicenseDeviceRow as their parameter and differ
        // only in the action key passed to RunDeviceActionAsync.
        RevokeDeviceCommand = new AsyncRelayCommand(row => RunDeviceActionAsync(row, "block"), _ => !IsBusy);
        ActivateDeviceCommand = new AsyncRelayCommand(row => RunDeviceActionAsync(row, "activate"), _ => !IsBusy);
        ResetGeoCommand = new AsyncRelayCommand(row => RunDeviceActionAsync(row, "reset-geo"), _ => !IsBusy);
        DeleteDeviceCommand = new AsyncRelayCommand(row => RunDeviceActionAsync(row, "delete"), _ => !IsBusy);
        // Closing is left to whoever subscribes to RequestClose; with no subscriber the command
        // does nothing.
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke());
    }

    public event Action? RequestClose;

    public ICommand LoadMetricsCommand { get; }
    public ICommand LoadRegionStatsCommand { get; }
    public ICommand LoadDevicesCommand { get; }
    public ICommand GrantExtendCommand { get; }
    public ICommand ResetRestoreCommand { get; }
    public ICommand RevokeDeviceCommand { get; }
    public ICommand ActivateDeviceCommand { get; }
    public ICommand ResetGeoCommand { get; }
    public ICommand DeleteDeviceCommand { get; }
    public ICommand CloseCommand { get; }

    public IReadOnlyList<string> GrantKinds => _grantKinds;
    public ObservableCollection<LicenseRegionRow> RegionRows => _regionRows;
    public ObservableCollection<LicenseDeviceRow> DeviceRows => _deviceRows;

    public string AdminToken
    {
        get => _adminToken;
        set => SetProperty(ref _adminToken, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string LoadMetricsButtonText
    {
        get => _loadMetricsButtonText;
        private set => SetProperty(ref _loadMetricsButtonText, value);
    }

    /// <summary>
    /// Toggled around every backend call; the setter re-evaluates command availability.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Command states are refreshed only when SetProperty reports a change, so setting the
            // same value again raises no extra events.
            if (SetProperty(ref _isBusy, value))
            {
                UpdateCommandStates();
            }
        }
    }

    /// <summary>
    /// Hidden at the start of each metrics load and shown again only after a reply has been parsed,
    /// so stale numbers are not displayed after a failure.
    /// </summary>
    public bool AppVisible
    {
        get => _appVisible;
        private set => SetProperty(ref _appVisible, value);
    }

    public bool MetricsVisible
    {
        get => _metricsVisible;
        private set => SetProperty(ref _metricsVisible, value);
    }

    public string ActivePerpetual
    {
        get => _activePerpetual;
        private set => SetProperty(ref _activePerpetual, value);
    }

    public string SeenPerpetual30d
    {
        get => _seenPerpetual30d;
        private set => SetProperty(ref _seenPerpetual30d, value);
    }

    public string ActiveSubscriptions
    {
        get => _activeSubscriptions;
        private set => SetProperty(ref _activeSubscriptions, value);
    }

    public string SubscriptionsUpdated30d
    {
        get => _subscriptionsUpdated30d;
        private set => SetProperty(ref _subscriptionsUpdated30d, value);
    }

    public string TotalDevices
    {
        get => _totalDevices;
        private set => SetProperty(ref _totalDevices, value);
    }

    public string PaymentsPaid7d
    {
        get => _paymentsPaid7d;
        private set => SetProperty(ref _paymentsPaid7d, value);
    }

    public string Updated
    {
        get => _updated;
        private set => SetProperty(ref _updated, value);
    }

    public string RegionActiveMinutes
    {
        get => _regionActiveMinutes;
        set => SetProperty(ref _regionActiveMinutes, value);
    }

    public string RegionStatus
    {
        get => _regionStatus;
        private set => SetProperty(ref _regionStatus, value);
    }

    public string RegionDebug
    {
        get => _regionDebug;
        private set => SetProperty(ref _regionDebug, value);
    }

    public bool RegionTableVisible
    {
        get => _regionTableVisible;
        private set => SetProperty(ref _regionTableVisible, value);
    }

    public string HardwareFilter
    {
        get => _hardwareFilter;
        set => SetProperty(ref _hardwareFilter, value);
    }

    public string DeviceStatus
    {
        get => _deviceStatus;
        private set => SetProperty(ref _deviceStatus, value);
    }

    public bool DeviceTableVisible
    {
        get => _deviceTableVisible;
        private set => SetProperty(ref _deviceTableVisible, value);
    }

    public string GrantHardware
    {
        get => _grantHardware;
        set => SetProperty(ref _grantHardware, value);
    }

    public string GrantEmail
    {
        get => _grantEmail;
        set => SetProperty(ref _grantEmail, value);
    }

    public string GrantOrganization
    {
        get => _grantOrganization;
        set => SetProperty(ref _grantOrganization, value);
    }

    public string GrantKind
    {
        get => _grantKind;
        set => SetProperty(ref _grantKind, value);
    }

    public string GrantMonths
    {
        get => _grantMonths;
        set => SetProperty(ref _grantMonths, value);
    }

    public string GrantDays
    {
        get => _grantDays;
        set => SetProperty(ref _grantDays, value);
    }

    public string GrantNote
    {
        get => _grantNote;
        set => SetProperty(ref _grantNote, value);
    }

    public string GrantStatus
    {
        get => _grantStatus;
        private set => SetProperty(ref _grantStatus, value);
    }

    /// <summary>
    /// Trimming strips whitespace picked up when the token is pasted, before it goes into the
    /// Bearer header.
    /// </summary>
    private string AdminTokenTrimmed => AdminToken.Trim();

    /// <summary>
    /// Raises CanExecuteChanged on every async command so bound buttons re-query the !IsBusy guard;
    /// the casts rely on the constructor having created each of them as AsyncRelayCommand.
    /// </summary>
    internal void UpdateCommandStates()
    {
        ((AsyncRelayCommand)LoadMetricsCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)LoadRegionStatsCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)LoadDevicesCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)GrantExtendCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)ResetRestoreCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)RevokeDeviceCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)ActivateDeviceCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)ResetGeoCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)DeleteDeviceCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Loads the summary counters and, only when they parse, goes on to the region statistics.
    /// </summary>
    public async Task LoadMetricsAsync()
    {
        var token = AdminTokenTrimmed;
        if (string.IsNullOrWhiteSpace(token))
        {
            StatusText = AppRuntime.Indonesian ? "Admin token belum diisi." : "Admin token has not been provided.";
            return;
        }

        // The metric panels are hidden before the request so a failed load does not leave earlier
        // numbers on screen.
        IsBusy = true;
        MetricsVisible = false;
        AppVisible = false;
        StatusText = AppRuntime.Indonesian ? "Memuat metrics..." : "Loading metrics...";

        try
        {
            // No onError callback is passed here, so an HTTP error status only yields null.
            var response = await RequestJsonAsync<AdminMetricsResponse>("/admin/metrics", token, null).ConfigureAwait(true);
            // Returning inside try still runs the finally block, and skips the region load below.
            if (response is null)
            {
                return;
            }

            ActivePerpetual = FormatCount(response.ActivePerpetual);
            SeenPerpetual30d = FormatCount(response.RecentlySeenPerpetual30d);
            ActiveSubscriptions = FormatCount(response.ActiveSubscriptions);
            SubscriptionsUpdated30d = FormatCount(response.SubscriptionsUpdated30d);
            TotalDevices = FormatCount(response.DevicesTotal);
            PaymentsPaid7d = FormatCount(response.PaymentsPaidLast7d);
            // A blank or missing timestamp leaves the Updated label empty instead of showing
            // "Updated" alone.
            Updated = string.IsNullOrWhiteSpace(response.TimeUtc) ? string.Empty : $"Updated {response.TimeUtc}";
            MetricsVisible = true;
            AppVisible = true;
            LoadMetricsButtonText = AppRuntime.Indonesian ? "Refresh" : "Refresh";
            StatusText = AppRuntime.Indonesian ? "Metrics berhasil dimuat." : "Metrics loaded.";
        }
        catch
        {
            // Network failures, timeouts and unreadable JSON all arrive here; the return skips the
            // chained region load.
            StatusText = AppRuntime.Indonesian ? "Invalid admin token atau backend tidak bisa diakses." : "Invalid admin token or the backend could not be reached.";
            return;
        }
        finally
        {
            // IsBusy must be cleared before LoadRegionStatsAsync runs, since that method sets it
            // again and the commands stay disabled throughout.
            IsBusy = false;
        }

        // Reached only after the metrics reply has been shown, because both the null reply and the
        // catch block return earlier.
        await LoadRegionStatsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Fills RegionRows from the region-stats endpoint, then adds the caller's location details
    /// from the whoami endpoint.
    /// </summary>
    public async Task LoadRegionStatsAsync()
    {
        var token = AdminTokenTrimmed;
        if (string.IsNullOrWhiteSpace(token))
        {
            RegionStatus = AppRuntime.Indonesian ? "Admin token belum diisi." : "Admin token has not been provided.";
            return;
        }

        // Invalid input falls back to 15; for example "abc", "0" and "-5" all give 15, while "30"
        // gives 30.
        var activeMinutes = ParseInt(RegionActiveMinutes, 15);
        // The value is written with the invariant culture and escaped, so the query stays plain
        // ASCII digits whatever the UI culture.
        var cutoffPath = "/admin/metrics/region-stats?activeMinutes=" + Uri.EscapeDataString(activeMinutes.ToString(CultureInfo.InvariantCulture));
        IsBusy = true;
        RegionStatus = AppRuntime.Indonesian ? "Memuat statistik region..." : "Loading region statistics...";
        RegionDebug = string.Empty;
        // Old rows and debug text are cleared before the request, so a failed load leaves an
        // empty, hidden table instead of stale data.
        RegionRows.Clear();
        RegionTableVisible = false;

        try
        {
            // HTTP error messages from the server replace RegionStatus directly through the
            // callback.
            var response = await RequestJsonAsync<AdminRegionStatsResponse>(cutoffPath, token, message => RegionStatus = message).ConfigureAwait(true);
            if (response is null)
            {
                return;
            }

            // A missing stats array is treated as empty, which still shows the table with "0
            // regions loaded".
            foreach (var stat in response.Stats ?? new List<AdminRegionStatDto>())
            {
                // The server's share is a fraction; 0.1234 becomes 12.34 and prints as "12.34%",
                // and 0.5 prints as "50%" because "0.##" drops trailing zeros; a missing share
                // prints "0%".
                var percent = (stat.PercentShare ?? 0d) * 100d;
                RegionRows.Add(new LicenseRegionRow(
                    stat.AdminRegion ?? AppRuntime.Unknown,
                    FormatCount(stat.TotalDevices),
                    FormatCount(stat.ActiveNow),
                    percent.ToString("0.##", CultureInfo.InvariantCulture) + "%"));
            }

            RegionTableVisible = true;
            var cutoff = string.IsNullOrWhiteSpace(response.CutoffIsoUtc) ? string.Empty : $" Cutoff {response.CutoffIsoUtc}";
            // The cutoff text keeps its leading space so it can be appended directly, and is empty
            // when the server sends no cutoff.
            RegionStatus = (AppRuntime.Indonesian ? $"{RegionRows.Count} region dimuat. Total devices {FormatCount(response.TotalDevices)}." : $"{RegionRows.Count} regions loaded. Total devices {FormatCount(response.TotalDevices)}.") + cutoff;
            // Awaited inside the try, so IsBusy stays set until the whoami call has also finished.
            await LoadRegionDebugAsync(token).ConfigureAwait(true);
        }
        catch
        {
            RegionStatus = AppRuntime.Indonesian ? "Gagal memuat statistik region." : "Failed to load region statistics.";
        }
        finally
        {
            // Runs after both the stats and debug requests, whatever their outcome.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Fills RegionDebug with the location the backend reports for this client; any failure leaves
    /// the text empty and does not disturb the region status.
    /// </summary>
    private async Task LoadRegionDebugAsync(string token)
    {
        try
        {
            var response = await RequestJsonAsync<AdminWhoamiResponse>("/admin/whoami", token, null).ConfigureAwait(true);
            if (response is null)
            {
                return;
            }

            var cf = response.Cf;
            // A missing IP shows only the localized "Unknown", without the "IP " prefix.
            var ip = string.IsNullOrWhiteSpace(response.Ip) ? AppRuntime.Indonesian ? "Tidak diketahui" : "Unknown" : "IP " + response.Ip;
            // The region code is appended only when present, with its own leading space.
            var region = string.IsNullOrWhiteSpace(cf?.RegionCode) ? string.Empty : $" Code {cf.RegionCode}";
            RegionDebug = $"{ip} Country {cf?.Country ?? (AppRuntime.Indonesian ? "Tidak diketahui" : "Unknown")} Region {cf?.Region ?? (AppRuntime.Indonesian ? "Tidak diketahui" : "Unknown")} City {cf?.City ?? (AppRuntime.Indonesian ? "Tidak diketahui" : "Unknown")}{region}";
        }
        catch
        {
        }
    }

    /// <summary>
    /// Lists devices, optionally narrowed by the hardware filter, into DeviceRows.
    /// </summary>
    public async Task LoadDevicesAsync()
    {
        var token = AdminTokenTrimmed;
        if (string.IsNullOrWhiteSpace(token))
        {
            DeviceStatus = AppRuntime.Indonesian ? "Admin token belum diisi." : "Admin token has not been provided.";
            return;
        }

        IsBusy = true;
        DeviceStatus = AppRuntime.Indonesian ? "Memuat perangkat..." : "Loading devices...";
        DeviceRows.Clear();
        DeviceTableVisible = false;

        try
        {
            // With a blank filter the unfiltered list is requested; otherwise the trimmed filter
            // is escaped and sent as the hardwareId query value.
            var path = "/admin/list-devices";
            var filter = HardwareFilter.Trim();
            if (!string.IsNullOrWhiteSpace(filter))
            {
                path += "?hardwareId=" + Uri.EscapeDataString(filter);
            }

            // Server error messages go straight to DeviceStatus through the callback.
            var response = await RequestJsonAsync<AdminDevicesResponse>(path, token, message => DeviceStatus = message).ConfigureAwait(true);
            if (response is null)
            {
                return;
            }

            foreach (var device in response.Devices ?? new List<AdminDeviceDto>())
            {
                // Every blank or missing field is replaced by the EmptyValue placeholder;
                // RunDeviceActionAsync later relies on that placeholder to skip rows without a
                // device id.
                DeviceRows.Add(new LicenseDeviceRow(
                    device.DeviceId ?? AppRuntime.EmptyValue,
                    string.IsNullOrWhiteSpace(device.LicenseKind) ? AppRuntime.EmptyValue : device.LicenseKind,
                    string.IsNullOrWhiteSpace(device.HardwareIdHash) ? AppRuntime.EmptyValue : device.HardwareIdHash,
                    string.IsNullOrWhiteSpace(device.Email) ? AppRuntime.EmptyValue : device.Email,
                    string.IsNullOrWhiteSpace(device.Organization) ? AppRuntime.EmptyValue : device.Organization,
                    string.IsNullOrWhiteSpace(device.Status) ? AppRuntime.EmptyValue : device.Status,
                    string.IsNullOrWhiteSpace(device.LastSeenAt) ? AppRuntime.EmptyValue : device.LastSeenAt,
                    string.IsNullOrWhiteSpace(device.CurrentPeriodEndUtc) ? AppRuntime.EmptyValue : device.CurrentPeriodEndUtc));
            }

            DeviceTableVisible = true;
            DeviceStatus = (AppRuntime.Indonesian ? $"{DeviceRows.Count} perangkat dimuat." : $"{DeviceRows.Count} devices loaded.");
        }
        catch
        {
            DeviceStatus = AppRuntime.Indonesian ? "Gagal memuat perangkat." : "Failed to load devices.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Validates the grant form, builds a JSON payload and posts it; the reply text depends on the
    /// license kind the server reports.
    /// </summary>
    public async Task GrantLicenseAsync()
    {
        var token = AdminTokenTrimmed;
        var hardwareId = GrantHardware.Trim();
        // Any value other than a case-insensitive "perpetual" is normalized to "subscription".
        var grantKind = NormalizeGrantKind(GrantKind);
        var email = GrantEmail.Trim();

        if (string.IsNullOrWhiteSpace(token))
        {
            GrantStatus = AppRuntime.Indonesian ? "Admin token belum diisi." : "Admin token has not been provided.";
            return;
        }

        if (string.IsNullOrWhiteSpace(hardwareId))
        {
            GrantStatus = AppRuntime.Indonesian ? "Mengisi hardware ID untuk grant." : "Enter a hardware ID for the grant.";
            return;
        }

        // Checks run in order token, hardware ID, then email; only a perpetual grant requires an
        // email that passes IsValidEmail.
        if (grantKind == "perpetual" && !IsValidEmail(email))
        {
            GrantStatus = AppRuntime.Indonesian ? "Isi Email untuk subscription." : "Enter an email address for subscription grants.";
            return;
        }

        // The numeric fields go through ParseNonNegativeInt, so blank, zero, negative or
        // non-numeric text is sent as 0.
        var payload = new Dictionary<string, object?>
        {
            ["hardware_id"] = hardwareId,
            ["grant_kind"] = grantKind,
            ["years"] = ParseNonNegativeInt(GrantMonths),
            ["days"] = ParseNonNegativeInt(GrantDays),
            ["note"] = GrantNote.Trim(),
        };

        // Optional fields are added only when non-blank, so the server receives absent keys
        // instead of empty strings.
        if (!string.IsNullOrWhiteSpace(email))
        {
            payload["email"] = email;
        }

        var organization = GrantOrganization.Trim();
        if (!string.IsNullOrWhiteSpace(organization))
        {
            payload["organization"] = organization;
        }

        IsBusy = true;
        GrantStatus = AppRuntime.Indonesian ? "Mengirim grant..." : "Sending grant...";
        try
        {
            // Both grant kinds are posted to the same endpoint; server error messages are prefixed
            // with the localized "Grant failed: ".
            var response = await RequestJsonAsync<AdminGrantResponse>("/admin/grant-perpetual", token, payload, message => GrantStatus = (AppRuntime.Indonesian ? "Grant gagal: " : "Grant failed: ") + message).ConfigureAwait(true);
            if (response is null)
            {
                return;
            }

            // Any reported kind other than "subscription", including a missing one, takes the
            // first message, which shows the email and falls back to the address typed in the
            // form.
            GrantStatus = response.LicenseKind != "subscription"
                ? (AppRuntime.Indonesian ? $"Grant berhasil untuk {response.Email ?? email}. Device {response.DeviceId ?? AppRuntime.EmptyValue}" : $"Grant succeeded for {response.Email ?? email}. Device {response.DeviceId ?? AppRuntime.EmptyValue}")
                : (AppRuntime.Indonesian ? $"Grant berhasil. Berlaku sampai {response.CurrentPeriodEndUtc ?? AppRuntime.EmptyValue}. Device {response.DeviceId ?? AppRuntime.EmptyValue}" : $"Grant succeeded. Valid until {response.CurrentPeriodEndUtc ?? AppRuntime.EmptyValue}. Device {response.DeviceId ?? AppRuntime.EmptyValue}");
        }
        catch
        {
            GrantStatus = AppRuntime.Indonesian ? "Grant gagal. Periksa token dan hardware ID." : "Grant failed. Check the token and hardware ID.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sends a device reset for the hardware ID typed in the grant form, reusing GrantHardware and
    /// reporting through GrantStatus.
    /// </summary>
    public async Task ResetHardwareAsync()
    {
        var token = AdminTokenTrimmed;
        var hardwareId = GrantHardware.Trim();

        if (string.IsNullOrWhiteSpace(token))
        {
            GrantStatus = AppRuntime.Indonesian ? "Admin token belum diisi." : "Admin token has not been provided.";
            return;
        }

        if (string.IsNullOrWhiteSpace(hardwareId))
        {
            GrantStatus = AppRuntime.Indonesian ? "Mengisi hardware ID untuk grant." : "Enter a hardware ID for the grant.";
            return;
        }

        IsBusy = true;
        GrantStatus = AppRuntime.Indonesian ? "Mengirim reset..." : "Sending reset...";
        try
        {
            // An anonymous object supplies the single hardware_id field of the POST body.
            var response = await RequestJsonAsync<AdminGrantResponse>("/admin/reset-device", token, new { hardware_id = hardwareId }, message => GrantStatus = (AppRuntime.Indonesian ? "Reset gagal: " : "Reset failed: ") + message).ConfigureAwait(true);
            if (response is null)
            {
                return;
            }

            GrantStatus = AppRuntime.Indonesian ? $"Reset berhasil. Device {response.DeviceId ?? AppRuntime.EmptyValue}." : $"Reset succeeded. Device {response.DeviceId ?? AppRuntime.EmptyValue}.";
        }
        catch
        {
            GrantStatus = AppRuntime.Indonesian ? "Reset gagal. Periksa token dan hardware ID." : "Reset failed. Check the token and hardware ID.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Runs one of the per-row device actions and reloads the device list after it succeeds.
    /// </summary>
    private async Task RunDeviceActionAsync(object? parameter, string action)
    {
        // Rows whose id is the EmptyValue placeholder were built from a device without an id and
        // cannot be targeted.
        if (parameter is not LicenseDeviceRow row || row.DeviceId == AppRuntime.EmptyValue)
        {
            return;
        }

        var token = AdminTokenTrimmed;
        if (string.IsNullOrWhiteSpace(token))
        {
            DeviceStatus = AppRuntime.Indonesian ? "Admin token belum diisi." : "Admin token has not been provided.";
            return;
        }

        // Maps the action key to its endpoint; an unknown key yields an empty path and the method
        // returns without a request.
        var path = action switch
        {
            "block" => "/admin/revoke-device",
            "activate" => "/admin/activate-device",
            "reset-geo" => "/admin/reset-geo",
            "delete" => "/admin/delete-device",
            _ => string.Empty,
        };

        if (path.Length == 0)
        {
            return;
        }

        IsBusy = true;
        DeviceStatus = action switch
        {
            "block" => AppRuntime.Indonesian ? $"Memblokir {row.DeviceId}..." : $"Blocking {row.DeviceId}...",
            "activate" => AppRuntime.Indonesian ? $"Mengaktifkan {row.DeviceId}..." : $"Activating {row.DeviceId}...",
            "reset-geo" => AppRuntime.Indonesian ? $"Mereset geo {row.DeviceId}..." : $"Resetting geo for {row.DeviceId}...",
            "delete" => AppRuntime.Indonesian ? $"Menghapus {row.DeviceId}..." : $"Deleting {row.DeviceId}...",
            _ => AppRuntime.Indonesian ? "Mengirim grant..." : "Sending grant...",
        };

        try
        {
            // The reply is read as a nullable JsonElement, so any JSON body counts as success; a
            // null result means the server returned an error status.
            JsonElement? response = await RequestJsonAsync<JsonElement?>(path, token, new
            {
                device_id = row.DeviceId,
                license_kind = row.Kind == AppRuntime.EmptyValue ? string.Empty : row.Kind,
            }, message => DeviceStatus = DescribeDeviceAction(action) + ": " + message).ConfigureAwait(true);

            if (response is null)
            {
                return;
            }

            DeviceStatus = action == "reset-geo"
                ? (AppRuntime.Indonesian ? $"Geo untuk {row.DeviceId} berhasil direset. Memuat ulang daftar..." : $"Geo reset for {row.DeviceId}. Reloading list...")
                : DescribeDeviceAction(action) + (AppRuntime.Indonesian ? $" berhasil untuk {row.DeviceId}. Memuat ulang daftar..." : $" succeeded for {row.DeviceId}. Reloading list...");
        }
        catch
        {
            // The return skips the reload, so the list keeps showing the state from before the
            // failed action.
            DeviceStatus = DescribeDeviceAction(action) + (AppRuntime.Indonesian ? " gagal." : " failed.");
            return;
        }
        finally
        {
            // Cleared before the reload below, which sets IsBusy again for its own request.
            IsBusy = false;
        }

        // Reached only after a successful action, since both the null reply and the catch block
        // return earlier.
        await LoadDevicesAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// GET of an admin endpoint with the admin token; the JSON reply is read into T. A failed
    /// request reports the server's error message through onError and answers default.
    /// </summary>
    private Task<T?> RequestJsonAsync<T>(string path, string token, Action<string>? onError)
    {
        return SendJsonAsync<T>(new HttpRequestMessage(HttpMethod.Get, _backendBaseUrl + path), token, onError);
    }

    /// <summary>
    /// POST of the payload as JSON to an admin endpoint with the admin token.
    /// </summary>
    private Task<T?> RequestJsonAsync<T>(string path, string token, object payload, Action<string>? onError)
    {
        // The payload is serialized with the shared options and sent as UTF-8 JSON.
        var request = new HttpRequestMessage(HttpMethod.Post, _backendBaseUrl + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload, SJ), System.Text.Encoding.UTF8, "application/json")
        };
        return SendJsonAsync<T>(request, token, onError);
    }

    /// <summary>
    /// Sends the prepared request and either deserializes the successful body into T or reports the
    /// error and returns default; exceptions are not caught here and reach the caller.
    /// </summary>
    private async Task<T?> SendJsonAsync<T>(HttpRequestMessage request, string token, Action<string>? onError)
    {
        // The request is disposed here, so callers hand over ownership and must not reuse it.
        using (request)
        {
            // The admin token goes into the Authorization header for both GET and POST requests.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(true);
            // A non-success status never throws here; it is turned into a message for onError and
            // a default result.
            if (!response.IsSuccessStatusCode)
            {
                onError?.Invoke(await ReadErrorMessageAsync(response).ConfigureAwait(true));
                return default;
            }

            // The continuation resumes on the captured context, so callers can update bound
            // properties and observable collections directly after awaiting.
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
            return JsonSerializer.Deserialize<T>(json, SJ);
        }
    }

    /// <summary>
    /// Prefers the server's JSON "error" string; a body that is not JSON or has a non-string error
    /// makes the parser throw, which is caught, and the status line is used instead.
    /// </summary>
    private static async Task<string> ReadErrorMessageAsync(HttpResponseMessage response)
    {
        try
        {
            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
            using var document = JsonDocument.Parse(raw);
            if (document.RootElement.TryGetProperty("error", out var errorElement))
            {
                var error = errorElement.GetString();
                if (!string.IsNullOrWhiteSpace(error))
                {
                    return error;
                }
            }
        }
        catch
        {
        }

        // Fallback text such as "401 Unauthorized", built from the numeric status code and the
        // reason phrase.
        return $"{(int)response.StatusCode} {response.ReasonPhrase}";
    }

    /// <summary>
    /// Gives the localized label used as a prefix in device action success and failure messages;
    /// unknown keys get a generic "Action".
    /// </summary>
    private static string DescribeDeviceAction(string action)
    {
        return action switch
        {
            "block" => AppRuntime.Indonesian ? "Blokir" : "Block",
            "activate" => AppRuntime.Indonesian ? "Aktivasi" : "Activate",
            "reset-geo" => AppRuntime.Indonesian ? "Reset geo" : "Reset geo",
            "delete" => AppRuntime.Indonesian ? "Hapus" : "Delete",
            _ => AppRuntime.Indonesian ? "Aksi" : "Action",
        };
    }

    /// <summary>
    /// For example "Perpetual" or "PERPETUAL" give "perpetual", while "", "subscription" or any
    /// other text gives "subscription".
    /// </summary>
    private static string NormalizeGrantKind(string grantKind)
    {
        return grantKind switch
        {
            var value when string.Equals(value, "perpetual", StringComparison.OrdinalIgnoreCase) => "perpetual",
            _ => "subscription",
        };
    }

    private static bool IsValidEmail(string value)
    {
        return Regex.IsMatch(value.Trim(), @"^[^\s@]+@[^\s@]+\.[^\s@]+$", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Accepts only positive integers; zero, negatives and unparsable text give the fallback.
    /// </summary>
    private static int ParseInt(string value, int fallback)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Returns positive integers unchanged and 0 for anything else, so the grant payload never
    /// carries a negative count.
    /// </summary>
    private static int ParseNonNegativeInt(string value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
            ? parsed
            : 0;
    }

    /// <summary>
    /// A missing count is shown as 0; 12345 prints as "12,345" with the invariant thousands
    /// separator.
    /// </summary>
    private static string FormatCount(int? value) => (value ?? 0).ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reply shapes for the admin endpoints; nullable members let missing fields read as null,
    /// which the formatting code turns into "0" or a placeholder.
    /// </summary>
    private sealed class AdminMetricsResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("active_perpetual")]
        public int? ActivePerpetual { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("recently_seen_perpetual_30d")]
        public int? RecentlySeenPerpetual30d { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("active_subscriptions")]
        public int? ActiveSubscriptions { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("subscriptions_updated_30d")]
        public int? SubscriptionsUpdated30d { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("devices_total")]
        public int? DevicesTotal { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("payments_paid_last_7d")]
        public int? PaymentsPaidLast7d { get; set; }

        /// <summary>
        /// This reply mixes naming styles: the counters are snake_case while the timestamp key is
        /// camelCase.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("timeUtc")]
        public string? TimeUtc { get; set; }
    }

    /// <summary>
    /// Top-level totals of the region-stats reply; the per-region entries are in Stats.
    /// </summary>
    private sealed class AdminRegionStatsResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("cutoffIsoUtc")]
        public string? CutoffIsoUtc { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("totalDevices")]
        public int? TotalDevices { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("stats")]
        public List<AdminRegionStatDto>? Stats { get; set; }
    }

    private sealed class AdminRegionStatDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("admin_region")]
        public string? AdminRegion { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("total_devices")]
        public int? TotalDevices { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("active_now")]
        public int? ActiveNow { get; set; }

        /// <summary>
        /// A fraction of the total, scaled to a percentage by LoadRegionStatsAsync.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("percent_share")]
        public double? PercentShare { get; set; }
    }

    /// <summary>
    /// Reply of the whoami endpoint; Cf holds the location details and may be missing entirely.
    /// </summary>
    private sealed class AdminWhoamiResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("ip")]
        public string? Ip { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("cf")]
        public AdminWhoamiCf? Cf { get; set; }
    }

    private sealed class AdminWhoamiCf
    {
        [System.Text.Json.Serialization.JsonPropertyName("country")]
        public string? Country { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("region")]
        public string? Region { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("regionCode")]
        public string? RegionCode { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("city")]
        public string? City { get; set; }
    }

    /// <summary>
    /// Reply of the device list; a missing array is treated as empty.
    /// </summary>
    private sealed class AdminDevicesResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("devices")]
        public List<AdminDeviceDto>? Devices { get; set; }
    }

    /// <summary>
    /// One listed device; every field is optional and mapped to the EmptyValue placeholder when
    /// blank.
    /// </summary>
    private sealed class AdminDeviceDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("device_id")]
        public string? DeviceId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("license_kind")]
        public string? LicenseKind { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("hardware_id_hash")]
        public string? HardwareIdHash { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("email")]
        public string? Email { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("organization")]
        public string? Organization { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public string? Status { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("last_seen_at")]
        public string? LastSeenAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("current_period_end_utc")]
        public string? CurrentPeriodEndUtc { get; set; }
    }

    /// <summary>
    /// Shared by the grant and reset calls; the reset path reads only DeviceId.
    /// </summary>
    private sealed class AdminGrantResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("deviceId")]
        public string? DeviceId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("email")]
        public string? Email { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("license_kind")]
        public string? LicenseKind { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("currentPeriodEndUtc")]
        public string? CurrentPeriodEndUtc { get; set; }
    }
}
