/*
 * Shows a license reminder at most once per app run. It feeds the snapshot's paid-until time and
 * today's local date into BuildReminder. It shows any result through an injected callback and
 * opens renewal only on RenewalRequested.
 */
using System.Threading.Tasks;
using Checks;
using GalriNor.App.Models.Licensing;
using GalriNor.App.Services.Licensing;

namespace Core;

/// <summary>
/// 啟動授權提醒：每次啟動只檢查一次，依付費到期日決定是否顯示提醒，使用者選擇續購時開啟續購頁。
/// </summary>
public sealed class StartupReminder
{
    private readonly global::System.Func<global::System.Threading.Tasks.Task<StandaloneLicenseSnapshot>> getSnapshotAsync;
    private readonly global::System.Func<ReminderMessage, global::System.Threading.Tasks.Task<LicenseStartupReminderResult>> showReminderAsync;
    private readonly global::System.Func<global::System.Threading.Tasks.Task> openRenewalAsync;
    private readonly global::System.Func<global::System.DateTime> getLocalNow;
    private bool hasRun;

    public StartupReminder(
        LicenseService licenseService = null,
        global::System.Func<ReminderMessage, Task<LicenseStartupReminderResult>> showReminderAsync = null,
        global::System.Func<Task> openRenewalAsync = null,
        global::System.Func<global::System.DateTime> getLocalNow = null)
        : this(CreateSnapshotSource(licenseService), showReminderAsync, openRenewalAsync, getLocalNow)
    {
    }

    public StartupReminder(
        global::System.Func<global::System.Threading.Tasks.Task<StandaloneLicenseSnapshot>> getSnapshotAsync,
        global::System.Func<ReminderMessage, Task<LicenseStartupReminderResult>> showReminderAsync = null,
        global::System.Func<Task> openRenewalAsync = null,
        global::System.Func<global::System.DateTime> getLocalNow = null) {
        this.getSnapshotAsync = getSnapshotAsync;
        // Without a dialog callback the reminder resolves to Dismiss, so by default the renewal
        // action never runs.
        this.showReminderAsync = showReminderAsync ?? (_ => System.Threading.Tasks.Task.FromResult(LicenseStartupReminderResult.Dismiss));
        this.openRenewalAsync = openRenewalAsync ?? (() => System.Threading.Tasks.Task.CompletedTask);
        this.getLocalNow = getLocalNow ?? (() => global::System.DateTime.Now);
    }

    public bool HasShownReminderThisAppSession { get; private set; }

    private static global::System.Func<global::System.Threading.Tasks.Task<StandaloneLicenseSnapshot>> CreateSnapshotSource(LicenseService licenseService)
    {
        // Wraps the synchronous EvaluateLicense in a completed task; with no service given, it
        // builds one with all six constructor arguments null.
        LicenseService service = licenseService ?? new LicenseService(null, null, null, null, null, null);
        return () => System.Threading.Tasks.Task.FromResult(service.EvaluateLicense());
    }

    public async global::System.Threading.Tasks.Task RunStartupCheckAsync()
    {
        if (this.hasRun)
            return;
        // The flag is set before the first await, so a second call made while the first is still
        // pending returns at once.
        this.hasRun = true;

        global::System.Nullable<global::System.DateTimeOffset> paidUntilUtc = (
            await this.getSnapshotAsync().ConfigureAwait(true)).PaidUntilUtc;
        global::System.DateTime localNow = this.getLocalNow();
        ReminderMessage msg = StartupReminder.BuildReminder(paidUntilUtc, localNow.Date);
        if (msg == null)
            return;

        // Set before the dialog is awaited, so it is already true while the reminder is open,
        // whatever the user then picks.
        this.HasShownReminderThisAppSession = true;

        LicenseStartupReminderResult result = await this.showReminderAsync(msg).ConfigureAwait(true);
        if (result != LicenseStartupReminderResult.RenewalRequested)
            return;

        await this.openRenewalAsync().ConfigureAwait(true);
    }

    internal static ReminderMessage BuildReminder(global::System.DateTimeOffset? paidUntilUtc, global::System.DateTime localToday)
    {
        if (!paidUntilUtc.HasValue)
            return null;

        global::System.DateTimeOffset dateTimeOffset = paidUntilUtc.Value;
        // Gives whole days between the expiry's local calendar date and today; an expiry three
        // local days ahead gives 3, and one that was yesterday gives -1.
        int numOffset = (dateTimeOffset.ToLocalTime().Date - localToday.Date).Days;
        // More than five days left means no reminder; one to five days, zero, and negative values
        // each get their own title and severity.
        if (numOffset > 5)
            return null;
        if (numOffset > 0)
        {
            string message = $"{numOffset}類型與處置天數定義略有差異，以：項目 2.2 或 3.7 列出為準";
            return new ReminderMessage("開通即將屆滿", message, "前往續購頁", "前往授權管理", numOffset, LicenseErrorKind.First);
        }
        else
        {
            if (numOffset == 0)
                return new ReminderMessage("開通今天到期", "請關歸閉點續購、管軟方案資料或張貼代，以連新貼「工程位置測量資料成果處理軟體【服務版】授權碼」授權檔（.al）。", "前往續購頁", "前往授權管理", numOffset, LicenseErrorKind.FirstAlt);
            // The expired message carries no secondary button text.
            return new ReminderMessage("開通已到期", "請關歸閉點續購、管軟方案資料或張貼代，以連新貼「工程位置測量資料成果處理軟體【服務版】授權碼」授權檔（.al）。", "續購／匯入授權", null, numOffset, LicenseErrorKind.Second);
        }
    }
}
