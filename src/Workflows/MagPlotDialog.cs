/*
 * Holds the program's own stored copy of plot output settings and converts it to and from the
 * PlotSettings object used by the plotting service. PlotSettingsModel mirrors each PlotSettings
 * property one to one, and PlotBounds keeps the optional display and plot windows as a plain class
 * with settable edges instead of a nullable SKRect. FromPlotSettings and ToPlotSettings are the
 * only bridge between the two shapes, and Clone reuses that pair. A property added to one side
 * must therefore be added to both mappings, or it is dropped on every conversion and every clone.
 */
using Localization;
using SkiaSharp;
using GalriNor.App.Services.Plotting;

namespace Workflows;

/// <summary>
/// 프로그램 내부에 독립적으로 저장되는 도면 출력 설정입니다.
/// </summary>
public sealed class PlotSettingsModel
{
	public string DrawingName { get; set; } = StringTable.ug();

	public string PageSetupName { get; set; } = StringTable.cIh();

	public string PrinterName { get; set; } = StringTable.cII();

	public string PaperSizeName { get; set; } = StringTable.che();

	/// <summary>
	/// Copied through both mappings unchanged, with no range check on zero or negative counts.
	/// </summary>
	public int NumberOfCopies { get; set; } = 1;

	public string PlotArea { get; set; } = StringTable.chW();

	/// <summary>
	/// Null means no window is set; null stays null in both directions of the conversion.
	/// </summary>
	public PlotBounds? DisplayWindow { get; set; }

	public PlotBounds? PlotWindow { get; set; }

	public double OffsetXMillimeters { get; set; }

	public double OffsetYMillimeters { get; set; }

	public bool CenterPlot { get; set; } = true;

	public bool FitToPaper { get; set; } = true;

	public string ScaleName { get; set; } = StringTable.ath();

	public double PaperUnits { get; set; } = 1.0;

	public string PaperUnitName { get; set; } = StringTable.CachedString6536();

	/// <summary>
	/// The defaults pair 1.0 paper units with 100.0 model units; neither value is checked for zero
	/// anywhere in this class.
	/// </summary>
	public double ModelUnits { get; set; } = 100.0;

	public bool ScaleLineweights { get; set; }

	/// <summary>
	/// The default is the same StringTable.ip() value that PlotStyleResolver treats as no table, so
	/// a fresh model takes the resolver's no-table path even though PlotWithPlotStyles defaults to
	/// true.
	/// </summary>
	public string PlotStyleTableName { get; set; } = StringTable.ip();

	public string ShadePlot { get; set; } = StringTable.cIi();

	public string ShadedQuality { get; set; } = StringTable.cIJ();

	public int Dpi { get; set; } = 300;

	public bool PlotToFile { get; set; } = true;

	public bool PlotInBackground { get; set; }

	public bool PlotObjectLineweights { get; set; } = true;

	public bool PlotTransparency { get; set; }

	public bool PlotWithPlotStyles { get; set; } = true;

	public bool PlotStampOn { get; set; }

	public bool SaveChangesToLayout { get; set; }

	public bool IsLandscape { get; set; }

	public bool PlotUpsideDown { get; set; }

	/// <summary>
	/// Copies every property one to one; each window becomes a new PlotBounds, or null when the
	/// SKRect? has no value.
	/// </summary>
	public static PlotSettingsModel FromPlotSettings(PlotSettings settings)
	{
		return new PlotSettingsModel
		{
			DrawingName = settings.DrawingName,
			PageSetupName = settings.PageSetupName,
			PrinterName = settings.PrinterName,
			PaperSizeName = settings.PaperSizeName,
			NumberOfCopies = settings.NumberOfCopies,
			PlotArea = settings.PlotArea,
			DisplayWindow = PlotBounds.FromRect(settings.DisplayWindow),
			PlotWindow = PlotBounds.FromRect(settings.PlotWindow),
			OffsetXMillimeters = settings.OffsetXMillimeters,
			OffsetYMillimeters = settings.OffsetYMillimeters,
			CenterPlot = settings.CenterPlot,
			FitToPaper = settings.FitToPaper,
			ScaleName = settings.ScaleName,
			PaperUnits = settings.PaperUnits,
			PaperUnitName = settings.PaperUnitName,
			ModelUnits = settings.ModelUnits,
			ScaleLineweights = settings.ScaleLineweights,
			PlotStyleTableName = settings.PlotStyleTableName,
			ShadePlot = settings.ShadePlot,
			ShadedQuality = settings.ShadedQuality,
			Dpi = settings.Dpi,
			PlotToFile = settings.PlotToFile,
			PlotInBackground = settings.PlotInBackground,
			PlotObjectLineweights = settings.PlotObjectLineweights,
			PlotTransparency = settings.PlotTransparency,
			PlotWithPlotStyles = settings.PlotWithPlotStyles,
			PlotStampOn = settings.PlotStampOn,
			SaveChangesToLayout = settings.SaveChangesToLayout,
			IsLandscape = settings.IsLandscape,
			PlotUpsideDown = settings.PlotUpsideDown
		};
	}

	/// <summary>
	/// A null, empty or whitespace drawingName keeps the stored DrawingName, so "  " leaves it as
	/// is while "Site A" replaces it in the result only. The model itself is never changed.
	/// </summary>
	public PlotSettings ToPlotSettings(string? drawingName = null)
	{
		return new PlotSettings
		{
			DrawingName = string.IsNullOrWhiteSpace(drawingName) ? DrawingName : drawingName,
			PageSetupName = PageSetupName,
			PrinterName = PrinterName,
			PaperSizeName = PaperSizeName,
			NumberOfCopies = NumberOfCopies,
			PlotArea = PlotArea,
			DisplayWindow = DisplayWindow?.ToRect(),
			PlotWindow = PlotWindow?.ToRect(),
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

	/// <summary>
	/// Round-trips through PlotSettings with no drawingName, so DrawingName is kept, and FromRect
	/// builds fresh PlotBounds, so the clone shares no window objects with the source.
	/// </summary>
	public PlotSettingsModel Clone()
	{
		return FromPlotSettings(ToPlotSettings());
	}
}

/// <summary>
/// Mutable holder for the four edges of an SKRect so a window can be stored as a nullable
/// reference; edges are kept as given with no ordering check.
/// </summary>
public sealed class PlotBounds
{
	public float Left { get; set; }

	public float Top { get; set; }

	public float Right { get; set; }

	public float Bottom { get; set; }

	public static PlotBounds? FromRect(SKRect? window)
	{
		if (!window.HasValue)
		{
			return null;
		}
		return new PlotBounds
		{
			Left = window.Value.Left,
			Top = window.Value.Top,
			Right = window.Value.Right,
			Bottom = window.Value.Bottom
		};
	}

	/// <summary>
	/// Passes edges in left, top, right, bottom order to match the SKRect constructor; nothing is
	/// swapped if Left exceeds Right.
	/// </summary>
	public SKRect ToRect()
	{
		return new SKRect(Left, Top, Right, Bottom);
	}
}
