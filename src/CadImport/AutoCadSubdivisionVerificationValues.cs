namespace GalriNor.Core.Models;

/// <summary>
/// Severity of a subdivision verification finding.
/// </summary>
public static class VerificationSeverityValues
{
    public const string Ok = "OK";
    public const string Warning = "Warning";
    public const string Error = "Error";
}

/// <summary>
/// Category of a subdivision verification finding.
/// </summary>
public static class VerificationCategoryValues
{
    public const string AutoCadLineCompare = nameof(AutoCadLineCompare);
    public const string LotCheck = nameof(LotCheck);
    public const string Drawing = nameof(Drawing);
}

/// <summary>
/// Where the compared line data came from.
/// </summary>
public static class DrawingSourceValues
{
    public const string Manual = "Manual";
    public const string AutoCad = "AutoCAD";
    public const string Autocad = AutoCad;
    public const string Generated = "Generated";
}

/// <summary>
/// Read status of a report source file, as the report file reader sets it.
/// </summary>
public static class ReadStatusValues
{
    public static string Read => Localization.StringTable.BDO();
}

/// <summary>
/// File types of report source files: the extension with its leading dot. AutoCAD subdivision
/// records come as XML exports.
/// </summary>
public static class FileTypeValues
{
    public const string Autocad = ".xml";
}
