using System.Collections.Generic;

namespace GalriNor.App.Models.Survey;

/// <summary>
/// Результат выгрузки текстового описания земельных участков.
/// </summary>
public sealed record NarrativeTechnicalDescriptionExportResult(
    bool Success,
    string Message,
    string? OutputPath = null,
    int ParcelCount = 0,
    IReadOnlyList<string>? AdapterMessages = null)
{
    /// <summary>
    /// Создает отрицательный результат с сообщением.
    /// </summary>
    public static NarrativeTechnicalDescriptionExportResult CreateFailure(string message) =>
        new(false, message);
}
