/*
 * Lists how the lines for a setting-out report are chosen.
 */
namespace GalriNor.App.Models.Survey;

public enum SettingOutReportSelectionMode
{
    PickOnDrawing,
    SelectLineObjects,
    Manual,
    Automatic,
    All
}
