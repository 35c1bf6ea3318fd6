/*
 * Decides whether the application may close, then drives the shutdown. The check runs through the
 * delegates of a ShutdownContext in a fixed order: blocked exit, then the unsaved-changes prompt,
 * then one save per document. Only after the check passes does CheckAsync start a one-shot
 * watchdog thread, run cleanup, close the main window and call OnStart on the injected lifecycle
 * handler. The watchdog later calls that handler's OnResume, so the handler decides how the
 * process finally ends.
 */
using Localization;
using Platform;
using GalriNor.App;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;

namespace CloudSyncDialogs;

public sealed class ShutdownCoordinator : IPermissionHandler
{
    public static readonly TimeSpan DefaultWatchdogDelay = TimeSpan.FromSeconds(3);

    private readonly ILifecycleHandler _appExit;
    private readonly bool _allowForceExitFallback;
    private readonly TimeSpan _forceExitTimeout;
    /// <summary>
    /// The first ScheduleForceExitFallback call sets this to 1 and nothing here clears it, so each
    /// instance starts at most one watchdog thread.
    /// </summary>
    private int _forceExitScheduled;

    public ShutdownCoordinator(
        ILifecycleHandler appExit,
        bool allowForceExitFallback = true,
        TimeSpan? forceExitTimeout = null)
    {
        _appExit = appExit;
        _allowForceExitFallback = allowForceExitFallback;
        _forceExitTimeout = forceExitTimeout ?? DefaultWatchdogDelay;
    }

    public async Task<bool> CheckWithFallbackAsync(ShutdownContext context)
    {
        if (context.IsExitBlocked())
        {
            context.ReportStatus?.Invoke(FruiTexts.Get("workspace.document.noOperation"));
            return false;
        }

        // Only documents for which IsDirtyAfterOptionalSave(true) holds are counted and offered to
        // the prompt.
        var openDocuments = context.OpenDocuments.Where(document => document.IsDirtyAfterOptionalSave(true)).ToList();
        if (openDocuments.Count == 0)
        {
            return true;
        }

        context.ReportStatus?.Invoke(FruiTexts.Get("workspace.message.closeCheckingUnsavedChanges"));
        var choice = await context.ConfirmUnsavedChangesAsync(openDocuments.Count);
        if (choice == SaveChangesChoice.Cancel)
        {
            context.ReportStatus?.Invoke(FruiTexts.Get("workspace.document.noOperation"));
            return false;
        }

        if (choice == SaveChangesChoice.Discard)
        {
            return true;
        }

        // Any choice other than Cancel or Discard means save. Documents are saved in list order,
        // and the first failed save aborts the close while earlier saves stay done.
        foreach (var document in openDocuments)
        {
            var saveCompleted = await context.SaveDocumentAsync(document);
            if (!saveCompleted)
            {
                context.ReportStatus?.Invoke(FruiTexts.Get("workspace.document.noOperation"));
                return false;
            }
        }

        return true;
    }

    public async Task<bool> CheckAsync(ShutdownContext context)
    {
        var canClose = await CheckWithFallbackAsync(context);
        if (!canClose)
        {
            return false;
        }

        // The watchdog is armed before cleanup, so a cleanup that hangs or throws still ends in a
        // forced exit once the timeout passes.
        ScheduleForceExitFallback();

        try
        {
            await context.CleanupBeforeExitAsync();
        }
        catch (Exception)
        {
            // 清理失败不应阻断退出；强制退出兜底会接管最终结束流程。
        }

        context.ReportStatus?.Invoke(FruiTexts.Get("workspace.message.closed"));
        context.RequestCloseMainWindow?.Invoke();
        Reset();
        return true;
    }

    public void Reset()
    {
        _appExit.OnStart();
    }

    private void ScheduleForceExitFallback()
    {
        if (!_allowForceExitFallback)
        {
            return;
        }

        if (Interlocked.Exchange(ref _forceExitScheduled, 1) != 0)
        {
            return;
        }

        var appExit = _appExit;
        var timeout = _forceExitTimeout;
        // If OnResume throws, the catch falls back to Environment.Exit(0). As a background thread
        // it does not keep the process alive if the process ends first.
        var thread = new Thread(() =>
        {
            try
            {
                Thread.Sleep(timeout);
                appExit.OnResume();
            }
            catch
            {
                try
                {
                    Environment.Exit(0);
                }
                catch
                {
                }
            }
        })
        {
            IsBackground = true,
            Name = "SelriLioCadExitFallback",
            Priority = ThreadPriority.AboveNormal
        };

        thread.Start();
    }
}
