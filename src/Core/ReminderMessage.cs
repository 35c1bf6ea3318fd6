namespace Core;

/// <summary>
/// 啟動授權提醒彈窗的內容。
/// </summary>
public sealed record ReminderMessage(
    string Title,
    string Message,
    string PrimaryButtonText,
    string SecondaryButtonText,
    int DaysRemaining,
    LicenseErrorKind Severity);
