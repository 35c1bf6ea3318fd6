/*
 * Has the same members as SettingOutReportSelectionMode, but is a distinct type.
 */
using GalriNor.App.ViewModels;
using GalriNor.App.Models;

namespace GalriNor.App.Models.Survey;

public enum TraverseReportSelectionMode
{
    PickOnDrawing,
    SelectLineObjects,
    Manual,
    Automatic,
    All
}
