namespace GalriNor.App.ViewModels;

public enum PreferencesPlotScalePickMode
{
    PickFromList,
    Custom
}
