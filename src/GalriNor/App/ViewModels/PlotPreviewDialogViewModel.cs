/*
 * Builds caption texts for a plot preview once, at construction, from a PlotSettings snapshot. It
 * exposes them alongside the drawing and settings for the view, and later changes to the settings
 * do not refresh the texts.
 */
using System;
using CadImport;
using GalriNor.App.Services.Plotting;
using SkiaSharp;

namespace GalriNor.App.ViewModels;

public sealed class PlotPreviewDialogViewModel : ViewModelBase
{
    private const string PlotAreaWindow = "Window";

    private readonly string _titleText;
    private readonly string _scaleText;
    private readonly string _orientationText;
    private readonly string _plotAreaText;
    private readonly CadDrawing _engine;
    private readonly PlotSettings _settings;

    public PlotPreviewDialogViewModel(CadDrawing engine, PlotSettings settings)
    {
        _engine = engine;
        _settings = settings;
        _titleText = "Page Setup - " + settings.PaperSizeName;
        _scaleText = settings.FitToPaper
            ? "Scale: Fit to paper"
            : $"Scale: {settings.PaperUnits:0.###} {settings.PaperUnitName} = {settings.ModelUnits:0.###} Model Units";
        _orientationText = settings.IsLandscape ? "Landscape" : "Portrait";
        // Coordinates are shown only when the area is "Window" in any letter case and PlotWindow
        // holds an SKRect; otherwise only the area name appears.
        _plotAreaText = settings.PlotArea.Equals(PlotAreaWindow, StringComparison.OrdinalIgnoreCase) && settings.PlotWindow is SKRect window
            ? $"Plot area: Window ({window.Left:0.###}, {window.Top:0.###}) - ({window.Right:0.###}, {window.Bottom:0.###}"
            : $"Plot area: {settings.PlotArea}";
    }

    public string TitleText => _titleText;
    public string ScaleText => _scaleText;
    public string OrientationText => _orientationText;
    public string PlotAreaText => _plotAreaText;
    public CadDrawing Engine => _engine;
    public PlotSettings Settings => _settings;
}
