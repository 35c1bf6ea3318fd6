using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using CadImport;
using Collections;
using Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Editor.Properties;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Properties;
using GalriNor.App.Models.Selection;
using Workflows;

namespace GalriNor.App.ViewModels;

// ViewModel for the Properties panel. Without a bound drawing only the selection type is shown; once a drawing is
// bound the panel lists the property sections of the selected entities and can run Quick Select.
public sealed class PropertiesPanelViewModel:
    ViewModelBase
{
    private CadDrawing drawing;
    private Action projectChanged;
    private Action closeAction;

    private readonly ICommand closeCommand;
    private Action requestClose;
    private readonly PolylineVertexSelector objectReader = new PolylineVertexSelector();
    private readonly EntityQuery quickSelect = new EntityQuery();
    private string selectedType = ObjectPropertyKinds.NoSelection;
    private readonly ObservableCollection<ObjectPropertySection> sections = new ObservableCollection<ObjectPropertySection>();

    public PropertiesPanelViewModel()
    {
        closeCommand = new RelayCommand(CloseRequested);
    }

    public ObservableCollection<ObjectPropertySection> Sections => sections;

    public ICommand CloseCommand => closeCommand;

    public Action RequestClose
    {
        get => requestClose;
        set => requestClose = value;
    }

    // Shown as the panel subtitle: a description of the selected entities.
    public string SelectedType
    {
        get => selectedType;
        private set => SetProperty(ref selectedType, value);
    }

    public void Bind(CadDrawing cadDrawing, IReadOnlyList<ScEntity> selectionEntities, Action changed, Action closed)
    {
        drawing = cadDrawing;
        projectChanged = changed;
        closeAction = closed;
        RefreshSections(selectionEntities);
    }

    // Rebuilds the sections from the current selection.
    public void RefreshSections(IReadOnlyList<ScEntity> selectionEntities)
    {
        sections.Clear();
        SelectedType = objectReader.DescribeEntities(selectionEntities);

        // The selection description is updated even when unbound, but sections need all three
        // bound values, so they stay empty until Bind runs.
        if (drawing == null || projectChanged == null || closeAction == null)
        {
            return;
        }

        foreach (var section in objectReader.CreatePropertySections(drawing, selectionEntities, projectChanged, closeAction))
        {
            sections.Add(section);
        }

        // ObjectIconPath is raised by name even though no such property is declared in this class.
        OnPropertyChanged("ObjectIconPath");
    }

    // Quick Select does not mutate anything until the dialog returns a result, so building its ViewModel needs the
    // drawing only for the selection and visible-entity snapshots.
    public QuickSelectDialogViewModel CreateQuickSelect()
    {
        // Visible entities are copied so the dialog's counts do not shift if the drawing changes
        // while it is open; the selection list is passed as it stands.
        return drawing == null
            ? null
            : new QuickSelectDialogViewModel(new List<ScEntity>(drawing.VisibleEntities),
                drawing.Selection.SelectedEntities);
    }

    // Applies a Quick Select result to the drawing's selection: this method chooses the snapshot to search and
    // commits the resulting entities through the selection.
    public int ApplyQuickSelect(QuickSelectDialogResult result)
    {
        if (drawing == null)
        {
            return 0;
        }

        // Any scope other than CurrentSelection searches a fresh copy of the visible entities, so
        // entities hidden at apply time are never matched.
        var searchEntities = result.ApplyScope != QuickSelectApplyScope.CurrentSelection
            ? new List<ScEntity>(drawing.VisibleEntities)
            : drawing.Selection.SelectedEntities;
        var matches = quickSelect.Matches(searchEntities, result.Filter);
        // Exclude keeps the searched entities that did not match. Excluding 2 of a 5-entity
        // selection leaves 3 selected.
        var selectedEntities = result.ApplyMode != QuickSelectApplyMode.Exclude
            ? matches
            : ExcludeMatches(searchEntities, matches);

        // The new set replaces the selection outright; in CurrentSelection scope the result is
        // always a subset of the old selection.
        drawing.Selection.SetSelectionRange(drawing.Entities, selectedEntities);
        projectChanged?.Invoke();
        // The count reflects what was committed, which in Exclude mode is the non-matching
        // remainder.
        return selectedEntities.Count;
    }

    private static IReadOnlyList<ScEntity> ExcludeMatches(IReadOnlyList<ScEntity> searchEntities,
        IReadOnlyList<ScEntity> matches)
    {
        var entities = new List<ScEntity>();
        // Except also removes duplicates from searchEntities, so a repeated entity appears once in
        // the result.
        entities.AddRange(System.Linq.Enumerable.Except(searchEntities, matches));
        return new ListReadOnlyWrapper<ScEntity>(entities);
    }

    private void CloseRequested(object parameter)
    {
        requestClose?.Invoke();
    }
}
