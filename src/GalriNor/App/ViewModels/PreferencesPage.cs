/*
 * Lists the pages of the preferences dialog. PlottingScale is the default.
 */
namespace GalriNor.App.ViewModels;

public enum PreferencesPage
{
    PlottingScale,
    TitleBlockForms,
    OutputPrecision,
    DefaultFactors,
    TableOptions
}
