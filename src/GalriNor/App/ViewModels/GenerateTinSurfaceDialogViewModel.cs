/*
 * Backs a dialog that collects the settings for generating a TIN surface in a CAD drawing: where
 * the points come from (a named point group or manual selection), the mesh type, the surface name
 * and the layer name. The constructor cleans up the incoming group names and asks
 * TinSurfaceService for a surface name not yet used in the drawing. The TinName setter keeps
 * LayerName following a sanitized copy of the name until the user edits the layer name. OkCommand
 * runs TryBuildResult and raises either ValidationFailed with a message or RequestClose with the
 * result, while CancelCommand raises RequestClose with a fixed cancel result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CadImport;
using Collections;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels
{
    public sealed class GenerateTinSurfaceDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// HasValidPointGroups and TryBuildResult compare against this exact string to tell the
        /// placeholder apart from a real group.
        /// </summary>
        private const string NoPointGroupsPlaceholder = "(No point groups found)";

        private readonly TinSurfaceService _tinSurfaceService = new TinSurfaceService();

        private bool _usePointGroup = true;
        private bool _useManualSelection;
        private string _selectedPointGroup;
        private string _selectedMeshType = TinSurfaceService.MeshTypeDelaunay;
        private string _tinName = TinSurfaceService.DefaultName;
        /// <summary>
        /// If the constructor's TinName assignment changes the name, the TinName setter replaces
        /// this value with the sanitized new name.
        /// </summary>
        private string _layerName = TinSurfaceService.SanitizeSurfaceName(TinSurfaceService.DefaultName);

        /// <summary>
        /// True only while the TinName setter is writing LayerName, so the LayerName setter can
        /// tell that sync apart from an edit.
        /// </summary>
        private bool _isLayerNameSyncedFromTinName;
        /// <summary>
        /// Set by the first LayerName change that is not a sync and never cleared. After that,
        /// TinName changes no longer touch LayerName.
        /// </summary>
        private bool _isLayerNameDirty;

        private readonly CadDrawing _drawing;
        /// <summary>
        /// Backing delegates for the custom event accessors. They are invoked with ?., so having no
        /// subscriber is harmless.
        /// </summary>
        private Action<GenerateTinSurfaceDialogResult> _requestClose;
        private Action<string> _validationFailed;

        public GenerateTinSurfaceDialogViewModel(
            CadDrawing drawing,
            IEnumerable<string> pointGroups)
        {
            _drawing = drawing;

            // Drops null and blank names, trims, removes case-insensitive duplicates (keeping the
            // first) and sorts. For example [" B ", "a", "b", ""] becomes ["a", "B"].
            var incoming = pointGroups
                .Where(g => !string.IsNullOrWhiteSpace(g))
                .Select(g => g.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no groups, the placeholder is the only entry and is selected, and manual
            // selection is switched on. This leaves the combo disabled and keeps TryBuildResult
            // from rejecting the missing group.
            if (incoming.Count == 0)
            {
                PointGroups.Add(NoPointGroupsPlaceholder);
                _selectedPointGroup = NoPointGroupsPlaceholder;
                _usePointGroup = false;
                _useManualSelection = true;
            }
            else
            {
                foreach (var group in incoming)
                    PointGroups.Add(group);

                _selectedPointGroup = PointGroups[0];
            }

            MeshTypes = new ArrayReadOnlyList<string>(new[]
            {
                TinSurfaceService.MeshTypeDelaunay,
                TinSurfaceService.MeshTypeContour,
                TinSurfaceService.MeshTypeModifiedDelaunay
            });

            // Assigned through the property rather than the field, so LayerName picks up the
            // sanitized unique name.
            TinName = _tinSurfaceService.NextUniqueSurfaceName(_drawing, TinSurfaceService.NameBase);
            OkCommand = new RelayCommand(_ => Ok());
            CancelCommand = new RelayCommand(_ => Cancel());
        }

        public event Action<GenerateTinSurfaceDialogResult> RequestClose
        {
            add => _requestClose += value;
            remove => _requestClose -= value;
        }

        public event Action<string> ValidationFailed
        {
            add => _validationFailed += value;
            remove => _validationFailed -= value;
        }

        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }
        public ObservableCollection<string> PointGroups { get; } = new ObservableCollection<string>();
        public IReadOnlyList<string> MeshTypes { get; }

        /// <summary>
        /// The constructor never mixes the placeholder with real names, so checking the first entry
        /// is enough.
        /// </summary>
        public bool HasValidPointGroups => PointGroups.Count > 0 && PointGroups[0] != NoPointGroupsPlaceholder;

        public bool IsPointGroupComboEnabled => UsePointGroup && HasValidPointGroups;

        public bool UsePointGroup
        {
            get => _usePointGroup;
            set
            {
                // SetProperty returns false when the value is unchanged, which stops repeated
                // notifications. Clearing this flag leaves UseManualSelection as it is.
                if (!SetProperty(ref _usePointGroup, value, nameof(UsePointGroup)))
                    return;

                // Mutually exclusive radio behavior
                if (value)
                    UseManualSelection = false;

                OnPropertyChanged(nameof(IsPointGroupComboEnabled));
            }
        }

        public bool UseManualSelection
        {
            get => _useManualSelection;
            set
            {
                if (!SetProperty(ref _useManualSelection, value, nameof(UseManualSelection)))
                    return;

                // Mutually exclusive radio behavior
                if (value)
                {
                    // Writes the field instead of the property so the UsePointGroup setter does
                    // not run again. Its notifications are raised by hand.
                    _usePointGroup = false;
                    OnPropertyChanged(nameof(UsePointGroup));
                    OnPropertyChanged(nameof(IsPointGroupComboEnabled));
                }
            }
        }

        public string SelectedPointGroup
        {
            get => _selectedPointGroup;
            set => SetProperty(ref _selectedPointGroup, value, nameof(SelectedPointGroup));
        }

        public string SelectedMeshType
        {
            get => _selectedMeshType;
            set
            {
                // A null value falls back to Delaunay, and the supported flag is re-announced only
                // when the value actually changed.
                if (SetProperty(ref _selectedMeshType, value ?? TinSurfaceService.MeshTypeDelaunay, nameof(SelectedMeshType)))
                    OnPropertyChanged(nameof(IsSelectedMeshTypeSupported));
            }
        }

        public string TinName
        {
            get => _tinName;
            set
            {
                // A null name is stored as an empty string, which TryBuildResult later rejects as
                // missing.
                if (!SetProperty(ref _tinName, value ?? string.Empty, nameof(TinName)))
                    return;

                if (!_isLayerNameDirty)
                {
                    _isLayerNameSyncedFromTinName = true;
                    LayerName = TinSurfaceService.SanitizeSurfaceName(_tinName);
                    _isLayerNameSyncedFromTinName = false;
                }
            }
        }

        public string LayerName
        {
            get => _layerName;
            set
            {
                if (!SetProperty(ref _layerName, value ?? string.Empty, nameof(LayerName)))
                    return;

                // Any change outside the sync counts as a user edit, including clearing the layer
                // name.
                if (!_isLayerNameSyncedFromTinName)
                    _isLayerNameDirty = true;
            }
        }

        /// <summary>
        /// Only Delaunay passes. Contour and Modified Delaunay can be selected but fail in
        /// TryBuildResult.
        /// </summary>
        public bool IsSelectedMeshTypeSupported =>
            SelectedMeshType == TinSurfaceService.MeshTypeDelaunay;

        /// <summary>
        /// Runs the checks in order and stops at the first failure, returning its message with a
        /// null result. The order is: point group, empty name, name already in the drawing, mesh
        /// type, layer name. For example, a name that exists and a Contour mesh yields only the
        /// "already exists" message.
        /// </summary>
        public bool TryBuildResult(out GenerateTinSurfaceDialogResult result, out string error)
        {
            result = null;
            error = string.Empty;

            if (UsePointGroup)
            {
                if (!HasValidPointGroups || string.IsNullOrWhiteSpace(SelectedPointGroup)
                    || SelectedPointGroup == NoPointGroupsPlaceholder)
                {
                    error = "No point groups are available to select.";
                    return false;
                }
            }

            if (string.IsNullOrWhiteSpace(TinName))
            {
                error = "TIN Name is required.";
                return false;
            }

            // The lookup uses the untrimmed name, while the message and the result use the trimmed
            // one.
            if (_tinSurfaceService.HasTinSurface(_drawing, TinName))
            {
                error = $"TIN '{TinName.Trim()}' already exists. Choose a different name.";
                return false;
            }

            if (!IsSelectedMeshTypeSupported)
            {
                error = "Only Triangle Mesh (Delaunay) is currently supported.";
                return false;
            }

            // The layer name is validated with the same IsValidTinName rule used for surface
            // names.
            if (!TinSurfaceService.IsValidTinName(LayerName))
            {
                error = "Layer name cannot contain invalid characters and must be 255 characters or less.";
                return false;
            }

            // The point group is passed only in point-group mode; otherwise it is null. Both names
            // are trimmed.
            result = new GenerateTinSurfaceDialogResult(
                GenerateTinSurfaceDialogAction.Ok,
                UseManualSelection,
                UsePointGroup ? SelectedPointGroup : null,
                ResolveMeshType(SelectedMeshType),
                TinName.Trim(),
                LayerName.Trim());

            return true;
        }

        private void Ok()
        {
            if (!TryBuildResult(out var result, out var error))
            {
                _validationFailed?.Invoke(error);
                return;
            }

            _requestClose?.Invoke(result);
        }

        /// <summary>
        /// Ignores whatever the user entered and returns defaults, so callers should check the
        /// action before reading the other fields.
        /// </summary>
        private static GenerateTinSurfaceDialogResult BuildCancelResult()
        {
            return new GenerateTinSurfaceDialogResult(
                GenerateTinSurfaceDialogAction.Cancel,
                false,
                null,
                GenerateTinSurfaceMeshType.Delaunay,
                TinSurfaceService.DefaultName,
                TinSurfaceService.SanitizeSurfaceName(TinSurfaceService.DefaultName));
        }

        /// <summary>
        /// Matches exact strings, and any unrecognized value maps to Delaunay.
        /// </summary>
        private static GenerateTinSurfaceMeshType ResolveMeshType(string meshType)
        {
            if (meshType == TinSurfaceService.MeshTypeContour)
                return GenerateTinSurfaceMeshType.Contour;
            if (meshType == TinSurfaceService.MeshTypeModifiedDelaunay)
                return GenerateTinSurfaceMeshType.ModifiedDelaunay;
            return GenerateTinSurfaceMeshType.Delaunay;
        }

        private void Cancel()
        {
            _requestClose?.Invoke(BuildCancelResult());
        }
    }
}
