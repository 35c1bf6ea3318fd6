/*
 * Wraps one canvas layer as a bindable row for a layer list. Name, visibility and lock state are
 * read straight from the layer and mapped to icon keys, brush keys and status text. Renaming is an
 * edit cycle: BeginNameEdit copies the layer name into EditableName, the view edits that text, and
 * CommitName or CancelNameEdit ends the cycle. The displayed properties are computed from the
 * layer and nothing here notices when it changes. After changing the layer elsewhere, call
 * RefreshLabels so bound views update.
 */
using System;
using CadImport;
using Collections;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Models;

public sealed class SketchLayerRow : ViewModelBase
{
    /// <summary>
    /// When this is set, renames go through the sketchpad, which can refuse them. When it is null,
    /// the layer's name is set directly.
    /// </summary>
    private readonly SketchpadModel? _sketchpad;
    /// <summary>
    /// Invoked only after a rename has actually been applied.
    /// </summary>
    private readonly Action? _markDirty;
    private bool _isActive;
    private bool _isEditingName;
    private string _editableName;

    public SketchLayerRow(CanvasLayer layer, SketchpadModel? sketchpad = null, Action? markDirty = null)
    {
        Layer = layer;
        _sketchpad = sketchpad;
        _markDirty = markDirty;
        _editableName = layer.Name;
    }

    public CanvasLayer Layer { get; }

    public Guid Id => Layer.Id;

    public string Name => Layer.Name;

    public bool IsVisible => Layer.IsVisible;

    public bool IsLocked => Layer.IsLocked;

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    public string EditableName
    {
        get => _editableName;
        set => SetProperty(ref _editableName, value);
    }

    public bool IsEditingName
    {
        get => _isEditingName;
        private set => SetProperty(ref _isEditingName, value);
    }

    public string VisibilityIconKey => IsVisible ? DrawingAssetKeys.Visible : DrawingAssetKeys.Hidden;

    public string VisibilityIconBrushKey => IsVisible ? DrawingAssetKeys.SafeBrush : DrawingAssetKeys.MutedBrush;

    public string LockIconKey => IsLocked ? DrawingAssetKeys.Locked : DrawingAssetKeys.Unlocked;

    public string LockIconBrushKey => IsLocked ? DrawingAssetKeys.DangerBrush : DrawingAssetKeys.MutedBrush;

    public string VisibilityStatusText => IsVisible ? "Visible" : "Hidden";

    public string LockStatusText => IsLocked ? "Locked" : "Unlocked";

    public void RefreshLabels()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(VisibilityIconKey));
        OnPropertyChanged(nameof(VisibilityIconBrushKey));
        OnPropertyChanged(nameof(LockIconKey));
        OnPropertyChanged(nameof(LockIconBrushKey));
        OnPropertyChanged(nameof(VisibilityStatusText));
        OnPropertyChanged(nameof(LockStatusText));
    }

    public void BeginNameEdit()
    {
        EditableName = Layer.Name;
        IsEditingName = true;
    }

    public void CancelNameEdit()
    {
        EditableName = Layer.Name;
        IsEditingName = false;
    }

    public void CommitName()
    {
        // Blank names and changes of letter case alone are dropped. For example, editing "Walls"
        // to " walls " trims to "walls", which matches ignoring case, so the name stays as it was.
        var trimmedName = EditableName.Trim();
        IsEditingName = false;

        if (string.IsNullOrWhiteSpace(trimmedName) ||
            trimmedName.Equals(Layer.Name, StringComparison.OrdinalIgnoreCase))
        {
            EditableName = Layer.Name;
            return;
        }

        if (_sketchpad is not null)
        {
            // If the sketchpad refuses, the edit text reverts to the layer name. The explicit
            // notice refreshes bound controls whether or not the assignment raised one itself.
            if (!_sketchpad.RenameLayer(Layer.Id, trimmedName))
            {
                EditableName = Layer.Name;
                OnPropertyChanged(nameof(EditableName));
                return;
            }
        }
        else
        {
            Layer.Name = trimmedName;
        }

        // The name is read back from the layer, so EditableName shows exactly what the rename
        // stored.
        EditableName = Layer.Name;
        OnPropertyChanged(nameof(Name));
        _markDirty?.Invoke();
    }
}
