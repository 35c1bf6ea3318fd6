using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using CadImport;
using GalriNor.App.Services.Plotting;
using GalriNor.App.ViewModels;
using SkiaSharp;
using Workflows;

namespace GalriNor.App.Views;

public partial class PlotPreviewDialog : UserControl
{
    public event System.Action? RequestClose;

    public PlotPreviewDialog()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => RenderPreview();
    }

    /// <summary>
    /// Draws the view model's drawing under its plot settings with the plot preview renderer and
    /// shows the picture.
    /// </summary>
    private void RenderPreview()
    {
        if (DataContext is not PlotPreviewDialogViewModel viewModel)
        {
            PreviewImage.Source = null;
            return;
        }

        PreviewImage.Source = Draw(viewModel.Engine, viewModel.Settings);
    }

    /// <summary>
    /// Draws a drawing under plot settings with the plot preview renderer into a picture.
    /// </summary>
    internal static Bitmap Draw(CadDrawing drawing, PlotSettings settings)
    {
        using var bitmap = new SKBitmap(580, 440);
        using (var canvas = new SKCanvas(bitmap))
        {
            new PlotRenderer().Plot(canvas, drawing, settings, new SKSize(bitmap.Width, bitmap.Height));
        }

        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(png.ToArray());
        return new Bitmap(stream);
    }

    /// <summary>
    /// Wired from XAML; turns a button click into a RequestClose event for the host.
    /// </summary>
    private void OnRequestClose(object? sender, RoutedEventArgs e)
    {
        RequestClose?.Invoke();
    }
}
