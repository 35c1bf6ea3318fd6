namespace Boundary;

/// <summary>
/// One preflight message with its severity: errors block the export, warnings and notes are
/// reported only.
/// </summary>
public sealed record ValidationIssue(string Severity, string Message)
{
    public const string ErrorSeverity = "Error";
    public const string WarningSeverity = "Warning";
    public const string InfoSeverity = "Info";

    public bool IsError => Severity == ErrorSeverity;

    public static ValidationIssue Error(string message) => new(ErrorSeverity, message);

    public static ValidationIssue Warning(string message) => new(WarningSeverity, message);

    public static ValidationIssue Info(string message) => new(InfoSeverity, message);

    // The preflight checks call the three levels by these names.

    public static ValidationIssue A(string message) => Error(message);

    public static ValidationIssue a(string message) => Warning(message);

    public static ValidationIssue B(string message) => Info(message);
}

/// <summary>
/// The messages of one preflight run, in the order the checks produced them.
/// </summary>
public sealed class ValidationReport(IReadOnlyList<ValidationIssue> messages)
{
    public IReadOnlyList<ValidationIssue> Messages { get; } = messages;

    public bool HasBlockingErrors => Messages.Any(static issue => issue.IsError);
}
