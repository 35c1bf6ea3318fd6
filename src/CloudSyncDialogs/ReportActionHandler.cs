/*
 * Carries out the completion dialog's actions on a report file, each returning a success or
 * failure result with a user message. One action opens the file through the file opener service.
 * Another checks that the file exists and then reveals it in the platform's file manager. A third
 * copies the file's absolute path to the owner window's clipboard.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Alignment;
using GalriNor.App.Services.Shell;
using GalriNor.App.Services.UI;
using Workflows;
using TiePoints;

namespace CloudSyncDialogs;

internal sealed class ReportActionHandler : IReportCompletionHandler
{
    private readonly Window? owner;
    private readonly IFileOpener fileOpener;

    public ReportActionHandler(Window? i)
    {
        this.owner = i;
        // The opener is captured once at construction, so later changes to
        // FileOpenerService.Current do not affect this handler.
        this.fileOpener = FileOpenerService.Current;
    }

    public async Task<ReportCompletionActionResult> HandleOpenAsync(string i)
    {
        // No path validation happens here; the opener's success flag and message are passed
        // through unchanged.
        FileOpenResult j = await this.fileOpener.OpenFileAsync(i);
        return j.Succeeded
            ? ReportCompletionActionResult.CreateSuccess(j.Message)
            : ReportCompletionActionResult.CreateFailure(j.Message);
    }

    public Task<ReportCompletionActionResult> HandleFolderAsync(string i)
    {
        // The work here is synchronous, so each result is wrapped with Task.FromResult.
        if (!TryResolveExistingFile(i, out string fullPath, out string message))
        {
            return Task.FromResult(ReportCompletionActionResult.CreateFailure(message));
        }

        try
        {
            // A null return from Process.Start counts as failure, and any exception from launching
            // becomes a failure that carries the exception's message.
            return Task.FromResult(
                Process.Start(CreateRevealStartInfo(fullPath)) == null
                    ? ReportCompletionActionResult.CreateFailure("フォルダーを開けませんでした。")
                    : ReportCompletionActionResult.CreateSuccess("出力先フォルダーを開きました。"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(
                ReportCompletionActionResult.CreateFailure($"出力先フォルダーを開けませんでした。{ex.Message}"));
        }
    }

    public async Task<ReportCompletionActionResult> HandleShowAsync(string i)
    {
        if (string.IsNullOrWhiteSpace(i))
        {
            return ReportCompletionActionResult.CreateFailure("コピーするファイルパスがありません。");
        }

        try
        {
            // The path is made absolute but, unlike the folder action, is not checked for
            // existence.
            string fullPath = Path.GetFullPath(i);
            TopLevel? topLevel = TopLevel.GetTopLevel(this.owner);
            // When no top-level window or clipboard can be found for the owner, the copy fails
            // with a message.
            if (topLevel?.Clipboard == null)
            {
                return ReportCompletionActionResult.CreateFailure("クリップボードを利用できません。");
            }

            await topLevel.Clipboard.SetTextAsync(fullPath);
            return ReportCompletionActionResult.CreateSuccess("ファイルパスをコピーしました。");
        }
        catch (Exception ex)
        {
            return ReportCompletionActionResult.CreateFailure($"ファイルパスをコピーできませんでした。{ex.Message}");
        }
    }

    /// <summary>
    /// Returns false with a user message for blank, malformed or missing paths. Only the listed
    /// path exceptions are caught; any other exception propagates.
    /// </summary>
    private static bool TryResolveExistingFile(string i, out string fullPath, out string message)
    {
        fullPath = string.Empty;
        message = string.Empty;
        if (string.IsNullOrWhiteSpace(i))
        {
            message = "開くファイルパスがありません。";
            return false;
        }

        try
        {
            fullPath = Path.GetFullPath(i);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            message = "開くファイルパスが不正です。";
            return false;
        }

        if (!File.Exists(fullPath))
        {
            message = "開くファイルが見つかりません。";
            return false;
        }

        return true;
    }

    private static ProcessStartInfo CreateRevealStartInfo(string fullPath)
    {
        // Windows and macOS select the file inside its folder. Elsewhere xdg-open opens the
        // containing folder, falling back to the Documents folder when no directory can be
        // derived.
        if (OperatingSystem.IsWindows())
        {
            return new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + fullPath + "\"",
                UseShellExecute = false
            };
        }

        if (OperatingSystem.IsMacOS())
        {
            // ArgumentList passes the path as one argument without manual quoting, whereas the
            // Windows branch builds a quoted Arguments string.
            return new ProcessStartInfo
            {
                FileName = "open",
                UseShellExecute = false,
                ArgumentList = { "-R", fullPath }
            };
        }

        string folder = Path.GetDirectoryName(fullPath) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return new ProcessStartInfo
        {
            FileName = "xdg-open",
            UseShellExecute = false,
            ArgumentList = { folder }
        };
    }
}
