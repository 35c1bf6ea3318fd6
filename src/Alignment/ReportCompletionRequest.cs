/*
 * Describes a finished report for the completion dialog. EffectiveMessage substitutes a default
 * built from ReportName when Message is null or whitespace.
 */
using System.Collections.Generic;

namespace Alignment;

public sealed record ReportCompletionRequest(
    string ReportName,
    string FilePath,
    string? Message = null,
    IReadOnlyList<string>? AdditionalFilePaths = null,
    bool ShowCopyPathButton = false)
{
    public string EffectiveMessage => string.IsNullOrWhiteSpace(Message)
        ? $"{ReportName}が完了しました。"
        : Message;
}
