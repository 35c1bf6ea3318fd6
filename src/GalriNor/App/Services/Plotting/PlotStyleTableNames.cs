using Localization;

namespace GalriNor.App.Services.Plotting;

/// <summary>Plot style tables the settings start with.</summary>
public static class PlotStyleTableNames
{
    public static string StandardOn => StringTable.DefaultPlotStyleTableName();
}
