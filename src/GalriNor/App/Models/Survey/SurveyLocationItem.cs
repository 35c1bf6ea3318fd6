namespace GalriNor.App.Models.Survey;

/// <summary>
/// One row of the location tables (region, province, municipality or barangay): its name, its
/// normalized code and the code of the level above it.
/// </summary>
public sealed class SurveyLocationItem
{
    public string Name { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public string ParentCode { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    // Combo boxes list the items without a template, so they show this text.
    public override string ToString() => DisplayName;
}
