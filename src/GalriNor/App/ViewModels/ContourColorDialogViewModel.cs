using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media;
using SkiaSharp;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using Platform;
using Workflows;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Implements the contour color dialog view model support.
/// </summary>
public sealed class ContourColorDialogViewModel : ViewModelBase
{
    private readonly RelayCommand _applyCommand;
    private ContourAciColorItem _selectedColorItem;

    /// <summary>
    /// Initializes a new instance of the <see cref="ContourColorDialogViewModel"/> class.
    /// </summary>
    /// <param name="currentIndex">The current index.</param>
    public ContourColorDialogViewModel(short currentIndex)
    {
        // Builds one item for each palette index 1 to 255.
        ColorItems = new ObservableCollection<ContourAciColorItem>(
            Enumerable.Range(1, 255)
                .Select(index => new ContourAciColorItem((short)index)));
        // The incoming index is clamped to 1..255 first, so 0 selects item 1 and 300 selects item
        // 255.
        _selectedColorItem = ColorItems.FirstOrDefault(item => item.Index == ClampIndex(currentIndex))
            ?? ColorItems[0];

        // Apply returns the chosen index, Cancel returns null.
        _applyCommand = new RelayCommand(_ => RequestClose?.Invoke(SelectedColorIndex));
        ApplyCommand = _applyCommand;
        CancelCommand = new RelayCommand(_ => RequestClose?.Invoke(null));
    }

    /// <summary>
    /// Occurs when the dialog requests to close.
    /// </summary>
    public event Action<short?>? RequestClose;

    /// <summary>
    /// Gets the color items.
    /// </summary>
    public ObservableCollection<ContourAciColorItem> ColorItems { get; }

    /// <summary>
    /// Gets the apply command.
    /// </summary>
    public ICommand ApplyCommand { get; }

    /// <summary>
    /// Gets the cancel command.
    /// </summary>
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Gets or sets the selected color item.
    /// </summary>
    public ContourAciColorItem SelectedColorItem
    {
        get => _selectedColorItem;
        set
        {
            // Null is ignored so the selection is never empty, and dependent notifications fire
            // only when the selection actually changes.
            if (value is null || !SetProperty(ref _selectedColorItem, value))
            {
                return;
            }

            NotifySelectedColorChanged();
        }
    }

    /// <summary>
    /// Gets the selected color index.
    /// </summary>
    public short SelectedColorIndex => SelectedColorItem.Index;

    /// <summary>
    /// Gets or sets the selected color index text.
    /// </summary>
    public string SelectedColorIndexText
    {
        get => SelectedColorIndex.ToString(CultureInfo.InvariantCulture);
        set
        {
            // Text that does not parse as an integer is ignored and the current selection is kept.
            if (!short.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out short parsed))
            {
                return;
            }

            // Out-of-range text is clamped rather than rejected, so typing 999 selects 255 and
            // typing -5 selects 1.
            ContourAciColorItem? match = ColorItems.FirstOrDefault(item => item.Index == ClampIndex(parsed));
            if (match is not null)
            {
                SelectedColorItem = match;
            }
        }
    }

    /// <summary>
    /// Gets the selected color name.
    /// </summary>
    public string SelectedColorName => LayerStandards.ColorAciToName(SelectedColorIndex);

    /// <summary>
    /// Gets the selected color brush.
    /// </summary>
    public IBrush SelectedColorBrush => SelectedColorItem.Brush;

    /// <summary>
    /// Every property derived from the selection is refreshed here, because none of them has its
    /// own backing field.
    /// </summary>
    private void NotifySelectedColorChanged()
    {
        OnPropertyChanged(nameof(SelectedColorIndex));
        OnPropertyChanged(nameof(SelectedColorIndexText));
        OnPropertyChanged(nameof(SelectedColorName));
        OnPropertyChanged(nameof(SelectedColorBrush));
        _applyCommand.RaiseCanExecuteChanged();
    }

    private static short ClampIndex(short index)
    {
        return Math.Clamp(index, (short)1, (short)255);
    }
}

/// <summary>
/// Represents the contour aci color item data.
/// </summary>
public sealed class ContourAciColorItem
{
    private readonly short _index;
    private readonly string _name;
    private readonly IBrush _brush;

    /// <summary>
    /// Initializes a new instance of the <see cref="ContourAciColorItem"/> class.
    /// </summary>
    /// <param name="index">The index.</param>
    public ContourAciColorItem(short index)
    {
        _index = index;
        _name = LayerStandards.ColorAciToName(index);

        // The SkiaSharp palette colour is converted to an opaque Avalonia brush once, when the
        // item is built, and that brush is reused after that.
        SKColor skColor = ColorPalette.ColorForIndex(index);
        _brush = new SolidColorBrush(
            Color.FromRgb(skColor.Red, skColor.Green, skColor.Blue),
            1.0);
    }

    /// <summary>
    /// Gets the index.
    /// </summary>
    public short Index => _index;

    /// <summary>
    /// Gets the name.
    /// </summary>
    public string Name => _name;

    /// <summary>
    /// Gets the brush.
    /// </summary>
    public IBrush Brush => _brush;

    /// <summary>
    /// Gets the tool tip.
    /// </summary>
    public string ToolTip => $"{Index}: {Name}";
}
