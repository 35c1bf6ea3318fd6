/*
 * Wraps one CAD layer as a bindable row: getters read straight from the wrapped layer, and setters
 * either write the layer directly when no drawing host is given or go through the host, which can
 * refuse a freeze change or a rename. After each accepted change, Raise re-announces the row's
 * displayed properties, refreshes the freeze command's enabled state and calls the optional
 * inspector callback. Color, linetype and lineweight choices come from static arrays shared by all
 * rows, and the color list gains a leading entry when the layer's color is not in it. Renaming
 * follows a begin, cancel or commit sequence over a separate editable copy of the name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CadImport;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Models;

public sealed class LayerRow : ViewModelBase
{
    private static readonly CadOptionItem[] ColorOptionCache =
    {
        new("White", "White"),
        new("Red", "Red"),
        new("Yellow", "Yellow"),
        new("Green", "Green"),
        new("Cyan", "Cyan"),
        new("Blue", "Blue"),
        new("Magenta", "Magenta"),
        new("Gray", "Gray"),
        new("DarkGray", "DarkGray"),
        new("Linen", null),
        new("Bright Blue", null),
        new("Electric Red", null),
        new("Charcoal", null),
        new("Dark Red", null),
        new("Brown", null),
        new("Golden Brown", null),
        new("Sage", null),
        new("Stone Gray", null),
        new("Mint", null)
    };

    private static readonly CadOptionItem[] LineTypeOptionCache =
    {
        new("ByLayer", null, "LineTypePreview"),
        new("Continuous", null, "Solid"),
        new("Center", null, "Dash-dot"),
        new("Center2", null, "Dash-dot"),
        new("CenterX2", null, "Solid"),
        new("Dash", null, "Dashed"),
        new("Dash dot", null, "Dash-dot"),
        new("Dash dot x2", null, "Dashed"),
        new("Dashed", null, "Dashed"),
        new("Dashed2", null, "Dashed"),
        new("Dashed X2", null, "Dashed"),
        new("LineType12", null, "Dashed")
    };

    /// <summary>
    /// Built once from CadLineWeight.StandardValues, with each name produced by the same
    /// ToDisplayString call that SelectedLineWeightOption uses, so the selection lookup by name can
    /// match.
    /// </summary>
    private static readonly CadOptionItem[] LineWeightOptionCache = CadLineWeight.StandardValues
        .Select(value => new CadOptionItem(
            CadLineWeight.ToDisplayString(value),
            null,
            "LineTypePreview",
            GetPreviewThickness(value)))
        .ToArray();

    /// <summary>
    /// When null, edits are written to Layer directly; otherwise freeze, rename and appearance
    /// changes go through this drawing.
    /// </summary>
    private readonly CadDrawing? _host;
    /// <summary>
    /// Optional callback run after every applied change, through Raise.
    /// </summary>
    private readonly Action? _refreshInspector;
    private bool _isEditingName;
    /// <summary>
    /// Working copy of the name shown while editing; Layer.Name only changes when CommitNameEdit
    /// succeeds.
    /// </summary>
    private string _editableName;

    public LayerRow(CadLayer layer, CadDrawing? host = null, Action? refreshInspector = null)
    {
        Layer = layer;
        _host = host;
        _refreshInspector = refreshInspector;
        _editableName = layer.Name;
        // Enabled state follows CanToggleFreeze, and RaiseAllChanged calls RaiseCanExecuteChanged
        // so it updates after layer changes.
        ToggleFreezeCommand = new RelayCommand(_ => ToggleFreeze(), _ => CanToggleFreeze);
    }

    public CadLayer Layer { get; }

    /// <summary>
    /// Rebuilt on each read, so the list can include the layer's current color when that color is
    /// not in the shared list.
    /// </summary>
    public IReadOnlyList<CadOptionItem> ColorOptions => GetColorOptions();
    public IReadOnlyList<CadOptionItem> LineTypeOptions => LineTypeOptionCache;
    public IReadOnlyList<CadOptionItem> LineWeightOptions => LineWeightOptionCache;

    public string Status => Layer.IsCurrent ? "Current" : string.Empty;

    public string OnIcon => Layer.IsOn ? "💡" : "🚫";

    public string FreezeIcon => Layer.IsFrozen ? "🧊" : "☀";

    public string LockIcon => Layer.IsLocked ? "🔒" : "🔓";

    public string PlotIcon => Layer.IsPlotEnabled ? "🖨" : "🚫";

    public bool IsCurrent => Layer.IsCurrent;

    public string OnIconKey => Layer.IsOn ? "IconOnBulb" : "IconOffBulb";

    public string OnIconBrushKey => Layer.IsOn ? "IconOnBrush" : "IconOffBrush";

    public string FreezeIconKey => Layer.IsFrozen ? "IconFreeze" : "IconThaw";

    public string FreezeIconBrushKey => Layer.IsFrozen ? "IconAccentBrush" : "IconOffBrush";

    public string LockIconKey => Layer.IsLocked ? "IconLocked" : "IconUnlocked";

    public string LockIconBrushKey => Layer.IsLocked ? "IconMutedBrush" : "IconOffBrush";

    public string OnStatusText => Layer.IsOn ? "Toggle display on" : "Turn display on";

    public string FreezeStatusText => Layer.IsFrozen ? "Unfreeze layer" : "Freeze layer";

    public string LockStatusText => Layer.IsLocked ? "Unlock layer" : "Lock layer";

    /// <summary>
    /// The current layer cannot be frozen, but a frozen current layer can still be thawed; for
    /// example, a current layer that is not frozen gives false.
    /// </summary>
    public bool CanToggleFreeze => !Layer.IsCurrent || Layer.IsFrozen;

    public ICommand ToggleFreezeCommand { get; }

    public bool IsFrozen
    {
        get => Layer.IsFrozen;
        set
        {
            if (_host is null)
            {
                if (Layer.IsFrozen == value)
                {
                    return;
                }

                Layer.IsFrozen = value;
                Raise();
                return;
            }

            // With a host, the drawing decides; on a no-op or a refusal, IsFrozen and FreezeIcon
            // are re-raised so a bound toggle snaps back to the layer's real state.
            if (Layer.IsFrozen == value || !_host.SetLayerFrozen(Layer, value))
            {
                OnPropertyChanged(nameof(IsFrozen));
                OnPropertyChanged(nameof(FreezeIcon));
                return;
            }

            Raise();
        }
    }

    public bool IsOn
    {
        get => Layer.IsOn;
        set
        {
            if (Layer.IsOn == value)
            {
                return;
            }

            Layer.IsOn = value;
            // On, lock and plot flags are written to the layer even when a host exists, and the
            // host is only marked dirty, unlike freezing, which the host can refuse.
            _host?.MarkDirty();
            Raise();
        }
    }

    public bool IsLocked
    {
        get => Layer.IsLocked;
        set
        {
            if (Layer.IsLocked == value)
            {
                return;
            }

            Layer.IsLocked = value;
            _host?.MarkDirty();
            Raise();
        }
    }

    public bool IsPlotEnabled
    {
        get => Layer.IsPlotEnabled;
        set
        {
            if (Layer.IsPlotEnabled == value)
            {
                return;
            }

            Layer.IsPlotEnabled = value;
            _host?.MarkDirty();
            Raise();
        }
    }

    public string Name => Layer.Name;

    public string EditableName
    {
        get => _editableName;
        set => SetProperty(ref _editableName, value, nameof(EditableName));
    }

    public bool IsEditingName
    {
        get => _isEditingName;
        private set => SetProperty(ref _isEditingName, value, nameof(IsEditingName));
    }

    public string Color => Layer.ColorName;

    public CadOptionItem? SelectedColorOption
    {
        // Case-insensitive name match; gives null when no option's name equals the layer's color.
        get => ColorOptions.FirstOrDefault(option =>
            string.Equals(option.Name, Layer.ColorName, StringComparison.OrdinalIgnoreCase));
        set
        {
            // Null or same-name selections, compared case-insensitively, are ignored, so
            // re-binding the current value triggers no update.
            if (value is null || string.Equals(value.Name, Layer.ColorName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ApplyCadAppearance(color: value.Name);
        }
    }

    public string Linetype => Layer.LineTypeName;

    public string LineTypePreview => Layer.LineTypePreview;

    public CadOptionItem? SelectedLineTypeOption
    {
        get => LineTypeOptions.FirstOrDefault(option =>
            string.Equals(option.Name, Layer.LineTypeName, StringComparison.OrdinalIgnoreCase));
        set
        {
            if (value is null || string.Equals(value.Name, Layer.LineTypeName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ApplyCadAppearance(lineType: value.Name);
        }
    }

    public string Lineweight => CadLineWeight.ToDisplayString(Layer.LineWeight);

    /// <summary>
    /// Lineweights of -1 or less map to the SolidLineWeight preview key, and all others map to
    /// LineWeightPreview.
    /// </summary>
    public string LineWeightPreview => Layer.LineWeight <= -1f
        ? "SolidLineWeight"
        : "LineWeightPreview";

    public CadOptionItem? SelectedLineWeightOption
    {
        get
        {
            // Matches on display text rather than on the number, so it relies on ToDisplayString
            // producing the same strings used to build LineWeightOptionCache.
            var currentLineWeight = CadLineWeight.ToDisplayString(Layer.LineWeight);
            return LineWeightOptions.FirstOrDefault(option =>
                string.Equals(option.Name, currentLineWeight, StringComparison.OrdinalIgnoreCase));
        }
        set
        {
            // Ignored when null, when the name does not parse, or when it normalizes to the same
            // weight the layer already has.
            if (value is null ||
                !CadLineWeight.TryParse(value.Name, out var parsedLineWeight) ||
                CadLineWeight.Normalize(parsedLineWeight) == CadLineWeight.Normalize(Layer.LineWeight))
            {
                return;
            }

            ApplyCadAppearance(lineWeight: parsedLineWeight);
        }
    }

    public void BeginEditingName()
    {
        EditableName = Layer.Name;
        IsEditingName = true;
    }

    public void CancelEditingName()
    {
        EditableName = Layer.Name;
        IsEditingName = false;
    }

    public void CommitNameEdit()
    {
        // Trimmed before comparing, so "  Walls " is treated as "Walls".
        var editedName = EditableName.Trim();
        // Edit mode ends before validation, so every path below leaves editing closed.
        IsEditingName = false;
        // Blank names and case-only changes are dropped and the text reset; for example, "walls"
        // against an existing "Walls" does not rename.
        if (string.IsNullOrWhiteSpace(editedName) ||
            string.Equals(editedName, Layer.Name, StringComparison.OrdinalIgnoreCase))
        {
            EditableName = Layer.Name;
            return;
        }

        // With a host, the drawing performs the rename and may refuse it; without a host, the
        // layer is renamed in place.
        if (_host is null || _host.RenameLayer(Layer.Name, editedName))
        {
            if (_host is null)
            {
                Layer.Name = editedName;
            }

            EditableName = Layer.Name;
            Raise();
            return;
        }

        // On a refused rename the old name is restored and raised again explicitly, so the bound
        // text reloads whether or not the assignment above raised it.
        EditableName = Layer.Name;
        OnPropertyChanged(nameof(EditableName));
    }

    /// <summary>
    /// Every displayed property reads through Layer rather than through its own field, so each one
    /// is re-announced here along with the command state; call this after the layer changes
    /// elsewhere.
    /// </summary>
    public void RaiseAllChanged()
    {
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(OnIcon));
        OnPropertyChanged(nameof(FreezeIcon));
        OnPropertyChanged(nameof(LockIcon));
        OnPropertyChanged(nameof(PlotIcon));
        OnPropertyChanged(nameof(OnIconKey));
        OnPropertyChanged(nameof(OnIconBrushKey));
        OnPropertyChanged(nameof(FreezeIconKey));
        OnPropertyChanged(nameof(FreezeIconBrushKey));
        OnPropertyChanged(nameof(LockIconKey));
        OnPropertyChanged(nameof(LockIconBrushKey));
        OnPropertyChanged(nameof(OnStatusText));
        OnPropertyChanged(nameof(FreezeStatusText));
        OnPropertyChanged(nameof(LockStatusText));
        OnPropertyChanged(nameof(IsCurrent));
        OnPropertyChanged(nameof(CanToggleFreeze));
        OnPropertyChanged(nameof(IsOn));
        OnPropertyChanged(nameof(IsFrozen));
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(IsPlotEnabled));
        OnPropertyChanged(nameof(Lineweight));
        OnPropertyChanged(nameof(LineWeightPreview));
        OnPropertyChanged(nameof(LineTypePreview));
        OnPropertyChanged(nameof(ColorOptions));
        OnPropertyChanged(nameof(SelectedColorOption));
        OnPropertyChanged(nameof(SelectedLineTypeOption));
        OnPropertyChanged(nameof(SelectedLineWeightOption));
        OnPropertyChanged(nameof(Linetype));
        OnPropertyChanged(nameof(Color));
        OnPropertyChanged(nameof(Name));
        ((RelayCommand)ToggleFreezeCommand).RaiseCanExecuteChanged();
    }

    private void ToggleFreeze()
    {
        // Goes through the IsFrozen setter, so the host's check and the snap-back behavior still
        // apply.
        IsFrozen = !Layer.IsFrozen;
    }

    private void ApplyCadAppearance(
        string? color = null,
        string? lineType = null,
        int? lineWeight = null)
    {
        // Without a host, unspecified values keep the layer's current ones and the lineweight is
        // normalized here; with a host, the raw weight is passed on and the host applies the
        // values.
        if (_host is null)
        {
            Layer.ColorName = color ?? Layer.ColorName;
            Layer.LineTypeName = lineType ?? Layer.LineTypeName;
            Layer.LineWeight = CadLineWeight.Normalize(lineWeight ?? Layer.LineWeight);
        }
        else
        {
            _host.UpdateLayerProperties(
                Layer,
                color ?? Layer.ColorName,
                lineType ?? Layer.LineTypeName,
                lineWeight ?? Layer.LineWeight);
        }

        // Raised after either branch, so bindings reread whatever the layer now holds.
        Raise();
    }

    private void Raise()
    {
        RaiseAllChanged();
        _refreshInspector?.Invoke();
    }

    /// <summary>
    /// Negative normalized weights are treated as 0, then the pixel width is scaled by 0.22 and
    /// clamped to 1 to 4: a width of 10 gives 2.2, 2 gives 1.0, and 30 gives 4.0.
    /// </summary>
    private static double GetPreviewThickness(int lineWeight)
    {
        var snapped = CadLineWeight.Normalize(lineWeight);
        if (snapped < 0)
        {
            snapped = 0;
        }

        var pixelWidth = CadLineWeight.GetPixelWidth(snapped, true);
        return Math.Clamp(pixelWidth * 0.22, 1.0, 4.0);
    }

    /// <summary>
    /// Returns the shared cache when the color is blank or already listed; otherwise it builds a
    /// new array with the current color first, so a combo box can still show it as selected.
    /// </summary>
    private IReadOnlyList<CadOptionItem> GetColorOptions()
    {
        if (string.IsNullOrWhiteSpace(Layer.ColorName))
        {
            return ColorOptionCache;
        }

        if (ColorOptionCache.Any(option => IsCurrentColor(option)))
        {
            return ColorOptionCache;
        }

        var hydratedOptions = new CadOptionItem[ColorOptionCache.Length + 1];
        hydratedOptions[0] = new CadOptionItem(Layer.ColorName, Layer.ColorName, previewText: null, strokeThickness: 1.0);
        Array.Copy(ColorOptionCache, 0, hydratedOptions, 1, ColorOptionCache.Length);
        return hydratedOptions;
    }

    private bool IsCurrentColor(CadOptionItem option)
    {
        return string.Equals(option.Name, Layer.ColorName, StringComparison.OrdinalIgnoreCase);
    }
}
