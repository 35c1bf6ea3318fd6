namespace GalriNor.App.Models.Report;

/// <summary>
/// Area modes stored with a report record.
/// </summary>
public static class ReportAreaModes
{
    public const string Area = "Area";
    public const string Converted = "Converted";
    public const string ReferenceHectares = "ReferenceHectares";
    public const string SquareMetres = "SquareMetres";
}
