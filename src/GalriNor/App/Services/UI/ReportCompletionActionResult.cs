/*
 * Outcome of a report completion action: a success flag plus the message shown to the user, built
 * through the two factory methods.
 */
namespace GalriNor.App.Services.UI;

public sealed record ReportCompletionActionResult(
    bool Success,
    string Message)
{
    public static ReportCompletionActionResult CreateSuccess(string i)
    {
        return new ReportCompletionActionResult(Success: true, Message: i);
    }

    public static ReportCompletionActionResult CreateFailure(string i)
    {
        return new ReportCompletionActionResult(Success: false, Message: i);
    }
}
