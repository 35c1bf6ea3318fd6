/*
 * Drives a licensing dialog. At construction it reads the service's cached license to fill in the
 * email, organization, plan and status; after that it offers commands to copy identifiers, test
 * the backend, restore a license by email, clear the cache or start a subscription. The four plan
 * flags behave like radio buttons: SelectPlan keeps them mutually exclusive, and SelectedPlanInfo
 * picks the active plan from them. Async commands go through RunAsync, which holds IsBusy so only
 * one runs at a time and turns exceptions into StatusText. After activation the license is polled
 * until PaidUntil moves later or the attempts run out, and the view handles copying, status
 * display and closing through events.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Checks;
using Core;
using LicenseGuard;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Licensing;

namespace GalriNor.App.ViewModels;

public sealed class StandaloneLicenseDialogViewModel : ViewModelBase
{
    /// <summary>
    /// With the default 5-second delay, 24 attempts poll for roughly two minutes after activation
    /// before giving up.
    /// </summary>
    private const int DefaultAutoRefreshAttempts = 24;
    private static readonly TimeSpan DefaultAutoRefreshDelay = TimeSpan.FromSeconds(5);
    private readonly ILicenseClient _service;
    private readonly ILicenseCodeSender _urlLauncher;
    private readonly int _autoRefreshAttempts;
    private readonly TimeSpan _autoRefreshDelay;
    /// <summary>
    /// Each plan is looked up once per instance. The plan text properties and SelectedPlanInfo read
    /// these fields, so plan data stays fixed for the dialog's lifetime.
    /// </summary>
    private readonly SubscriptionPlan _monthlyPlan = SubscriptionPlanCatalog.GetPlan(StringTable.Dyh());
    private readonly SubscriptionPlan _quarterlyPlan = SubscriptionPlanCatalog.GetPlan(StringTable.DyN());
    private readonly SubscriptionPlan _semiAnnualPlan = SubscriptionPlanCatalog.GetPlan(StringTable.Dyn());
    private readonly SubscriptionPlan _yearlyPlan = SubscriptionPlanCatalog.GetPlan(StringTable.DyR());
    private readonly string _requestCode;
    private readonly string _hardwareIdHash;
    private readonly string _backendBaseUrl;
    private readonly string _devicePlatform;
    private string _email = string.Empty;
    private string _organization = string.Empty;
    private string _subscription = SubscriptionPlanCatalog.DefaultPlan.Label;
    private string _statusText = StringTable.Eqx();
    private string _statusLabel = StringTable.EqY();
    private string _selectedPlanLabel = SubscriptionPlanCatalog.DefaultPlan.Label;
    private string _recurringNotice = SubscriptionPlanCatalog.DefaultPlan.BillingNotice;
    private bool _isBusy;
    /// <summary>
    /// Only this flag starts true, in line with the default-plan labels above. The constructor's
    /// SelectPlan then resets all four flags from the cached plan.
    /// </summary>
    private bool _isMonthlyPlan = true;
    private bool _isQuarterlyPlan;
    private bool _isSemiAnnualPlan;
    private bool _isYearlyPlan;

    public const string PaymentSafetyMessage = "For your security, payments are only processed from inside the official SeltaNo app or website. We do not send random payment links through SMS or Messenger.";

    public event Action<string>? RequestCopy;
    public event Action? RequestShowStatus;
    public event Action? RequestClose;

    public StandaloneLicenseDialogViewModel(
        ILicenseClient? service = null,
        ILicenseCodeSender? urlLauncher = null,
        int? autoRefreshAttempts = null,
        TimeSpan? autoRefreshDelay = null)
    {
        // With no injected client, a LicenseService is built with six null arguments.
        _service = service ?? new LicenseService(null, null, null, null, null, null);
        _urlLauncher = urlLauncher ?? new ShellOpener();
        // Clamps to at least one polling attempt, so 0 or -3 both become 1 and the loop in
        // AutoRefreshAfterCheckoutAsync always runs once.
        _autoRefreshAttempts = Math.Max(1, autoRefreshAttempts ?? DefaultAutoRefreshAttempts);
        _autoRefreshDelay = autoRefreshDelay ?? DefaultAutoRefreshDelay;
        // These service values are read once and held in fields that the read-only properties
        // return.
        _requestCode = _service.RequestCode;
        _hardwareIdHash = _service.DeviceIdHash;
        _backendBaseUrl = _service.BackendBaseUrl;
        _devicePlatform = PlatformInfo.DisplayName(_service.Platform);
        // The cached snapshot seeds the form. A null, empty or whitespace email or organization is
        // skipped, so the field keeps its empty default.
        var snapshot = _service.GetCachedLicense();
        if (!string.IsNullOrWhiteSpace(snapshot.Email))
        {
            _email = snapshot.Email!;
        }
        if (!string.IsNullOrWhiteSpace(snapshot.Organization))
        {
            _organization = snapshot.Organization!;
        }

        // updateSubscriptionText is false because the next line writes a fuller label with
        // paid-until date and status, which the bare plan label would only be replaced by.
        SelectPlan(SubscriptionPlanCatalog.NormalizePlanId(snapshot.Plan), updateSubscriptionText: false);
        Subscription = BuildSubscriptionLabel(snapshot.Plan, snapshot.PaidUntilUtc, snapshot.LicenseStatus);
        // Runs after SelectPlan so that UpdatePlanText inside it sees the flags for the cached
        // plan.
        ApplySnapshot(snapshot);

        // Copy, status, clear and close commands have no CanExecute, so they stay enabled while an
        // async operation holds IsBusy.
        CopyRequestCodeCommand = new RelayCommand(_ => Copy(RequestCode, StringTable.ERL()));
        CopyHardwareHashCommand = new RelayCommand(_ => Copy(HardwareIdHash, StringTable.ERl()));
        // The three async commands share !IsBusy as CanExecute. The IsBusy setter raises
        // CanExecuteChanged on them, so their buttons re-enable when RunAsync finishes.
        TestConnectionCommand = new AsyncRelayCommand(_ => TestConnectionAsync(), _ => !IsBusy);
        RestoreLicenseCommand = new AsyncRelayCommand(_ => RestoreAsync(), _ => !IsBusy);
        SubscribeCommand = new AsyncRelayCommand(_ => SubscribeAsync(), _ => !IsBusy);
        StatusCommand = new RelayCommand(_ => RequestShowStatus?.Invoke());
        ClearCommand = new RelayCommand(_ => ClearLocalLicense());
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke());
    }

    public System.Windows.Input.ICommand CopyRequestCodeCommand { get; }
    public System.Windows.Input.ICommand CopyHardwareHashCommand { get; }
    public System.Windows.Input.ICommand TestConnectionCommand { get; }
    public System.Windows.Input.ICommand RestoreLicenseCommand { get; }
    public System.Windows.Input.ICommand SubscribeCommand { get; }
    public System.Windows.Input.ICommand StatusCommand { get; }
    public System.Windows.Input.ICommand ClearCommand { get; }
    public System.Windows.Input.ICommand CloseCommand { get; }
    public string RequestCode => _requestCode;
    public string HardwareIdHash => _hardwareIdHash;
    public string BackendBaseUrl => _backendBaseUrl;
    public string DevicePlatform => _devicePlatform;

    public string Subscription
    {
        get => _subscription;
        private set => SetProperty(ref _subscription, value);
    }

    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    public string Organization
    {
        get => _organization;
        set => SetProperty(ref _organization, value);
    }

    public string StatusLabel
    {
        get => _statusLabel;
        private set => SetProperty(ref _statusLabel, value);
    }

    public string SelectedPlanLabel
    {
        get => _selectedPlanLabel;
        private set => SetProperty(ref _selectedPlanLabel, value);
    }

    public string RecurringNotice
    {
        get => _recurringNotice;
        private set => SetProperty(ref _recurringNotice, value);
    }

    public string SafetyText => StringTable.Eqy();
    /// <summary>
    /// The service platform is compared case-insensitively with one table string to choose between
    /// two restore notices.
    /// </summary>
    public string RestoreLimitNotice => string.Equals(_service.Platform, StringTable.aQp(), StringComparison.OrdinalIgnoreCase)
        ? StringTable.Eqz()
        : StringTable.EqZ();

    public string MonthlyPlanText => _monthlyPlan.Label;
    public string MonthlyPlanPrice => _monthlyPlan.PriceText;
    /// <summary>
    /// Each plan note is the duration text and the description joined by the same separator string.
    /// </summary>
    public string MonthlyPlanNote => _monthlyPlan.DurationText + StringTable.aRG() + _monthlyPlan.Description;
    public string QuarterlyPlanText => _quarterlyPlan.Label;
    public string QuarterlyPlanPrice => _quarterlyPlan.PriceText;
    public string QuarterlyPlanNote => _quarterlyPlan.DurationText + StringTable.aRG() + _quarterlyPlan.Description;
    public string QuarterlyPlanBadge => _quarterlyPlan.SavingsBadgeText;
    public string QuarterlyPlanSavings => _quarterlyPlan.SavingsNoteText;
    public string SemiAnnualPlanText => _semiAnnualPlan.Label;
    public string SemiAnnualPlanPrice => _semiAnnualPlan.PriceText;
    public string SemiAnnualPlanNote => _semiAnnualPlan.DurationText + StringTable.aRG() + _semiAnnualPlan.Description;
    public string SemiAnnualPlanBadge => _semiAnnualPlan.SavingsBadgeText;
    public string SemiAnnualPlanSavings => _semiAnnualPlan.SavingsNoteText;
    public string YearlyPlanText => _yearlyPlan.Label;
    public string YearlyPlanPrice => _yearlyPlan.PriceText;
    public string YearlyPlanNote => _yearlyPlan.DurationText + StringTable.aRG() + _yearlyPlan.Description;
    public string YearlyPlanBadge => _yearlyPlan.SavingsBadgeText;
    public string YearlyPlanSavings => _yearlyPlan.SavingsNoteText;

    /// <summary>
    /// Setting this true routes through SelectPlan, which clears the other three flags. Setting it
    /// false changes only this field, and if all four end up false, SelectedPlanInfo falls back to
    /// the monthly plan.
    /// </summary>
    public bool IsMonthlyPlan
    {
        get => _isMonthlyPlan;
        set
        {
            // SetProperty reports true only on an actual change, so re-checking the plan already
            // selected does not rewrite Subscription.
            if (SetProperty(ref _isMonthlyPlan, value) && value)
            {
                SelectPlan(StringTable.Dyh(), updateSubscriptionText: true);
            }
        }
    }

    public bool IsQuarterlyPlan
    {
        get => _isQuarterlyPlan;
        set
        {
            if (SetProperty(ref _isQuarterlyPlan, value) && value)
            {
                SelectPlan(StringTable.DyN(), updateSubscriptionText: true);
            }
        }
    }

    public bool IsSemiAnnualPlan
    {
        get => _isSemiAnnualPlan;
        set
        {
            if (SetProperty(ref _isSemiAnnualPlan, value) && value)
            {
                SelectPlan(StringTable.Dyn(), updateSubscriptionText: true);
            }
        }
    }

    public bool IsYearlyPlan
    {
        get => _isYearlyPlan;
        set
        {
            if (SetProperty(ref _isYearlyPlan, value) && value)
            {
                SelectPlan(StringTable.DyR(), updateSubscriptionText: true);
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Only a real transition raises CanExecuteChanged; setting true while already true
            // notifies nothing.
            if (SetProperty(ref _isBusy, value))
            {
                (TestConnectionCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (RestoreLicenseCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (SubscribeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public string SelectedPlan => SelectedPlanInfo.PlanId;
    public int SelectedPlanDurationMonths => SelectedPlanInfo.DurationMonths;
    public int SelectedPlanDurationDays => SelectedPlanInfo.DurationDays;

    /// <summary>
    /// Flags are checked yearly first, then semi-annual, then quarterly, with monthly as the
    /// default, so a plan is always returned even when no flag is set.
    /// </summary>
    private SubscriptionPlan SelectedPlanInfo
        => IsYearlyPlan ? _yearlyPlan
        : IsSemiAnnualPlan ? _semiAnnualPlan
        : IsQuarterlyPlan ? _quarterlyPlan
        : _monthlyPlan;

    /// <summary>
    /// ConfigureAwait(true) resumes on the captured context, so bound properties such as StatusText
    /// are set back on the UI thread.
    /// </summary>
    private async Task TestConnectionAsync() => await RunAsync(async () =>
    {
        StatusText = StringTable.FOZ();
        // With CancellationToken.None the dialog never cancels this call; only an
        // OperationCanceledException thrown by the service reaches RunAsync's cancellation branch.
        var ok = await _service.CheckActivationAsync(CancellationToken.None).ConfigureAwait(true);
        StatusText = ok ? StringTable.FoA() : StringTable.FOz();
    }).ConfigureAwait(true);

    private async Task RestoreAsync() => await RunAsync(async () =>
    {
        StatusText = StringTable.FOY();
        // The email is trimmed but not format-checked here, unlike in SubscribeAsync.
        var snapshot = await _service.RefreshLicenseAsync(Email.Trim(), CancellationToken.None).ConfigureAwait(true);
        Subscription = BuildSubscriptionLabel(snapshot.Plan, snapshot.PaidUntilUtc, snapshot.LicenseStatus);
        ApplySnapshot(snapshot);
        // StatusText shows the summary only once refresh and apply succeed. If anything throws,
        // RunAsync puts the exception message there instead.
        StatusText = snapshot.Summary;
    }).ConfigureAwait(true);

    /// <summary>
    /// Runs synchronously and outside RunAsync. Subscription falls back to the bare label of the
    /// currently selected plan, without date or status.
    /// </summary>
    private void ClearLocalLicense()
    {
        _service.ClearCachedLicense();
        Subscription = SelectedPlanInfo.Label;
        StatusLabel = StringTable.EqY();
        StatusText = StringTable.ERA();
    }

    private async Task SubscribeAsync()
    {
        // Both checks run before RunAsync, so invalid input only sets a message and never toggles
        // IsBusy.
        if (!IsValidEmail(Email))
        {
            StatusText = StringTable.FoB();
            return;
        }
        if (string.IsNullOrWhiteSpace(Organization))
        {
            StatusText = StringTable.Fob();
            return;
        }

        await RunAsync(SubscribeCoreAsync).ConfigureAwait(true);
    }

    private async Task SubscribeCoreAsync()
    {
        StatusText = StringTable.FOy();
        // The paid-until date is captured before activation so that polling can tell a new payment
        // from the existing one (see IsSubscriptionActive).
        var previousPaidUntil = _service.GetCachedLicense().PaidUntilUtc;
        var record = await _service.ActivateAsync(Email.Trim(), SelectedPlan, Organization.Trim(), CancellationToken.None).ConfigureAwait(true);
        Subscription = BuildSubscriptionLabel(record.Plan, record.PaidUntilUtc, record.LicenseStatus);
        StatusLabel = BuildStatusLabel(record.LicenseStatus, record.PaidUntilUtc);
        // The checkout URL is preferred; the manage URL is used only when the checkout URL is
        // null. An empty checkout URL is still chosen and then fails the whitespace check below.
        var checkoutUrl = record.LastCheckoutUrl ?? record.LastManageUrl;
        if (!string.IsNullOrWhiteSpace(checkoutUrl))
        {
            // The sender receives the URL before polling starts. Polling runs in both branches, so
            // a record without any URL is still refreshed. IsBusy stays true for the whole polling
            // period.
            await _urlLauncher.SendAsync(checkoutUrl!).ConfigureAwait(true);
            await AutoRefreshAfterCheckoutAsync(previousPaidUntil).ConfigureAwait(true);
        }
        else
        {
            await AutoRefreshAfterCheckoutAsync(previousPaidUntil).ConfigureAwait(true);
        }
    }

    // Status label pro UI: odvozen z backend stavu licence + PaidUntil.
    private static string BuildStatusLabel(string? status, System.DateTimeOffset? paidUntil)
    {
        // Status values are matched case-insensitively against table strings, so a null status
        // matches none of them. One status gives a different label depending on whether paidUntil
        // has a value, three statuses share one label, and anything else gets the dialog's initial
        // label.
        if (string.Equals(status, StringTable.aRJ(), StringComparison.OrdinalIgnoreCase)) return StringTable.ERb();
        if (string.Equals(status, StringTable.ERC(), StringComparison.OrdinalIgnoreCase))
        {
            return paidUntil.HasValue ? StringTable.ERD() : StringTable.ERc();
        }
        if (string.Equals(status, StringTable.ERd(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, StringTable.ERE(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, StringTable.ERe(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.ERF();
        }
        return StringTable.EqY();
    }

    /// <summary>
    /// Reads the Summary text rather than the status. Checks run in order and the first substring
    /// that matches wins; only when none match does it defer to BuildStatusLabel. A null summary is
    /// treated as empty.
    /// </summary>
    private static string BuildSnapshotStatusLabel(StandaloneLicenseSnapshot snapshot)
    {
        var summary = snapshot.Summary ?? string.Empty;
        if (summary.Contains(StringTable.ERf(), StringComparison.OrdinalIgnoreCase)
            || summary.Contains(StringTable.ERG(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.ERg();
        }

        if (summary.Contains(StringTable.GetString16691(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.ERH();
        }

        if (summary.Contains(StringTable.ERh(), StringComparison.OrdinalIgnoreCase)
            || summary.Contains(StringTable.cqR(), StringComparison.OrdinalIgnoreCase))
        {
            if (!snapshot.PaidUntilUtc.HasValue)
            {
                return StringTable.ERI();
            }

            // The paid-until date is converted to local time and formatted with the current
            // culture's default format.
            return StringTable.ERi() + snapshot.PaidUntilUtc.Value.ToLocalTime().ToString();
        }

        if (summary.Contains(StringTable.ERJ(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.ERj();
        }

        if (summary.Contains(StringTable.ERK(), StringComparison.OrdinalIgnoreCase))
        {
            // Returns the same table string it matched on.
            return StringTable.ERK();
        }

        return BuildStatusLabel(snapshot.LicenseStatus, snapshot.PaidUntilUtc);
    }

    private void ApplySnapshot(StandaloneLicenseSnapshot snapshot)
    {
        // An active snapshot short-circuits to the same label that BuildStatusLabel gives its
        // first status, skipping the summary parsing.
        StatusLabel = snapshot.IsActive ? StringTable.ERb() : BuildSnapshotStatusLabel(snapshot);
        UpdatePlanText();
    }

    private void UpdatePlanText()
    {
        var plan = SelectedPlanInfo;
        // Label, price and duration are joined with the same separator string between each pair.
        SelectedPlanLabel = plan.Label + StringTable.bEL() + plan.PriceText + StringTable.bEL() + plan.DurationText;
        RecurringNotice = plan.BillingNotice;
    }

    /// <summary>
    /// Normalizes first, then compares against the four plan ids. If the normalized value equals
    /// none of them, all flags become false and SelectedPlanInfo falls back to the monthly plan.
    /// </summary>
    private void SelectPlan(string? plan, bool updateSubscriptionText = true)
    {
        var normalized = SubscriptionPlanCatalog.NormalizePlanId(plan);
        var monthly = normalized == StringTable.Dyh();
        var quarterly = normalized == StringTable.DyN();
        var semiAnnual = normalized == StringTable.Dyn();
        var yearly = normalized == StringTable.DyR();

        // Writes the backing fields directly, because the public setters would call SelectPlan
        // again. A change notification is raised only for flags that actually flip.
        if (_isMonthlyPlan != monthly) { _isMonthlyPlan = monthly; OnPropertyChanged(nameof(IsMonthlyPlan)); }
        if (_isQuarterlyPlan != quarterly) { _isQuarterlyPlan = quarterly; OnPropertyChanged(nameof(IsQuarterlyPlan)); }
        if (_isSemiAnnualPlan != semiAnnual) { _isSemiAnnualPlan = semiAnnual; OnPropertyChanged(nameof(IsSemiAnnualPlan)); }
        if (_isYearlyPlan != yearly) { _isYearlyPlan = yearly; OnPropertyChanged(nameof(IsYearlyPlan)); }

        if (updateSubscriptionText)
        {
            Subscription = SelectedPlanInfo.Label;
        }

        UpdatePlanText();
    }

    /// <summary>
    /// With a paid-until date the result is label, separator, local date, then status suffix.
    /// Without one it is label plus suffix. A blank status gives no suffix, so a plan with neither
    /// yields just its catalog label.
    /// </summary>
    private static string BuildSubscriptionLabel(string? plan, System.DateTimeOffset? paidUntil, string? licenseStatus)
    {
        var label = SubscriptionPlanCatalog.GetPlan(plan).Label;
        var statusSuffix = string.IsNullOrWhiteSpace(licenseStatus)
            ? string.Empty
            : StringTable.bKD() + licenseStatus + StringTable.Bbb();

        if (!paidUntil.HasValue)
        {
            return label + statusSuffix;
        }

        return label + StringTable.ERB() + paidUntil.Value.ToLocalTime().ToString() + statusSuffix;
    }

    /// <summary>
    /// True only when the new date exists and either no earlier date was recorded or it moved
    /// later. For example, previous plus 30 days gives true, while equal dates or a missing new
    /// date give false.
    /// </summary>
    private static bool IsSubscriptionActive(System.DateTimeOffset? paidUntil, System.DateTimeOffset? previousPaidUntil)
        => paidUntil.HasValue && (!previousPaidUntil.HasValue || paidUntil.Value > previousPaidUntil.Value);

    /// <summary>
    /// Each attempt waits before checking, so the first check comes one delay after checkout. Each
    /// snapshot updates Subscription and StatusLabel, even when it does not end the loop.
    /// </summary>
    private async Task AutoRefreshAfterCheckoutAsync(System.DateTimeOffset? previousPaidUntil)
    {
        StatusText = StringTable.FoC();

        for (var attempt = 1; attempt <= _autoRefreshAttempts; attempt += 1)
        {
            await Task.Delay(_autoRefreshDelay).ConfigureAwait(true);

            try
            {
                var refreshed = await _service.GetLicenseSnapshotAsync(CancellationToken.None).ConfigureAwait(true);
                Subscription = BuildSubscriptionLabel(refreshed.Plan, refreshed.PaidUntilUtc, refreshed.LicenseStatus);
                ApplySnapshot(refreshed);

                // Requires both an active snapshot and an advanced paid-until date, so an
                // already-active license that was not extended keeps polling.
                if (refreshed.IsActive && IsSubscriptionActive(refreshed.PaidUntilUtc, previousPaidUntil))
                {
                    StatusText = StringTable.Foc();
                    // The close request is raised while still inside RunAsync, so IsBusy resets
                    // only after the view has been asked to close.
                    RequestClose?.Invoke();
                    return;
                }

                if (refreshed.IsActive)
                {
                    // Progress text is built as prefix, attempt, separator, total and closing
                    // string; for example, attempt 3 with the default setting shows 3 and 24.
                    StatusText = $"{StringTable.FoD()}{attempt}{StringTable.BBL()}{_autoRefreshAttempts}{StringTable.Bbb()}";
                    continue;
                }
            }
            catch (System.Exception ex) when (ex is not System.OperationCanceledException)
            {
                StatusText = $"{ex.Message}{StringTable.Fod()}{attempt}{StringTable.BBL()}{_autoRefreshAttempts}{StringTable.Bbb()}";
                continue;
            }

            // Reached only when the refreshed snapshot is inactive.
            StatusText = $"{StringTable.FoE()}{attempt}{StringTable.BBL()}{_autoRefreshAttempts}{StringTable.Bbb()}";
        }

        // Set after every attempt is used up without a later paid-until date; the dialog stays
        // open.
        StatusText = StringTable.Foe();
    }

    /// <summary>
    /// Acts as a re-entrancy guard: a call made while busy returns at once, without running the
    /// action or changing the status.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            await action().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            StatusText = StringTable.Foa();
        }
        catch (Exception ex)
        {
            // Any other exception's message replaces the status, and the exception does not
            // propagate beyond RunAsync.
            StatusText = ex.Message;
        }
        finally
        {
            // The finally block clears IsBusy after success, cancellation or error alike, which
            // re-enables the async commands.
            IsBusy = false;
        }
    }

    /// <summary>
    /// A blank value raises no RequestCopy and shows a separate message. Otherwise the view
    /// receives the value to copy and the given confirmation text is shown.
    /// </summary>
    private void Copy(string value, string copiedText)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            StatusText = StringTable.ERa();
            return;
        }

        RequestCopy?.Invoke(value);
        StatusText = copiedText;
    }

    private static bool IsValidEmail(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        // The pattern comes from the string table and is matched culture-invariantly against the
        // trimmed text, so surrounding whitespace alone does not fail validation.
        return Regex.IsMatch(text, StringTable.ERk(), RegexOptions.CultureInvariant);
    }
}
