/*
 * Reports whether a title OCR save succeeded, with a message and an optional JSON path.
 */
namespace GalriNor.App.Services.Survey;

public sealed record OneProcessWorkflowTitleOcrSaveResult(
    bool Success,
    string Message,
    string? TitleTechDescJsonPath)
{
    public static OneProcessWorkflowTitleOcrSaveResult CreateFailed(string Message)
    {
        // Failures never carry a path.
        return new OneProcessWorkflowTitleOcrSaveResult(
            Success: false,
            Message: Message,
            TitleTechDescJsonPath: null);
    }
}
