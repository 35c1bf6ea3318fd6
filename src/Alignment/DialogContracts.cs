/*
 * Declares the dialog and report-completion contracts and the selector enums in the Alignment
 * namespace. The interfaces only name async operations, so all behaviour lives in whatever
 * implements them.
 */
using GalriNor.App.Services.UI;

namespace Alignment;

public interface IDialogService
{
    Task ShowMessageAsync(string title, string message);
    Task ShowWarningAsync(string title, string message);
    Task ShowErrorAsync(string title, string message);
    /// <summary>
    /// Returns the MessageDialogResult for the DialogChoice set the caller passes in.
    /// </summary>
    Task<MessageDialogResult> ShowChoiceAsync(string title, string message, DialogChoice choice);
}

public interface IReportCompletionHandler
{
    Task<ReportCompletionActionResult> HandleOpenAsync(string path);
    Task<ReportCompletionActionResult> HandleFolderAsync(string path);
    Task<ReportCompletionActionResult> HandleShowAsync(string path);
}

internal enum ApmAlignmentMethod
{
    First,
    FirstAlt,
    Second,
    SecondAlt
}

internal enum ApmObjectSelectionKind
{
    First,
    FirstAlt,
    Second,
    SecondAlt,
    Third
}

public enum DialogChoice
{
    First,
    FirstAlt,
    Second
}

internal enum ApmAlignmentTarget
{
    First,
    FirstAlt
}
