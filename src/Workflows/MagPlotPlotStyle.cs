/*
 * Works out the colour and lineweight each drawing entity plots with, using per-ACI entries from a
 * named plot style table. PlotStyle holds one entry's settings. PlotStyleResolver finds the
 * entity's ACI index from its own colour or its layer's, picks the matching entry, and then
 * applies output colour, grayscale and screening in that order. Tables come from PlotStyleStore
 * once per name and are cached for the resolver's lifetime. When plot styles are off or no table
 * is named, both results come straight from the drawing instead.
 */
using CadImport;
using Localization;
using PlatformLaunchers;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Plotting;
using SkiaSharp;

namespace Workflows;

/// <summary>
/// `.ctb` 출력 스타일입니다.
/// </summary>
public sealed class PlotStyle
{
	public int AciColor { get; set; }

	/// <summary>
	/// The default equals the StringTable.cIj() value that ResolveBaseOutputColor treats as keeping
	/// the entity's own colour.
	/// </summary>
	public string OutputColor { get; set; } = StringTable.cIj();

	public double LineweightMm { get; set; } = 0.18;

	/// <summary>
	/// At 100, ApplyScreening leaves colours unchanged; lower values lighten each channel toward
	/// white, and values outside 0 to 100 are clamped there.
	/// </summary>
	public int Screening { get; set; } = 100;

	public bool Grayscale { get; set; }

	public bool Dither { get; set; } = true;

	public string PenNumber { get; set; } = StringTable.aKH();

	public string VirtualPenNumber { get; set; } = StringTable.aKH();

	public string Linetype { get; set; } = StringTable.cIK();

	public bool Adaptive { get; set; } = true;

	public string LineEndStyle { get; set; } = StringTable.cIk();

	public string LineJoinStyle { get; set; } = StringTable.cIL();

	public string FillStyle { get; set; } = StringTable.cIl();

	public string Description { get; set; } = string.Empty;

	/// <summary>
	/// Copies field by field; every member is a value type or string, so edits to the clone never
	/// reach the original.
	/// </summary>
	public PlotStyle Clone()
	{
		return new PlotStyle
		{
			AciColor = AciColor,
			OutputColor = OutputColor,
			LineweightMm = LineweightMm,
			Screening = Screening,
			Grayscale = Grayscale,
			Dither = Dither,
			PenNumber = PenNumber,
			VirtualPenNumber = VirtualPenNumber,
			Linetype = Linetype,
			Adaptive = Adaptive,
			LineEndStyle = LineEndStyle,
			LineJoinStyle = LineJoinStyle,
			FillStyle = FillStyle,
			Description = Description
		};
	}
}

public sealed class PlotStyleResolver
{
	private readonly PlotStyleStore _plotStyleManager;
	/// <summary>
	/// Keys are compared case-insensitively and entries are never removed, so a changed table in
	/// the store is not seen by an existing resolver.
	/// </summary>
	private readonly Dictionary<string, PlotStyleTable> _cache = new Dictionary<string, PlotStyleTable>(StringComparer.OrdinalIgnoreCase);

	public PlotStyleResolver(PlotStyleStore plotStyleManager)
	{
		_plotStyleManager = plotStyleManager;
	}

	public SKColor ResolveColor(CadDrawing drawing, ScEntity entity, PlotSettings settings)
	{
		SKColor baseColor = drawing.ResolveEntityColor(entity, false);
		// Only the no-table check needs the entity's base colour unchanged; once a table applies,
		// its output colour may replace the base colour entirely.
		if (!settings.PlotWithPlotStyles || IsNoPlotStyleTable(settings.PlotStyleTableName))
		{
			return baseColor;
		}
		PlotStyle plotStyle = ResolvePlotStyle(drawing, entity, settings);
		// Grayscale runs before screening, so screening lightens the gray value rather than the
		// original hue.
		SKColor color = ResolveBaseOutputColor(baseColor, plotStyle);
		if (plotStyle.Grayscale)
		{
			color = MakeGrayscale(color);
		}
		return ApplyScreening(color, plotStyle.Screening);
	}

	public int ResolveLineweight(CadDrawing drawing, ScEntity entity, PlotSettings settings)
	{
		// In the no-table path, PlotObjectLineweights off yields 0; otherwise the drawing's
		// resolved weight is used.
		if (!settings.PlotWithPlotStyles || IsNoPlotStyleTable(settings.PlotStyleTableName))
		{
			if (!settings.PlotObjectLineweights)
			{
				return 0;
			}
			return drawing.GetResolvedLineWeight(entity);
		}
		PlotStyle plotStyle = ResolvePlotStyle(drawing, entity, settings);
		// Millimetres are scaled by 100 and negatives clamped to 0, so 0.18 becomes 18 before
		// Normalize.
		return CadLineWeight.Normalize((float)(Math.Max(0.0, plotStyle.LineweightMm) * 100.0));
	}

	private PlotStyle ResolvePlotStyle(CadDrawing drawing, ScEntity entity, PlotSettings settings)
	{
		PlotStyleTable plotStyleTable = GetPlotStyleTable(settings.PlotStyleTableName);
		int aci = ResolveAci(drawing, entity);
		// An exact ACI match wins; otherwise the entry for ACI 7 is used, and First throws
		// InvalidOperationException if the table has neither.
		return plotStyleTable.PlotStyles.FirstOrDefault((PlotStyle x) => x.AciColor == aci)
		       ?? plotStyleTable.PlotStyles.First((PlotStyle x) => x.AciColor == 7);
	}

	private PlotStyleTable GetPlotStyleTable(string name)
	{
		// Reached only after IsNoPlotStyleTable has rejected blank names, so name is never null
		// here.
		if (!_cache.TryGetValue(name, out PlotStyleTable? value))
		{
			value = _plotStyleManager.GetStyle(name);
			_cache[name] = value;
		}
		return value;
	}

	private static int ResolveAci(CadDrawing drawing, ScEntity entity)
	{
		string colorName = entity.ColorName;
		if (IsByLayer(colorName))
		{
			// A missing layer, or a layer with a null colour, falls back to StringTable.bHV()
			// before the colour index is parsed.
			colorName = drawing.Layers.FindLayer(entity.LayerName)?.ColorName ?? StringTable.bHV();
		}
		return ColorPalette.ParseColorIndex(colorName);
	}

	private static SKColor ResolveBaseOutputColor(SKColor color, PlotStyle style)
	{
		if (style.OutputColor.Equals(StringTable.cIj(), StringComparison.OrdinalIgnoreCase))
		{
			return color;
		}
		// An output colour that fails hex parsing falls back to the entity colour instead of
		// failing.
		if (!ColorPalette.TryParseHexColor(style.OutputColor, out var color2))
		{
			return color;
		}
		return color2;
	}

	private static SKColor ApplyScreening(SKColor color, int screening)
	{
		// For example, screening 50 maps a channel of 0 to (int)(255 - 255 * 0.5) = 127, and
		// screening 0 gives 255 on every channel.
		double num = Math.Clamp(screening, 0, 100) / 100.0;
		return new SKColor(ApplyLighten(color.Red, num), ApplyLighten(color.Green, num), ApplyLighten(color.Blue, num), color.Alpha);
	}

	private static SKColor MakeGrayscale(SKColor color)
	{
		// Weighted sum of the channels with alpha kept, so pure red (255, 0, 0) becomes 76 on each
		// channel.
		byte b = (byte)Math.Clamp((int)((double)(int)color.Red * 0.299 + (double)(int)color.Green * 0.587 + (double)(int)color.Blue * 0.114), 0, 255);
		return new SKColor(b, b, b, color.Alpha);
	}

	private static byte ApplyLighten(byte channel, double screening)
	{
		return (byte)Math.Clamp((int)(255.0 - (255.0 - (double)(int)channel) * screening), 0, 255);
	}

	private static bool IsNoPlotStyleTable(string name)
	{
		// Null, empty and whitespace names count as no table, the same as the StringTable.ip()
		// value.
		if (!string.IsNullOrWhiteSpace(name))
		{
			return name.Equals(StringTable.ip(), StringComparison.OrdinalIgnoreCase);
		}
		return true;
	}

	private static bool IsByLayer(string colorName)
	{
		// A blank colour name counts as by-layer, as do the two StringTable values, all compared
		// case-insensitively.
		if (!string.IsNullOrWhiteSpace(colorName) && !colorName.Equals(StringTable.bHx(), StringComparison.OrdinalIgnoreCase))
		{
			return colorName.Equals(StringTable.bHY(), StringComparison.OrdinalIgnoreCase);
		}
		return true;
	}
}
