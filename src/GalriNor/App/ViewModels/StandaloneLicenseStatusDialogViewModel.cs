/*
 * Shows a read-only summary of the standalone licence and lets the user refresh it, copy the
 * device hash, open the licence form or close the dialog. The constructor fills every bound
 * property at once from LicenseService.EvaluateLicense. A later refresh refills them from
 * RefreshLicenseAsync. Both paths go through Apply, which turns one snapshot into display strings,
 * including a multi-line diagnostics block. Clipboard access, opening the licence form and closing
 * are left to the host, which subscribes to the Request events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Checks;
using Core;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Licensing;

namespace GalriNor.App.ViewModels
{
    /// <summary>
    /// ViewModel owning the read-only licence status dialog. The dialog exposes licence type,
    /// device hash, expiry, lease state, diagnostics, and a Refresh action. Licence activation
    /// lives in a separate Buy / License form.
    /// </summary>
    public sealed class StandaloneLicenseStatusDialogViewModel : ViewModelBase
    {
        private readonly LicenseService licenseService;

        /// <summary>
        /// Apply in the constructor overwrites all ten of these start values, so they show only if
        /// EvaluateLicense throws before Apply runs.
        /// </summary>
        private string summary = StringTable.ERM();
        private string licenseType = StringTable.ERm();
        private string activated = StringTable.cGi();
        private string expires = StringTable.cGi();
        private string lastHandshake = StringTable.cGi();
        private string leaseExpires = StringTable.cGi();
        private string leaseRemaining = StringTable.cGi();
        private string hardwareIdHash = string.Empty;
        private string email = StringTable.cGi();
        private string diagnostics = StringTable.ERN();

        public StandaloneLicenseStatusDialogViewModel(LicenseService? licenseService = null)
        {
            // With no service injected, one is built with all six constructor arguments passed as
            // null. The field must be set before Apply, because Apply calls back into it for
            // diagnostics.
            this.licenseService = licenseService ?? new LicenseService(null, null, null, null, null, null);
            CopyHardwareHashCommand = new RelayCommand(OnCopyHardwareHash);
            RefreshCommand = new AsyncRelayCommand(OnRefreshAsync);
            OpenLicenseFormCommand = new RelayCommand(OnOpenLicenseForm);
            CloseCommand = new RelayCommand(OnClose);
            // Runs synchronously, so the dialog opens with current licence data instead of the
            // field start values.
            Apply(this.licenseService.EvaluateLicense());
        }

        /// <summary>Raised so the host can place text on the OS clipboard.</summary>
        public event Action<string>? RequestCopy;

        /// <summary>Fired when the user asks to open the Buy / License form from this status dialog.</summary>
        public event Action? RequestOpenLicenseForm;

        /// <summary>Fired when the user asks to close the dialog without opening another window.</summary>
        public event Action? RequestClose;

        public ICommand CopyHardwareHashCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand OpenLicenseFormCommand { get; }
        public ICommand CloseCommand { get; }

        /// <summary>
        /// Setters are private, so only Apply and RefreshAsync change what the view shows.
        /// </summary>
        public string Summary { get => summary; private set => SetProperty(ref summary, value); }
        public string LicenseType { get => licenseType; private set => SetProperty(ref licenseType, value); }
        public string Activated { get => activated; private set => SetProperty(ref activated, value); }
        public string Expires { get => expires; private set => SetProperty(ref expires, value); }
        public string LastHandshake { get => lastHandshake; private set => SetProperty(ref lastHandshake, value); }
        public string LeaseExpires { get => leaseExpires; private set => SetProperty(ref leaseExpires, value); }
        public string LeaseRemaining { get => leaseRemaining; private set => SetProperty(ref leaseRemaining, value); }
        public string HardwareIdHash { get => hardwareIdHash; private set => SetProperty(ref hardwareIdHash, value); }
        public string Email { get => email; private set => SetProperty(ref email, value); }
        public string Diagnostics { get => diagnostics; private set => SetProperty(ref diagnostics, value); }

        public async Task RefreshAsync()
        {
            // Set before the await, so the view shows the FoF text while the refresh is pending.
            Summary = StringTable.FoF();
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so Apply sets the bound
                // properties there. The refresh cannot be cancelled, because
                // CancellationToken.None is passed.
                var snapshot = await licenseService.RefreshLicenseAsync(CancellationToken.None).ConfigureAwait(true);
                Apply(snapshot);
            }
            catch (Exception ex)
            {
                // On failure only Summary changes, to the Fof text followed by the exception
                // message. All other fields keep their last values.
                Summary = $"{StringTable.Fof()}{ex.Message}";
            }
        }

        private void Apply(StandaloneLicenseSnapshot snapshot)
        {
            Summary = snapshot.Summary;
            // Diagnostics are asked for from the service with the same snapshot, so the block
            // matches the fields set below.
            Diagnostics = FormatDiagnostics(licenseService.GetDiagnostics(snapshot));
            LicenseType = snapshot.LicenseType;
            Activated = FormatTime(snapshot.ActivatedAtUtc);
            // A perpetual licence shows the ERn text and ignores PaidUntilUtc.
            Expires = snapshot.IsPerpetual ? StringTable.ERn() : FormatTime(snapshot.PaidUntilUtc);
            LastHandshake = FormatTime(snapshot.LastValidatedAtUtc);
            LeaseExpires = FormatTime(snapshot.LeaseExpiresAtUtc);
            LeaseRemaining = formatRemaining(snapshot.LeaseExpiresAtUtc);
            HardwareIdHash = snapshot.DeviceIdHash;
            // A null, empty or whitespace email is shown as the cGi text.
            Email = string.IsNullOrWhiteSpace(snapshot.Email) ? StringTable.cGi() : snapshot.Email;
        }

        private static string FormatTime(DateTimeOffset? value)
        {
            if (!value.HasValue)
            {
                return StringTable.cGi();
            }

            // Converts to the machine's local time zone. The default ToString uses the current
            // culture's date format before the ERo suffix is added.
            var local = value.Value.ToLocalTime();
            return local.ToString() + StringTable.ERo();
        }

        /// <summary>
        /// Computed once per Apply against the current clock. It does not count down while the
        /// dialog stays open.
        /// </summary>
        private static string formatRemaining(DateTimeOffset? expiry)
        {
            if (!expiry.HasValue)
            {
                return StringTable.cGi();
            }

            var remaining = expiry.Value - DateTimeOffset.UtcNow;
            // Clamps to zero, so an expired lease reads as 0 hours and 0 minutes instead of a
            // negative value.
            if (remaining < TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
            }

            // For one day or more, it shows whole days and leftover hours: 2 days 5 h 30 min gives
            // "2", ERp, "5", ERQ. Below one day, it shows whole hours and minutes: 3 h 45 min
            // gives "3", ERP, "45", bKh.
            return remaining.TotalDays >= 1
                ? $"{(int)remaining.TotalDays}{StringTable.ERp()}{remaining.Hours.ToString()}{StringTable.ERQ()}"
                : $"{(int)remaining.TotalHours}{StringTable.ERP()}{remaining.Minutes.ToString()}{StringTable.bKh()}";
        }

        /// <summary>
        /// Builds fifteen labelled lines joined by Environment.NewLine. Each label is a StringTable
        /// text followed by its value.
        /// </summary>
        private static string FormatDiagnostics(StandaloneLicenseDiagnostics diagnostics)
        {
            // A null grace-day count is shown as the cGi text instead of an empty value.
            var graceDays = diagnostics.OfflineGraceRemainingDays?.ToString() ?? StringTable.cGi();
            var migrationSource = string.IsNullOrWhiteSpace(diagnostics.MigrationSourcePath) ? StringTable.cGi() : diagnostics.MigrationSourcePath;
            return string.Join(Environment.NewLine,
                StringTable.ERq() + PlatformInfo.DisplayName(diagnostics.Platform),
                StringTable.ERR() + diagnostics.StorePath,
                StringTable.ERr() + formatBool(diagnostics.ProtectedRecordExists),
                StringTable.ERS() + formatBool(diagnostics.ProtectedRecordReadable),
                StringTable.ERs() + formatBool(diagnostics.LegacyRecordExists),
                StringTable.ERT() + formatBool(diagnostics.LegacyRecordReadable),
                StringTable.ERt() + formatBool(diagnostics.MigrationAttempted),
                StringTable.ERU() + formatBool(diagnostics.MigrationSuccessful),
                StringTable.ERu() + migrationSource,
                StringTable.ERV() + formatUtc(diagnostics.PaidUntilUtc),
                StringTable.ERv() + formatUtc(diagnostics.LastValidatedAtUtc),
                StringTable.ERW() + graceDays,
                StringTable.ERw() + diagnostics.DeviceIdHashPrefix,
                StringTable.ERX() + diagnostics.ValidationResult,
                StringTable.ERx() + diagnostics.BlockingReason);
        }

        /// <summary>
        /// True maps to the buD text and false to the GetString16681 text.
        /// </summary>
        private static string formatBool(bool value) => value ? StringTable.buD() : StringTable.GetString16681();

        private static string formatUtc(DateTimeOffset? value)
        {
            if (!value.HasValue)
            {
                return StringTable.cGi();
            }

            // Unlike FormatTime, this keeps the value in UTC and adds no suffix.
            var utc = value.Value.ToUniversalTime();
            return utc.ToString();
        }

        /// <summary>
        /// Sends the hash currently shown. If no host has subscribed to RequestCopy, nothing
        /// happens.
        /// </summary>
        private void OnCopyHardwareHash(object? _) => RequestCopy?.Invoke(HardwareIdHash);

        /// <summary>
        /// Adapts RefreshAsync to the command signature. The command parameter is ignored.
        /// </summary>
        private Task OnRefreshAsync(object? _) => RefreshAsync();

        /// <summary>
        /// Only raises the event. Opening the form is left to the subscriber.
        /// </summary>
        private void OnOpenLicenseForm(object? _) => RequestOpenLicenseForm?.Invoke();

        private void OnClose(object? _) => RequestClose?.Invoke();
    }
}
