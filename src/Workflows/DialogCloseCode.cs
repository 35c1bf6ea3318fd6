namespace Workflows;

/// <summary>
/// A named page setup that the page setup dialog closes with and the plot dialog keeps and applies:
/// paper size, orientation, scale and plot style table.
/// </summary>
public sealed class DialogCloseCode
{
    public string Name { get; set; } = string.Empty;

    public string PaperSizeName { get; set; } = string.Empty;

    public bool IsLandscape { get; set; }

    public string ScaleName { get; set; } = string.Empty;

    public string PlotStyleTableName { get; set; } = string.Empty;
}
