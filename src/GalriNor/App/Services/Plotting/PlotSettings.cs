using SkiaSharp;

namespace GalriNor.App.Services.Plotting;

/// <summary>
/// Stores named output configuration applied around a CAD document layout.
/// </summary>
public sealed class PlotSettings
{
    /// <summary>
    /// Gets or sets the drawing name shown in the plot stamp.
    /// </summary>
    public string DrawingName { get; set; } = Localization.LocalizationManager.Default.GetLocalizedString("common.untitled");

    /// <summary>
    /// Gets or sets name used to save or recall plot settings.
    /// </summary>
    public string PageSetupName { get; set; } = Localization.LocalizationManager.Default.GetLocalizedString("plot.name_none");

    /// <summary>
    /// Gets or sets printer or plotter associated with output.
    /// </summary>
    public string PrinterName { get; set; } = Localization.LocalizationManager.Default.GetLocalizedString("plot.printer_default");

    /// <summary>
    /// Gets or sets paper size on which the drawing will be plotted.
    /// </summary>
    public string PaperSizeName { get; set; } = Localization.LocalizationManager.Default.GetLocalizedString("plot.paper_adobe_a");

    /// <summary>
    /// Gets or sets number of plot copies to be printed.
    /// </summary>
    public int NumberOfCopies { get; set; } = 1;

    /// <summary>
    /// Gets or sets area of drawing  to be plotted.
    /// </summary>
    public string PlotArea { get; set; } = Localization.LocalizationManager.Default.GetLocalizedString("plot.area_drawing_extents");

    /// <summary>
    /// Gets or sets coordinates of display plot window through its lower-left and upper-right corners.
    /// </summary>
    public SKRect? DisplayWindow { get; set; }

    /// <summary>
    /// Gets or sets coordinates of plot lower-left  and upper-right corners.
    /// </summary>
    public SKRect? PlotWindow { get; set; }

    /// <summary>
    /// Gets or sets X origin for plot in plotting area.
    /// </summary>
    public double OffsetXMillimeters { get; set; }

    /// <summary>
    /// Gets or sets Y origin for plot in plotting area.
    /// </summary>
    public double OffsetYMillimeters { get; set; }

    /// <summary>
    /// Gets or sets whether plot should be centered in plotting area.
    /// </summary>
    public bool CenterPlot { get; set; } = true;

    /// <summary>
    /// Gets or sets whether drawing should be fitted to paper size.
    /// </summary>
    public bool FitToPaper { get; set; } = true;

    /// <summary>
    /// Gets or sets scale of drawn units to paper units.
    /// </summary>
    public string ScaleName { get; set; } = Localization.LocalizationManager.Default.GetLocalizedString("plot.scale_custom");

    /// <summary>
    /// Gets or sets number of paper units that equal <see cref="ModelUnits"/>.
    /// </summary>
    public double PaperUnits { get; set; } = 1;

    /// <summary>
    /// Gets or sets label shown for <see cref="PaperUnits"/> in previews and reports.
    /// </summary>
    public string PaperUnitName { get; set; } = Localization.LocalizationManager.Default.GetLocalizedString("plot.unit_millimeter");

    /// <summary>
    /// Gets or sets number of drawing units that equal <see cref="PaperUnits"/>.
    /// </summary>
    public double ModelUnits { get; set; } = 100;

    /// <summary>
    /// Gets or sets whether lineweights are scaled for output.
    /// </summary>
    public bool ScaleLineweights { get; set; }

    /// <summary>
    /// Gets or sets current plot style table name.
    /// </summary>
    public string PlotStyleTableName { get; set; } = Localization.LocalizationManager.Default.GetLocalizedString("common.none");

    /// <summary>
    /// Gets or sets option defining how drawing is shaded.
    /// </summary>
    public string ShadePlot { get; set; } = Localization.LocalizationManager.Default.GetLocalizedString("plot.shade_as_displayed");

    /// <summary>
    /// Gets or sets shading resolution option.
    /// </summary>
    public string ShadedQuality { get; set; } = Localization.LocalizationManager.Default.GetLocalizedString("plot.shade_resolution_normal");

    /// <summary>
    /// Gets or sets shaded plot resolution in DPI.
    /// </summary>
    public int Dpi { get; set; } = 300;

    /// <summary>
    /// Gets or sets whether plot is sent to a file instead of a printer.
    /// </summary>
    public bool PlotToFile { get; set; } = true;

    /// <summary>
    /// Gets or sets whether plotting occurs in background.
    /// </summary>
    public bool PlotInBackground { get; set; }

    /// <summary>
    /// Gets or sets whether object lineweights are plotted.
    /// </summary>
    public bool PlotObjectLineweights { get; set; } = true;

    /// <summary>
    /// Gets or sets whether object transparency is plotted.
    /// </summary>
    public bool PlotTransparency { get; set; }

    /// <summary>
    /// Gets or sets whether plot styles are used during plotting.
    /// </summary>
    public bool PlotWithPlotStyles { get; set; } = true;

    /// <summary>
    /// Gets or sets whether plotting stamp is displayed.
    /// </summary>
    public bool PlotStampOn { get; set; }

    /// <summary>
    /// Gets or sets whether changes are saved to layout.
    /// </summary>
    public bool SaveChangesToLayout { get; set; }

    /// <summary>
    /// Gets or sets whether plot orientation is landscape.
    /// </summary>
    public bool IsLandscape { get; set; }

    /// <summary>
    /// Gets or sets whether plot orientation is upside down.
    /// </summary>
    public bool PlotUpsideDown { get; set; }

    /// <summary>
    /// Creates a copy of these plot settings.
    /// </summary>
    public PlotSettings Clone()
    {
        // Every property is copied one by one. A property added to this class must also be added
        // here, or clones fall back to its default. DisplayWindow and PlotWindow are nullable
        // value rects, so the copy does not share them with the source. The text defaults are
        // localised each time an instance is built, so a clone keeps the source's text rather than
        // the current language's defaults. PaperUnits and ModelUnits together give the fixed scale
        // used when FitToPaper is off. The defaults of 1 and 100 mean one paper unit stands for a
        // hundred drawing units. The stamp prints both with up to four decimals. Nothing here
        // checks that the copies count, the DPI or the unit values are positive. Callers must keep
        // those in range, because the renderer reads them unchanged, and the scale ratio divides
        // one unit count by the other.
        return new PlotSettings
        {
            DrawingName = DrawingName,
            PageSetupName = PageSetupName,
            PrinterName = PrinterName,
            PaperSizeName = PaperSizeName,
            NumberOfCopies = NumberOfCopies,
            PlotArea = PlotArea,
            DisplayWindow = DisplayWindow,
            PlotWindow = PlotWindow,
            OffsetXMillimeters = OffsetXMillimeters,
            OffsetYMillimeters = OffsetYMillimeters,
            CenterPlot = CenterPlot,
            FitToPaper = FitToPaper,
            ScaleName = ScaleName,
            PaperUnits = PaperUnits,
            PaperUnitName = PaperUnitName,
            ModelUnits = ModelUnits,
            ScaleLineweights = ScaleLineweights,
            PlotStyleTableName = PlotStyleTableName,
            ShadePlot = ShadePlot,
            ShadedQuality = ShadedQuality,
            Dpi = Dpi,
            PlotToFile = PlotToFile,
            PlotInBackground = PlotInBackground,
            PlotObjectLineweights = PlotObjectLineweights,
            PlotTransparency = PlotTransparency,
            PlotWithPlotStyles = PlotWithPlotStyles,
            PlotStampOn = PlotStampOn,
            SaveChangesToLayout = SaveChangesToLayout,
            IsLandscape = IsLandscape,
            PlotUpsideDown = PlotUpsideDown
        };
    }
}
