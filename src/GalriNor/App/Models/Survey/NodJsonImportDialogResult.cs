namespace GalriNor.App.Models.Survey;

/// <summary>
/// Результат выбора JSON-выгрузки NOD.
/// </summary>
/// <param name="JsonFilePath">JSON-файл с данными участка.</param>
/// <param name="ApplyLayerMapping">Признак применения сопоставления слоев.</param>
public sealed record NodJsonImportDialogResult(
    string JsonFilePath,
    bool ApplyLayerMapping);
