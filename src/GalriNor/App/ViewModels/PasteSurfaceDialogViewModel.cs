/*
 * Backs a dialog that picks a target and a source TIN surface from a drawing, then names the new
 * surface and its layer. The constructor wires the OK and Cancel commands, then loads the
 * surfaces, preselects two of them and seeds suggested names. Changing either selection
 * re-suggests names, and editing the TIN name can carry over into the layer name. Flags and the
 * last suggestions decide whether a user-typed value is kept. Every property change reruns
 * validation, which refreshes the OK command's enabled state and the status line, and RequestClose
 * reports the chosen result, or null on cancel.
 */
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Terrain;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace GalriNor.App.ViewModels
{
    public sealed class PasteSurfaceDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Names of surfaces already in the drawing, compared case-insensitively, so a new name
        /// that matches one in any casing is rejected.
        /// </summary>
        private readonly HashSet<string> _existingTinNames = new(StringComparer.OrdinalIgnoreCase);
        private readonly RelayCommand _okCommand;
        private PasteSurfaceMeshInfo? _selectedTargetMesh;
        private PasteSurfaceMeshInfo? _selectedSourceMesh;
        private string _newTinName = string.Empty;
        private string _newLayerName = string.Empty;
        private bool _createWireframe;
        private string _statusText = string.Empty;
        /// <summary>
        /// _autoTinName and _autoLayerName become true, outside synchronization, when the user sets
        /// a value that differs from the last suggestion; after that, suggestions no longer
        /// overwrite the value unless it is blank.
        /// </summary>
        private bool _autoTinName = true;
        private bool _autoLayerName = true;
        /// <summary>
        /// Set while code writes suggested names, so the setters don't treat those writes as user
        /// edits.
        /// </summary>
        private bool _isSynchronizingAutoNames;
        private string _lastSuggestedTinName = string.Empty;
        private string _lastSuggestedLayerName = string.Empty;

        public PasteSurfaceDialogViewModel(CadDrawing? drawing)
        {
            // OK is enabled only while CanOk_Click passes; Cancel has no condition.
            _okCommand = new RelayCommand(_ => Ok_Click(), _ => CanOk_Click());
            OkCommand = _okCommand;
            CancelCommand = new RelayCommand(_ => Cancel_Click(), null);

            // Loading runs last because it sets the selections, and their setters use the OK
            // command created above.
            LoadMeshes(drawing);
        }

        public event Action<PasteSurfaceDialogResult?>? RequestClose;

        public ObservableCollection<PasteSurfaceMeshInfo> Meshes { get; } = new();

        public ICommand OkCommand { get; }

        public ICommand CancelCommand { get; }

        public PasteSurfaceMeshInfo? SelectedTargetMesh
        {
            get => _selectedTargetMesh;
            set
            {
                // SetProperty returns false when the value is unchanged, so re-selecting the same
                // mesh does not re-suggest names or revalidate.
                if (!SetProperty(ref _selectedTargetMesh, value))
                {
                    return;
                }

                SyncSuggestedNames();
                NotifyValidationState();
            }
        }

        public PasteSurfaceMeshInfo? SelectedSourceMesh
        {
            get => _selectedSourceMesh;
            set
            {
                if (!SetProperty(ref _selectedSourceMesh, value))
                {
                    return;
                }

                SyncSuggestedNames();
                NotifyValidationState();
            }
        }

        public string NewTinName
        {
            get => _newTinName;
            set
            {
                if (!SetProperty(ref _newTinName, value ?? string.Empty))
                {
                    return;
                }

                // Only a write made outside a synchronization counts as a user edit; typing back
                // exactly the last suggestion returns the name to automatic suggestion.
                if (!_isSynchronizingAutoNames)
                {
                    _autoTinName = !NewTinName.Equals(_lastSuggestedTinName, StringComparison.Ordinal);
                }

                // A changed TIN name can flow on into the layer name; SyncLayerNameFromTinName
                // decides whether it does.
                SyncLayerNameFromTinName();
                NotifyValidationState();
            }
        }

        public string NewLayerName
        {
            get => _newLayerName;
            set
            {
                if (!SetProperty(ref _newLayerName, value ?? string.Empty))
                {
                    return;
                }

                if (!_isSynchronizingAutoNames)
                {
                    _autoLayerName = !NewLayerName.Equals(_lastSuggestedLayerName, StringComparison.Ordinal);
                }

                NotifyValidationState();
            }
        }

        public bool CreateWireframe
        {
            get => _createWireframe;
            set => SetProperty(ref _createWireframe, value);
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value ?? string.Empty);
        }

        private void LoadMeshes(CadDrawing? drawing)
        {
            // Surfaces come from TinSurfaceService; blank surface names are not recorded as taken.
            var availableMeshes = new TinSurfaceService()
                .GetTinSurfaces(drawing)
                .ToList();

            foreach (var tin in availableMeshes)
            {
                if (!string.IsNullOrWhiteSpace(tin.Surface.Name))
                {
                    _existingTinNames.Add(tin.Surface.Name);
                }
            }

            // Sorted case-insensitively by TIN name, then layer, then handle, so the list order
            // does not depend on the order of the drawing.
            foreach (var tin in availableMeshes
                .Select(tin => new PasteSurfaceMeshInfo(
                    tin.Id,
                    "TIN",
                    tin.LayerName,
                    tin.EnsureHandle(),
                    tin.Surface.Name))
                .OrderBy(static mesh => mesh.TinName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(static mesh => mesh.Layer, StringComparer.OrdinalIgnoreCase)
                .ThenBy(static mesh => mesh.Handle, StringComparer.OrdinalIgnoreCase))
            {
                Meshes.Add(tin);
            }

            if (Meshes.Count > 0)
            {
                SelectedTargetMesh = Meshes[0];
            }

            // With two or more surfaces the source defaults to the second entry, so three surfaces
            // give target index 0 and source index 1. With exactly one surface, both selections
            // point at it, which validation reports as needing different surfaces.
            if (Meshes.Count > 1)
            {
                SelectedSourceMesh = Meshes[Math.Min(1, Meshes.Count - 1)];
            }
            else if (Meshes.Count > 0)
            {
                SelectedSourceMesh = Meshes[0];
            }

            // Plural suffix: one surface gives "Found 1 surface", three give "Found 3 surfaces".
            StatusText = Meshes.Count == 0
                ? "No surfaces were found in the loaded drawing."
                : $"Found {Meshes.Count} surface{(Meshes.Count == 1 ? string.Empty : "s")} in the current drawing.";

            SyncSuggestedNames();
            NotifyValidationState();
        }

        /// <summary>
        /// Builds a TIN name from the two selected names, using placeholders when a selection is
        /// missing, and derives a layer name by sanitizing it. For example, target "Ground" and
        /// source "Design" suggest "Ground + Design" as the TIN name.
        /// </summary>
        private void SyncSuggestedNames()
        {
            string targetName = SelectedTargetMesh?.TinName ?? "Target TIN";
            string sourceName = SelectedSourceMesh?.TinName ?? "Source TIN";
            string suggestedTinName = (targetName + " + " + sourceName).Replace("??", "+", StringComparison.Ordinal);
            string suggestedLayerName = TinSurfaceService.SanitizeSurfaceName(suggestedTinName);

            _isSynchronizingAutoNames = true;
            try
            {
                // The suggestion replaces the TIN name only when the name is blank or not flagged
                // as a user edit.
                if (!_autoTinName || string.IsNullOrWhiteSpace(NewTinName))
                {
                    NewTinName = suggestedTinName;
                    _autoTinName = false;
                }

                // The layer name is also replaced when it still equals the previous suggestion, so
                // a layer the user never touched keeps following the selections.
                if (!_autoLayerName || string.IsNullOrWhiteSpace(NewLayerName) || NewLayerName.Equals(_lastSuggestedLayerName, StringComparison.Ordinal))
                {
                    NewLayerName = suggestedLayerName;
                    _autoLayerName = false;
                }

                // Recorded after the writes, so later user edits are compared against the newest
                // suggestions.
                _lastSuggestedTinName = suggestedTinName;
                _lastSuggestedLayerName = suggestedLayerName;
            }
            finally
            {
                _isSynchronizingAutoNames = false;
            }
        }

        /// <summary>
        /// Makes the layer name follow the trimmed, sanitized TIN name. It does not do so when the
        /// layer holds a non-blank, user-edited value that differs from the last layer suggestion.
        /// </summary>
        private void SyncLayerNameFromTinName()
        {
            string suggestedLayerName = TinSurfaceService.SanitizeSurfaceName(NewTinName.Trim());

            if (_autoLayerName && (!string.IsNullOrWhiteSpace(NewLayerName) && !NewLayerName.Equals(_lastSuggestedLayerName, StringComparison.Ordinal)))
            {
                return;
            }

            _isSynchronizingAutoNames = true;
            try
            {
                NewLayerName = suggestedLayerName;
                _autoLayerName = false;
                // Stored as the last suggestion, so the next TIN edit still recognizes this layer
                // name as automatic.
                _lastSuggestedLayerName = suggestedLayerName;
            }
            finally
            {
                _isSynchronizingAutoNames = false;
            }
        }

        private void Ok_Click()
        {
            if (!TryBuildResult())
            {
                return;
            }

            // TryBuildResult has already confirmed that both selections are non-null. The names
            // are passed trimmed, matching how they were validated.
            RequestClose?.Invoke(new PasteSurfaceDialogResult(
                SelectedTargetMesh!,
                SelectedSourceMesh!,
                NewTinName.Trim(),
                NewLayerName.Trim(),
                CreateWireframe));
        }

        /// <summary>
        /// Runs the same checks as CanOk_Click in the same order, and also writes a status message
        /// for the first check that fails.
        /// </summary>
        private bool TryBuildResult()
        {
            if (SelectedTargetMesh is null || SelectedSourceMesh is null)
            {
                StatusText = "Select both source surfaces to paste the result.";
                return false;
            }

            if (SelectedTargetMesh.EntityId == SelectedSourceMesh.EntityId)
            {
                StatusText = "Target TIN and Source TIN must be different.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(NewTinName))
            {
                StatusText = "Enter a new TIN name.";
                return false;
            }

            // Checked on the trimmed name against the case-insensitive set, so " ground " counts
            // as taken when "Ground" exists.
            if (_existingTinNames.Contains(NewTinName.Trim()))
            {
                StatusText = "TIN already exists: " + NewTinName.Trim();
                return false;
            }

            if (string.IsNullOrWhiteSpace(NewLayerName))
            {
                StatusText = "Enter a layer name.";
                return false;
            }

            // The layer name is checked with the TIN-name validity rule.
            if (!TinSurfaceService.IsValidTinName(NewLayerName.Trim()))
            {
                StatusText = "Layer name contains invalid characters.";
                return false;
            }

            return true;
        }

        private bool CanOk_Click()
        {
            return SelectedTargetMesh is not null
                && SelectedSourceMesh is not null
                && SelectedTargetMesh.EntityId != SelectedSourceMesh.EntityId
                && !string.IsNullOrWhiteSpace(NewTinName)
                && !_existingTinNames.Contains(NewTinName.Trim())
                && !string.IsNullOrWhiteSpace(NewLayerName)
                && TinSurfaceService.IsValidTinName(NewLayerName.Trim());
        }

        /// <summary>
        /// Refreshes OK's enabled state, then shows the first problem found, or the surface count
        /// when none applies. Blank names produce no message here; they only keep OK disabled.
        /// </summary>
        private void NotifyValidationState()
        {
            _okCommand.RaiseCanExecuteChanged();

            if (Meshes.Count == 0)
            {
                StatusText = "No surfaces were found in the loaded drawing.";
                return;
            }

            if (SelectedTargetMesh is not null
                && SelectedSourceMesh is not null
                && SelectedTargetMesh.EntityId == SelectedSourceMesh.EntityId)
            {
                StatusText = "Target TIN and Source TIN must be different.";
                return;
            }

            if (!string.IsNullOrWhiteSpace(NewTinName) && _existingTinNames.Contains(NewTinName.Trim()))
            {
                StatusText = "TIN already exists: " + NewTinName.Trim();
                return;
            }

            if (!string.IsNullOrWhiteSpace(NewLayerName) && !TinSurfaceService.IsValidTinName(NewLayerName.Trim()))
            {
                StatusText = "Layer name contains invalid characters.";
                return;
            }

            StatusText = $"Found {Meshes.Count} surface{(Meshes.Count == 1 ? string.Empty : "s")} in the current drawing.";
        }

        private void Cancel_Click()
        {
            RequestClose?.Invoke(null);
        }
    }

    /// <summary>
    /// Describes one surface offered in the dialog; EntityId is what the dialog uses to tell the
    /// target and the source apart.
    /// </summary>
    public sealed record PasteSurfaceMeshInfo(
        Guid EntityId,
        string MeshType,
        string Layer,
        string Handle,
        string? TinName = null)
    {
        public string DisplayText
        {
            get
            {
                // For example, no TinName, layer "L1" and handle "2F" display as "Unnamed surface
                // - L1 - 2F".
                string label = string.IsNullOrWhiteSpace(TinName) ? "Unnamed surface" : TinName!;
                return label + " - " + Layer + " - " + Handle;
            }
        }

        /// <summary>
        /// Lets lists that render items by ToString show the same text as DisplayText.
        /// </summary>
        public override string ToString() => DisplayText;
    }
}
