/*
 * Drives the Quick Select dialog. The caller hands in two entity snapshots. The user's scope,
 * object type, property, operator and value are kept here, and each change re-reads the candidate
 * values and recounts matches through EntityQuery against whichever snapshot the scope picks.
 * Setters cascade: changing the property resets the operator, and changing scope, object type or
 * property rebuilds Values before recounting. OK or Cancel ends by calling RequestClose with a
 * built result or null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Editor.Properties;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Selection;

namespace GalriNor.App.ViewModels;

// Complete Quick Select parameter set returned on OK: where to search, whether to include or exclude the matches,
// and the filter itself.
public sealed record QuickSelectDialogResult(
    QuickSelectApplyScope ApplyScope,
    QuickSelectApplyMode ApplyMode,
    SelectionFilter Filter);

// ViewModel for the Quick Select dialog. It owns the choice state and the live match count.
//
//   Entities, CurrentSelection
//       Snapshots supplied by the caller (PropertiesPanelViewModel.CreateQuickSelect).
//
//   RequestClose
//       Closes the owning dialog, handing back the result (null on Cancel).
public sealed class QuickSelectDialogViewModel:
    ViewModelBase
{
    /// <summary>
    /// Both snapshots are only read here; SearchEntities picks one of them for each values refresh
    /// and count.
    /// </summary>
    private readonly IReadOnlyList<ScEntity> entities;
    private readonly IReadOnlyList<ScEntity> selectionEntities;
    private QuickSelectApplyScope applyScope;
    /// <summary>
    /// Starts at the enum's default, not at the operator OperatorForProperty would give the initial
    /// property; it changes only through SelectedOperator.
    /// </summary>
    private FilterOperator selectedOperator;
    private QuickSelectApplyMode applyMode;
    private readonly ObservableCollection<string> objectTypes;
    private readonly ObservableCollection<string> properties;
    private readonly ObservableCollection<FilterOperator> operators;
    private readonly ObservableCollection<string> values;
    private readonly ICommand okCommand;
    private readonly ICommand cancelCommand;
    private readonly EntityQuery entityQuery = new EntityQuery();
    private Action<QuickSelectDialogResult> requestClose;
    private string selectedObjectType = EntityQuery.SurveyObjectEntireData;
    private string selectedProperty = EntityQuery.PropertyByFeature;
    private string filterValue = string.Empty;
    private string matchCountText = EntityQuery.MatchCountNone;
    private string valuePlaceholderText = EntityQuery.PromptSelectValueHtml;

    public QuickSelectDialogViewModel(IReadOnlyList<ScEntity> entities,
        IReadOnlyList<ScEntity> currentSelection)
    {
        this.entities = entities;
        selectionEntities = currentSelection;

        objectTypes = new ObservableCollection<string>();
        foreach (var objectType in EntityQuery.ObjectTypes)
        {
            objectTypes.Add(objectType);
        }

        properties = new ObservableCollection<string>();
        foreach (var property in EntityQuery.Properties)
        {
            properties.Add(property);
        }

        operators = new ObservableCollection<FilterOperator>();
        foreach (var filterOperator in EntityQuery.Operators)
        {
            operators.Add(filterOperator);
        }

        values = new ObservableCollection<string>();

        okCommand = new RelayCommand(OkRequested);
        cancelCommand = new RelayCommand(CancelRequested);

        // Values must be rebuilt before the first count, because RefreshValues may set filterValue
        // to the first available value, and the count filters by it.
        RefreshValues();
        RefreshMatchCount();
    }

    public ObservableCollection<string> ObjectTypes => objectTypes;

    public ObservableCollection<string> Properties => properties;

    public ObservableCollection<FilterOperator> Operators => operators;

    public ObservableCollection<string> Values => values;

    public ICommand OkCommand => okCommand;

    public ICommand CancelCommand => cancelCommand;

    public Action<QuickSelectDialogResult> RequestClose
    {
        get => requestClose;
        set => requestClose = value;
    }

    /// <summary>
    /// The setter ignores false, so a radio button being unchecked never changes the scope; only
    /// the one being checked assigns it, and ApplyScope then raises change notices for both flags.
    /// </summary>
    public bool IsEntireDrawing
    {
        get => applyScope == QuickSelectApplyScope.EntireDrawing;
        set
        {
            if (value)
            {
                ApplyScope = QuickSelectApplyScope.EntireDrawing;
            }
        }
    }

    public bool IsCurrentSelection
    {
        get => applyScope == QuickSelectApplyScope.CurrentSelection;
        set
        {
            if (value)
            {
                ApplyScope = QuickSelectApplyScope.CurrentSelection;
            }
        }
    }

    /// <summary>
    /// Same radio pattern as the scope pair, driving ApplyMode.
    /// </summary>
    public bool IsIncludeMode
    {
        get => applyMode == QuickSelectApplyMode.Include;
        set
        {
            if (value)
            {
                ApplyMode = QuickSelectApplyMode.Include;
            }
        }
    }

    public bool IsExcludeMode
    {
        get => applyMode == QuickSelectApplyMode.Exclude;
        set
        {
            if (value)
            {
                ApplyMode = QuickSelectApplyMode.Exclude;
            }
        }
    }

    public string SelectedObjectType
    {
        get => selectedObjectType;
        set
        {
            // A null or blank choice falls back to the entire-data object type. Values and count
            // refresh only when SetProperty reports a real change.
            if (SetProperty(ref selectedObjectType, string.IsNullOrWhiteSpace(value)
                ? EntityQuery.SurveyObjectEntireData
                : value))
            {
                RefreshValues();
                RefreshMatchCount();
            }
        }
    }

    public string SelectedProperty
    {
        get => selectedProperty;
        set
        {
            if (SetProperty(ref selectedProperty, string.IsNullOrWhiteSpace(value)
                ? EntityQuery.PropertyByFeature
                : value))
            {
                // The operator is reset first; if it differs, its setter recounts against the old
                // value list, and the recount below runs again after RefreshValues may have
                // replaced the filter value.
                SelectedOperator = OperatorForProperty(selectedProperty);
                RefreshValues();
                RefreshMatchCount();
            }
        }
    }

    public FilterOperator SelectedOperator
    {
        get => selectedOperator;
        set
        {
            if (SetProperty(ref selectedOperator, value))
            {
                RefreshMatchCount();
            }
        }
    }

    public string FilterValue
    {
        get => filterValue;
        set
        {
            // Null is stored as an empty string, so filterValue is never null.
            if (SetProperty(ref filterValue, value ?? string.Empty))
            {
                RefreshMatchCount();
            }
        }
    }

    public string MatchCountText
    {
        get => matchCountText;
        private set => SetProperty(ref matchCountText, value);
    }

    public string ValuePlaceholderText
    {
        get => valuePlaceholderText;
        private set => SetProperty(ref valuePlaceholderText, value);
    }

    public QuickSelectApplyScope ApplyScope
    {
        get => applyScope;
        private set
        {
            if (SetProperty(ref applyScope, value))
            {
                OnPropertyChanged(nameof(IsEntireDrawing));
                OnPropertyChanged(nameof(IsCurrentSelection));
                RefreshValues();
                RefreshMatchCount();
            }
        }
    }

    public QuickSelectApplyMode ApplyMode
    {
        get => applyMode;
        private set
        {
            // No values refresh or recount here: the count shows raw matches whatever the mode,
            // and Include or Exclude is applied only after the dialog returns, in
            // PropertiesPanelViewModel.ApplyQuickSelect.
            if (SetProperty(ref applyMode, value))
            {
                OnPropertyChanged(nameof(IsIncludeMode));
                OnPropertyChanged(nameof(IsExcludeMode));
            }
        }
    }

    /// <summary>
    /// Builds from the current property values, so the live count and the OK result use the same
    /// filter.
    /// </summary>
    public QuickSelectDialogResult BuildResult()
    {
        var filter = new SelectionFilter
        {
            ObjectType = SelectedObjectType,
            Property = SelectedProperty,
            Operator = SelectedOperator,
            Value = FilterValue
        };

        return new QuickSelectDialogResult(ApplyScope, ApplyMode, filter);
    }

    private void RefreshValues()
    {
        var searchEntities = SearchEntities();
        var extractedValues = entityQuery.GetDistinctPropertyValues(searchEntities, SelectedObjectType, SelectedProperty);
        values.Clear();
        foreach (var value in extractedValues)
        {
            values.Add(value);
        }

        // With no values, the placeholder tells the user all values are accepted; otherwise it
        // prompts for a choice.
        ValuePlaceholderText = values.Count == 0
            ? EntityQuery.AllValuesPlaceholder
            : EntityQuery.PromptSelectValueHtml;

        if (values.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(filterValue))
            {
                // Written to the field with a manual notice rather than through FilterValue, so no
                // extra count runs; every caller recounts right after RefreshValues.
                filterValue = string.Empty;
                OnPropertyChanged(nameof(FilterValue));
            }
            return;
        }

        // A value already chosen is kept if it matches a listed value, ignoring case; otherwise
        // the first listed value is taken. With values ["Tree", "Wall"], "wall" stays, while
        // "Fence" or a blank becomes "Tree".
        if (string.IsNullOrWhiteSpace(filterValue) ||
            !values.Any(value => value.Equals(filterValue, StringComparison.OrdinalIgnoreCase)))
        {
            filterValue = values[0];
            OnPropertyChanged(nameof(FilterValue));
        }
    }

    private void RefreshMatchCount()
    {
        var matchCount = entityQuery.Matches(SearchEntities(), BuildResult().Filter).Count;
        // Exactly one match shows the one-match text on its own; any other count is prefixed, so 0
        // gives "0" and 3 gives "3", each followed by the plural suffix.
        MatchCountText = matchCount == 1
            ? EntityQuery.MatchCountOneSuffix
            : $"{matchCount}{EntityQuery.MatchCountSuffix}";
    }

    private IReadOnlyList<ScEntity> SearchEntities()
    {
        // Any scope other than CurrentSelection searches the full visible-entity snapshot.
        return ApplyScope == QuickSelectApplyScope.CurrentSelection ? selectionEntities : entities;
    }

    private static FilterOperator OperatorForProperty(string propertyName)
    {
        // Description and Name get a substring match by default; every other property gets an
        // exact match.
        return propertyName == SurveyObjectProperties.Description || propertyName == SurveyObjectProperties.Name
            ? FilterOperator.Contains
            : FilterOperator.Equal;
    }

    private void OkRequested(object parameter)
    {
        // The dialog's owner receives the result; with no RequestClose set, OK does nothing.
        requestClose?.Invoke(BuildResult());
    }

    private void CancelRequested(object parameter)
    {
        // Null marks Cancel to the caller.
        requestClose?.Invoke(null);
    }
}
