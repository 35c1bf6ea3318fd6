/*
 * Defines a fixed, ordered list of toolbar entries, built once per ToolbarViewModel instance. Each
 * entry pairs button text with a command name, a tooltip and an enabled flag. Entries with empty
 * text, command and tooltip and the separator flag set divide the list into groups. Save, Save As
 * and Preferences are created disabled, the four separators are disabled, and every other entry is
 * enabled. Nothing in either class changes after construction, and neither class raises change
 * notifications.
 */
using System.Collections.ObjectModel;

namespace GalriNor.App.ViewModels
{
    public sealed class ToolbarViewModel
    {
        /// <summary>
        /// The property cannot be reassigned, but the collection itself stays mutable, so callers
        /// can add or remove entries; list order is display order.
        /// </summary>
        public ObservableCollection<ToolbarItemViewModel> Items { get; } = new ObservableCollection<ToolbarItemViewModel>
        {
            new ToolbarItemViewModel("Open", "SCA.OpenFile", "Open a CAD file.", true),
            new ToolbarItemViewModel("Save", "SCA.SaveFile", "Save the current CAD file.", false),
            new ToolbarItemViewModel("Save As", "SCA.SaveFileAs", "Save the current CAD file with a new filename.", false),
            new ToolbarItemViewModel("Preferences", "SCA.ShowPreferences", "Configure import, PlotMart, and output preferences.", false),
            new ToolbarItemViewModel(string.Empty, string.Empty, string.Empty, false, true),
            new ToolbarItemViewModel("Pointfile", "SCA.ImportPointfilesUi", "Import pointfiles.", true),
            new ToolbarItemViewModel("PlotMart", "SCA.ImportPlotMartUi", "Import online PlotMart information.", true),
            new ToolbarItemViewModel("Textures", "SCA.ImportTexturesDocuments", "Import texture PDFs or paths.", true),
            new ToolbarItemViewModel("Configure Boundary", "SCA.ConfigureBoundary", "Configure boundary layers and labels.", true),
            new ToolbarItemViewModel("Calculate Boundary", "SCA.CalculateBoundary", "Calculate boundary geometry.", true),
            new ToolbarItemViewModel("Configure Bearings", "SCA.ConfigureBearingLines", "Configure bearing and distance lines.", true),
            new ToolbarItemViewModel(string.Empty, string.Empty, string.Empty, false, true),
            new ToolbarItemViewModel("Run CORS", "SCA.RunCors", "Run CORS in online mode.", true),
            new ToolbarItemViewModel("PackCORS", "SCA.PackCorsFiles", "Open the folder containing CORS files.", true),
            new ToolbarItemViewModel("Gnss/Tps", "SCA.LoadGnssTps", "Import and reduce GNSS and Total Station files.", true),
            new ToolbarItemViewModel("Gnss/Tps NE to PI", "SCA.ConvertNeToPi", "Create point-id labels from PNEZD point files.", true),
            new ToolbarItemViewModel("Gnss/Tps PI to ZD", "SCA.ConvertPiToZd", "Create ZD labels from point-id labels.", true),
            new ToolbarItemViewModel(string.Empty, string.Empty, string.Empty, false, true),
            new ToolbarItemViewModel("Download LINZ", "SCA.DownloadLinz", "Download LINZ property and road centrelines.", true),
            new ToolbarItemViewModel("Import LLZ", "SCA.ImportLinzLlz", "Import downloaded LINZ property or road LLZ.", true),
            new ToolbarItemViewModel("Chain Manager", "SCA.RunChainManager", "Run Chain Manager.", true),
            new ToolbarItemViewModel("Field Lines", "SCA.RunFieldLines", "Field Lines", true),
            new ToolbarItemViewModel("Field Arcs", "SCA.RunFieldArcs", "Run Field Arcs.", true),
            new ToolbarItemViewModel("COGO", "SCA.RunCogo", "Run COGO.", true),
            new ToolbarItemViewModel("Geodetic Calculator", "SCA.RunGeoCalc", "Run the Geodetic Calculator.", true),
            new ToolbarItemViewModel("Master Point List", "SCA.MasterPointList", "Open the Master Point List.", true),
            new ToolbarItemViewModel("TIN", "SCA.RunTin", "Run TIN creation.", true),
            new ToolbarItemViewModel("TIN Contours", "SCA.RunTinContours", "Run terrain contouring.", true),
            new ToolbarItemViewModel(string.Empty, string.Empty, string.Empty, false, true),
            new ToolbarItemViewModel("Title Description", "SCA.RunTitleTechDesc", "Title Description", true),
            new ToolbarItemViewModel("Drainage", "SCA.RunDrainage", "Drainage", true),
            new ToolbarItemViewModel("Onsite Report", "SCA.ProduceOnsiteReport", "Generate the onsite report.", true),
        };
    }

    /// <summary>
    /// Holds one immutable entry; all values are set in the constructor and there is no
    /// notification support.
    /// </summary>
    public sealed class ToolbarItemViewModel
    {
        /// <summary>
        /// isSeparator defaults to false, so ordinary buttons pass only the first four arguments.
        /// </summary>
        public ToolbarItemViewModel(string text, string commandName, string toolTip, bool isEnabled, bool isSeparator = false)
        {
            Text = text;
            CommandName = commandName;
            ToolTip = toolTip;
            IsEnabled = isEnabled;
            IsSeparator = isSeparator;
        }

        public string Text { get; }

        public string CommandName { get; }

        public string ToolTip { get; }

        public bool IsEnabled { get; }

        public bool IsSeparator { get; }
    }
}
