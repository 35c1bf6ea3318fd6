/*
 * Backs an object properties window. Once attached to a drawing and two callbacks, it turns the
 * current selection into a type description, a selected polyline vertex and editable property
 * sections, all supplied by _propertyCatalog. Until Attach runs, RefreshSections only updates the
 * description and the vertex. The same stored drawing drives quick selection: a dialog view model
 * is built from the drawing's entities, and the dialog's result is filtered through _entityQuery
 * and written back as the drawing's selection.
 */
namespace GalriNor.App.ViewModels
{
    using CadImport;
    using Collections;
    using Platform;
    using GalriNor.App.CAD.Entities;
    using GalriNor.App.Editor.Properties;
    using GalriNor.App.Models.Properties;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Workflows;

    public sealed class ObjectPropertiesWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplies the type description, the selected vertex and the property sections for a
        /// selection.
        /// </summary>
        private readonly PolylineVertexSelector _propertyCatalog = new();
        private readonly EntityQuery _entityQuery = new();

        private string _selectedType = ObjectPropertyKinds.NoSelection;
        private ScPoint? _currentPolylineVertex;
        /// <summary>
        /// The drawing and both callbacks are set together by Attach and stay null until then, so
        /// RefreshSections and the quick-select methods check them before using them.
        /// </summary>
        private CadDrawing? _document;
        private Action? _requestRender;
        private Action? _requestRefresh;

        private readonly ObservableCollection<ObjectPropertySection> _sections = new();

        public ObservableCollection<ObjectPropertySection> Sections => _sections;

        public string SelectedType
        {
            get => _selectedType;
            private set => SetProperty(ref _selectedType, value);
        }

        public ScPoint? CurrentPolylineVertex
        {
            get => _currentPolylineVertex;
            private set => SetProperty(ref _currentPolylineVertex, value);
        }

        /// <summary>
        /// The drawing and callbacks are stored before the refresh, so the refresh can build
        /// sections instead of returning early.
        /// </summary>
        public void Attach(CadDrawing document, IReadOnlyList<ScEntity> selectedEntities, Action requestRender, Action requestRefresh)
        {
            _document = document;
            _requestRender = requestRender;
            _requestRefresh = requestRefresh;
            RefreshSections(selectedEntities);
        }

        public void RefreshSections(IReadOnlyList<ScEntity> selectedEntities)
        {
            // Sections are cleared first, so an unattached view model shows no sections while
            // still reporting the selection's type and vertex.
            Sections.Clear();
            SelectedType = _propertyCatalog.DescribeEntities(selectedEntities);
            CurrentPolylineVertex = _propertyCatalog.GetSelectedVertex(selectedEntities);

            if (_document is null || _requestRender is null || _requestRefresh is null)
            {
                return;
            }

            // Each section receives the drawing and both callbacks, so edits made through a
            // section can request a render or a refresh.
            foreach (var section in _propertyCatalog.CreatePropertySections(
                         _document,
                         selectedEntities,
                         _requestRender,
                         _requestRefresh))
            {
                Sections.Add(section);
            }

            // After the sections are added, the vertex is read again and a SelectedType
            // notification is raised directly, whatever the description's value.
            CurrentPolylineVertex = _propertyCatalog.GetSelectedVertex(selectedEntities);
            OnPropertyChanged(nameof(SelectedType));
        }

        public QuickSelectDialogViewModel? CreateQuickSelectViewModel()
        {
            if (_document is null)
            {
                return null;
            }

            // The visible entities are copied into a list, while the current selection is passed
            // as it is.
            return new QuickSelectDialogViewModel(
                _document.VisibleEntities.ToList(),
                _document.Selection.SelectedEntities);
        }

        public int ApplyQuickSelect(QuickSelectDialogResult result)
        {
            if (_document is null)
            {
                return 0;
            }

            // The entire-drawing scope searches a copy of the visible entities, and any other
            // scope searches only the current selection.
            var candidateEntities = result.ApplyScope == Models.Selection.QuickSelectApplyScope.EntireDrawing
                ? _document.VisibleEntities.ToList()
                : _document.Selection.SelectedEntities;

            var matchedEntities = _entityQuery.Matches(candidateEntities, result.Filter);
            // Exclude keeps the candidates that did not match, and every other mode selects the
            // matches. For example, 10 candidates with 3 matches give 7 selected entities in
            // Exclude mode and 3 otherwise.
            IReadOnlyList<ScEntity> nextSelection = result.ApplyMode switch
            {
                Models.Selection.QuickSelectApplyMode.Exclude =>
                    new ListReadOnlyWrapper<ScEntity>(candidateEntities.Except(matchedEntities).ToList()),
                _ => matchedEntities,
            };

            // The new selection is applied against the full entity list, then only the render
            // callback is called. The returned count is the size of the new selection.
            _document.Selection.SetSelectionRange(_document.Entities, nextSelection);
            _requestRender?.Invoke();
            return nextSelection.Count;
        }
    }
}
