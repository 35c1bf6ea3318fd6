namespace GalriNor.App.ViewModels;

/// <summary>
/// Selection type labels of the object properties window. NoSelection is the label
/// PolylineVertexSelector.DescribeEntities gives an empty selection, so the window starts as it
/// shows after everything is deselected.
/// </summary>
internal static class ObjectPropertyKinds
{
    public static string NoSelection => global::Localization.StringTable.cfG();
}
