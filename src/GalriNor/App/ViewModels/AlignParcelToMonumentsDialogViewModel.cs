/*
 * Backs a dialog that aligns a selected parcel's vertices to surveyed monument points in a CAD
 * drawing. The user picks a parcel vertex and a survey point as a base pair, and
 * RefreshPreviewForSelectionChange runs after any change of mode, target, option or selection. It
 * solves a transform through AlignmentBuilder, applies it to the drawing at once, matches the
 * remaining points, and fills the result rows and the summary. Each applied transform is pushed
 * onto the session state with before and after snapshots, which undo, redo, reset and restore then
 * use. Commands that need input from the drawing only set LastAction and raise RequestClose with
 * true, and the public Load, Select and Set methods take that input back in.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Alignment;
using Avalonia.Threading;
using CadImport;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels
{
  public sealed partial class AlignParcelToMonumentsDialogViewModel : ViewModelBase
  {
    /// <summary>
    /// Shown whenever ClearRotationReference drops both manual rotation points.
    /// </summary>
    private const string NoRotationReferenceText = "No rotation reference selected.";

    private readonly AlignmentBuilder _alignmentBuilder;
    private readonly CadDrawing _drawing;
    private readonly CadNodSidecarData _sidecar;
    /// <summary>
    /// Parcel entities from the last BuildParcels call; they are re-selected in the drawing and
    /// used again as input when the editable preview is rebuilt.
    /// </summary>
    private readonly List<ScEntity> _selectedParcelObjects = [];
    /// <summary>
    /// Working list behind the bound ParcelVertices collection; ReplaceItems copies it into the UI
    /// list after every change.
    /// </summary>
    private readonly List<ParcelVertexItem> _parcelVertices = [];
    private readonly List<SurveyPointItem> _surveyPoints = [];
    /// <summary>
    /// Ids of the error labels drawn for the current preview. They are deleted before the next
    /// preview, when labelling is switched off and when markup is removed.
    /// </summary>
    private readonly List<Guid> _labelEntityIds = [];
    /// <summary>
    /// Holds the undo and redo records and the snapshots of entities as they were before this
    /// session first moved them.
    /// </summary>
    private readonly ApmAlignmentSessionState _sessionState = new();
    /// <summary>
    /// Bound lists are typed as object, so the selected values below are objects too, and only a
    /// ParcelVertexItem or SurveyPointItem counts as a base point.
    /// </summary>
    private readonly ObservableCollection<object> _parcelVertexItems = [];
    private readonly ObservableCollection<object> _surveyPointItems = [];
    private readonly ObservableCollection<ApmResultRow> _results = [];
    private readonly RelayCommand _undoCommand;
    private readonly RelayCommand _redoCommand;
    private readonly RelayCommand _resetCommand;
    private readonly RelayCommand _restoreAndAddCommand;
    private object? _selectedParcelVertex;
    private object? _selectedSurveyPoint;
    /// <summary>
    /// While true, the public selection setters stop after storing the value, so writes made by
    /// this class do not count as user picks or start another preview.
    /// </summary>
    private bool _isSelectionSync;
    /// <summary>
    /// Must be true together with the survey flag, and both selections must be real items, for
    /// HasExplicitBasePair to hold.
    /// </summary>
    private bool _isFirstParcelExplicitlySelected;
    private bool _isFirstSurveyExplicitlySelected;
    /// <summary>
    /// Pairs from the last solved preview. FindClosestPoint and FindClosestVertex prefer them over
    /// raw distance, and each preview clears them before it solves.
    /// </summary>
    private IReadOnlyList<PairResult> _lastMatchedPairs = [];
    private AlignmentTarget _selectedAlignmentTarget;
    private AlignmentMode _selectedAlignmentMode;
    private bool _fixBasePoint;
    private bool _lockedPairedPoints;
    private bool _labelErrorsToDrawing;
    /// <summary>
    /// Kept as text for binding; GetAllowableError parses it and falls back to 0.1.
    /// </summary>
    private string _allowableError = "0.1";
    private string _summary = "Select one closed parcel and association points.";
    private string _rotationReference = NoRotationReferenceText;
    private string _lastAction = string.Empty;
    /// <summary>
    /// Manual rotation reference: the first point is the counterpart's collected coordinate and the
    /// second is where it should land.
    /// </summary>
    private ScPoint? _firstBasePoint;
    private ScPoint? _secondBasePoint;
    /// <summary>
    /// Result currently applied to the drawing. GetTransformedVertexPoint and
    /// GetTransformedMonumentPoint apply it to the items so that lookups match the moved geometry.
    /// </summary>
    private ApmAlignmentResult? _appliedReferenceRotationResult;
    private System.Collections.Generic.IReadOnlyList<ScEntity> _appliedTransformTargets =
        System.Array.Empty<ScEntity>();
    /// <summary>
    /// Identifies the applied result. A solve with an equal signature is not applied again, and the
    /// pending undo record is only popped when its signature matches this one.
    /// </summary>
    private string _appliedTransformSignature = string.Empty;
    /// <summary>
    /// One-shot start number; CreateStakePoints uses it once and then clears it.
    /// </summary>
    private int? _pendingStakePointStartingNumber;
    /// <summary>
    /// Both coordinates must be set for HasSavedDialogPosition to report a stored position.
    /// </summary>
    private int? _savedDialogPositionX;
    private int? _savedDialogPositionY;

    /// <summary>
    /// Parameter names differ from the fields they fill; the fields' names are used in the rest of
    /// the class.
    /// </summary>
    internal AlignParcelToMonumentsDialogViewModel(
        AlignmentBuilder monumentAdapter,
        CadDrawing modifier,
        CadNodSidecarData sidecar)
    {
      _alignmentBuilder = monumentAdapter;
      _drawing = modifier;
      _sidecar = sidecar;
      SelectParcelsCommand = new RelayCommand(RequestSelectParcels);
      SelectSurveyPointsCommand = new RelayCommand(RequestSelectSurveyPoints);
      PickParcelVertexCommand = new RelayCommand(RequestPickParcelVertex);
      PickSurveyPointCommand = new RelayCommand(RequestPickSurveyPoint);
      PickRotationReferenceCommand = new RelayCommand(RequestPickRotationReference);
      RemoveSurveyPointsCommand = new RelayCommand(RequestRemoveSurveyPoints);
      CreateStakePointsCommand = new RelayCommand(RequestCreateStakePoints);
      // The four commands with a CanExecute check are kept in fields so that RefreshCommandStates
      // can raise CanExecuteChanged on them.
      _restoreAndAddCommand = new RelayCommand(_ => RestoreOriginalAndAddObjects(), _ => CanRestoreOriginalAndAddObjects);
      RestoreOriginalAndAddObjectsCommand = _restoreAndAddCommand;
      GridConvergenceSettingsCommand = new RelayCommand(RequestGridConvergenceSettings);
      ClearBasePairCommand = new RelayCommand(_ => ClearBasePair());
      _undoCommand = new RelayCommand(_ => Undo(), _ => CanUndo);
      _redoCommand = new RelayCommand(_ => Redo(), _ => CanRedo);
      _resetCommand = new RelayCommand(_ => Reset(), _ => CanReset);
      UndoCommand = _undoCommand;
      RedoCommand = _redoCommand;
      ResetCommand = _resetCommand;
      // Closing passes false, while every action request passes true through CompleteWithAction.
      CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(false));
      // Runs last. No base pair exists yet, so each setter it calls only clears results before
      // HasExplicitBasePair stops the preview.
      InferPreviousSelections();
    }

    public event System.Action<bool>? RequestClose;

    public event System.Action? DrawingRefreshRequested;

    public ObservableCollection<object> ParcelVertices => _parcelVertexItems;

    public ObservableCollection<object> SurveyPoints => _surveyPointItems;

    public ObservableCollection<ApmResultRow> Results => _results;

    public ICommand SelectParcelsCommand { get; }

    public ICommand SelectSurveyPointsCommand { get; }

    public ICommand UndoCommand { get; }

    public ICommand RedoCommand { get; }

    public ICommand ResetCommand { get; }

    public ICommand RestoreOriginalAndAddObjectsCommand { get; }

    public ICommand PickParcelVertexCommand { get; }

    public ICommand PickSurveyPointCommand { get; }

    public ICommand ClearBasePairCommand { get; }

    public ICommand PickRotationReferenceCommand { get; }

    public ICommand GridConvergenceSettingsCommand { get; }

    public ICommand RemoveSurveyPointsCommand { get; }

    public ICommand CreateStakePointsCommand { get; }

    public ICommand CloseCommand { get; }

    public string LastAction
    {
      get { return _lastAction; }
      private set { _lastAction = value; }
    }

    public int? PendingStakePointStartingNumber => _pendingStakePointStartingNumber;

    /// <summary>
    /// SavedDialogPositionX and SavedDialogPositionY report 0 while no position is stored.
    /// </summary>
    public bool HasSavedDialogPosition => _savedDialogPositionX.HasValue && _savedDialogPositionY.HasValue;

    public int SavedDialogPositionX => _savedDialogPositionX ?? 0;

    public int SavedDialogPositionY => _savedDialogPositionY ?? 0;

    public string ParcelCountText
    {
      get { return _selectedParcelObjects.Count.ToString(CultureInfo.InvariantCulture) + ObjectSelectionText.ParcelCountSuffix; }
    }

    public string SurveyCountText
    {
      get { return _surveyPoints.Count.ToString(CultureInfo.InvariantCulture) + ObjectSelectionText.SurveyCountSuffix; }
    }

    /// <summary>
    /// Moving the survey needs at least one survey point to move.
    /// </summary>
    public bool IsMoveSurveyEnabled => _surveyPoints.Count > 0;

    /// <summary>
    /// The radio is also disabled under Grid Convergence, because SetAlignmentTarget forces
    /// MoveParcel in that mode.
    /// </summary>
    public bool IsMoveSurveyRadioEnabled =>
        IsMoveSurveyEnabled &&
        SelectedAlignmentMode != AlignmentMode.GridConvergence;

    public bool CanUndo => _sessionState.CanUndo;

    public bool CanRedo => _sessionState.CanRedo;

    /// <summary>
    /// Reset is offered when anything has been loaded or shown, or when the session still holds
    /// applied state.
    /// </summary>
    public bool CanReset => _selectedParcelObjects.Count > 0 ||
                            _parcelVertices.Count > 0 ||
                            _surveyPoints.Count > 0 ||
                            Results.Count > 0 ||
                            _sessionState.HasActiveState;

    public bool CanRestoreOriginalAndAddObjects => _sessionState.HasOriginalSnapshots;

    private bool HasExplicitBasePair
    {
      // A base pair exists only when both sides were picked as real items, not filled in by a list
      // refresh or cleared to null.
      get { return _isFirstParcelExplicitlySelected && _isFirstSurveyExplicitlySelected && _selectedParcelVertex is ParcelVertexItem && _selectedSurveyPoint is SurveyPointItem; }
    }

    public object? SelectedParcelVertex
    {
      get { return _selectedParcelVertex; }
      set
      {
        // SetProperty reports no change when the same value is set again, so re-picking the
        // current item does nothing here; SelectNearestParcelVertex handles that case itself.
        if (!SetProperty(ref _selectedParcelVertex, value))
        {
          return;
        }

        if (_isSelectionSync)
        {
          return;
        }

        // Setting null or a non-item clears the explicit flag, which breaks the base pair, so the
        // preview ends without results.
        _isFirstParcelExplicitlySelected = value is ParcelVertexItem;
        HandleBasePointSelectionChanged(true);
      }
    }

    public object? SelectedSurveyPoint
    {
      get { return _selectedSurveyPoint; }
      set
      {
        if (!SetProperty(ref _selectedSurveyPoint, value))
        {
          return;
        }

        if (_isSelectionSync)
        {
          return;
        }

        _isFirstSurveyExplicitlySelected = value is SurveyPointItem;
        HandleBasePointSelectionChanged(false);
      }
    }

    /// <summary>
    /// Radio pair: only true is acted on, because the other button's true sets the target when this
    /// one turns false.
    /// </summary>
    public bool IsMoveParcel
    {
      get { return SelectedAlignmentTarget == AlignmentTarget.MoveParcel; }
      set
      {
        if (value)
        {
          SelectedAlignmentTarget = AlignmentTarget.MoveParcel;
        }
      }
    }

    public bool IsMoveSurvey
    {
      get { return SelectedAlignmentTarget == AlignmentTarget.MoveSurvey; }
      set
      {
        if (value)
        {
          SelectedAlignmentTarget = AlignmentTarget.MoveSurvey;
        }
      }
    }

    public bool IsShiftOnly
    {
      get { return SelectedAlignmentMode == AlignmentMode.ShiftOnly; }
      set
      {
        if (value)
        {
          SelectedAlignmentMode = AlignmentMode.ShiftOnly;
        }
      }
    }

    public bool IsManualRotation
    {
      get { return SelectedAlignmentMode == AlignmentMode.ManualRotation; }
      set
      {
        if (value)
        {
          SelectedAlignmentMode = AlignmentMode.ManualRotation;
        }
      }
    }

    public bool IsBestFit
    {
      get { return SelectedAlignmentMode == AlignmentMode.BestFit; }
      set
      {
        if (value)
        {
          SelectedAlignmentMode = AlignmentMode.BestFit;
        }
      }
    }

    public bool IsGridConvergence
    {
      get { return SelectedAlignmentMode == AlignmentMode.GridConvergence; }
      set
      {
        if (value)
        {
          SelectedAlignmentMode = AlignmentMode.GridConvergence;
        }
      }
    }

    public AlignmentTarget SelectedAlignmentTarget
    {
      get { return _selectedAlignmentTarget; }
      // A target chosen by the user also drops the manual rotation reference, since that reference
      // was picked on the side that moves.
      set { SetAlignmentTarget(value, resetReference: true, refreshPreview: true); }
    }

    public AlignmentMode SelectedAlignmentMode
    {
      get { return _selectedAlignmentMode; }
      set { SetAlignmentMode(value, refreshPreview: true); }
    }

    public bool FixBasePoint
    {
      get { return _fixBasePoint; }
      set
      {
        if (SetProperty(ref _fixBasePoint, value))
        {
          RefreshPreviewForSelectionChange();
        }
      }
    }

    /// <summary>
    /// Turning the lock on re-pairs from the parcel vertex if one is selected, otherwise from the
    /// survey point, and otherwise falls back to Shift Only; turning it off only refreshes.
    /// </summary>
    public bool LockedPairedPoints
    {
      get { return _lockedPairedPoints; }
      set
      {
        if (!SetProperty(ref _lockedPairedPoints, value))
        {
          return;
        }

        if (!value)
        {
          RefreshPreviewForSelectionChange();
          return;
        }

        if (_selectedParcelVertex is ParcelVertexItem)
        {
          HandleBasePointSelectionChanged(true);
        }
        else if (_selectedSurveyPoint is SurveyPointItem)
        {
          HandleBasePointSelectionChanged(false);
        }
        else
        {
          ResetToShiftOnly();
        }
      }
    }

    public bool LabelErrorsToDrawing
    {
      get { return _labelErrorsToDrawing; }
      set
      {
        if (!SetProperty(ref _labelErrorsToDrawing, value))
        {
          return;
        }

        // Labels are deleted here, because the refresh below only deletes them while labelling is
        // on.
        if (!value)
        {
          RemoveErrorLabels();
        }

        RefreshPreviewForSelectionChange();
      }
    }

    public string AllowableError
    {
      get { return _allowableError; }
      set
      {
        if (SetProperty(ref _allowableError, value))
        {
          RefreshPreviewForSelectionChange();
        }
      }
    }

    public string Summary
    {
      get { return _summary; }
      private set { SetProperty(ref _summary, value); }
    }

    public string RotationReference
    {
      get { return _rotationReference; }
      private set { SetProperty(ref _rotationReference, value); }
    }

    /// <summary>
    /// Replaces the whole parcel selection, drops any base pair and results, and re-selects the
    /// parcel objects in the drawing before the preview is refreshed.
    /// </summary>
    public void LoadParcelSelection(IReadOnlyList<ScEntity> selection)
    {
      ParcelSurveyData parcel = _alignmentBuilder.BuildParcels(selection);
      _selectedParcelObjects.Clear();
      _selectedParcelObjects.AddRange(parcel.ParcelObjects);
      _parcelVertices.Clear();
      _parcelVertices.AddRange(parcel.ParcelVertices);
      ReplaceItems(ParcelVertices, _parcelVertices);
      ClearSelections();
      Results.Clear();
      RestoreDrawingSelection();
      OnPropertyChanged(nameof(ParcelCountText));
      Summary = _parcelVertices.Count == 0
          ? ObjectSelectionText.NoLegacyParcelVertices
          : ObjectSelectionText.PrefixParcelVertices + _parcelVertices.Count.ToString(CultureInfo.InvariantCulture) + ObjectSelectionText.ParcelVerticesSuffix;
      RefreshPreviewForSelectionChange();
      RefreshCommandStates();
    }

    public void LoadSurveySelection(IReadOnlyList<ScEntity> selection)
    {
      _surveyPoints.Clear();
      // Collection gets the whole drawing's entities along with the selection.
      _surveyPoints.AddRange(_alignmentBuilder.CollectAlignmentPoints(selection, _drawing.Entities));
      ReplaceItems(SurveyPoints, _surveyPoints);
      ClearSelections();
      Results.Clear();
      OnPropertyChanged(nameof(SurveyCountText));
      OnPropertyChanged(nameof(IsMoveSurveyEnabled));
      OnPropertyChanged(nameof(IsMoveSurveyRadioEnabled));
      Summary = _surveyPoints.Count == 0
          ? ObjectSelectionText.NoLegacyPoints
          : ObjectSelectionText.PrefixPoints + _surveyPoints.Count.ToString(CultureInfo.InvariantCulture) + ObjectSelectionText.PointsSuffix;
      RefreshPreviewForSelectionChange();
      RefreshCommandStates();
    }

    public void SetSavedDialogPosition(int x, int y)
    {
      _savedDialogPositionX = x;
      _savedDialogPositionY = y;
    }

    /// <summary>
    /// Picks the vertex whose current transformed position is nearest the picked point. For a pick
    /// at (10,0) with vertices at (9,0) and (0,0), the squared distances are 1 and 100, so (9,0)
    /// wins, and on ties OrderBy keeps list order.
    /// </summary>
    public void SelectNearestParcelVertex(ScPoint? point)
    {
      if (!point.HasValue || _parcelVertices.Count == 0)
      {
        Summary = "Could not resolve a rotation reference.";
        return;
      }

      ParcelVertexItem nearest = _parcelVertices
          .OrderBy(vertex => GetDistanceSquared(GetTransformedVertexPoint(vertex), point.Value))
          .First();

      // The setter ignores an unchanged value, so re-picking the selected vertex marks it explicit
      // and runs the handler directly.
      if (ReferenceEquals(_selectedParcelVertex, nearest))
      {
        _isFirstParcelExplicitlySelected = true;
        HandleBasePointSelectionChanged(true);
        return;
      }

      SelectedParcelVertex = nearest;
    }

    public void SelectNearestSurveyPoint(ScPoint? point)
    {
      if (!point.HasValue || _surveyPoints.Count == 0)
      {
        Summary = "Could not resolve a rotation reference survey point.";
        return;
      }

      SurveyPointItem nearest = _surveyPoints
          .OrderBy(surveyPoint => GetDistanceSquared(GetTransformedMonumentPoint(surveyPoint), point.Value))
          .First();

      if (ReferenceEquals(_selectedSurveyPoint, nearest))
      {
        _isFirstSurveyExplicitlySelected = true;
        HandleBasePointSelectionChanged(false);
        return;
      }

      SelectedSurveyPoint = nearest;
    }

    public void ClearParcelBase()
    {
      ClearBasePoint(true);
    }

    public void ClearSurveyBase()
    {
      ClearBasePoint(false);
    }

    /// <summary>
    /// While pairs are locked the counterpart is chosen automatically, so no separate survey base
    /// target is given.
    /// </summary>
    public ScPoint? GetSurveyBaseTarget()
    {
      if (!LockedPairedPoints && _selectedSurveyPoint is SurveyPointItem surveyPoint)
      {
        return GetTransformedMonumentPoint(surveyPoint);
      }

      return null;
    }

    public ScPoint? GetParcelBaseTarget()
    {
      if (!LockedPairedPoints && _selectedParcelVertex is ParcelVertexItem parcelVertex)
      {
        return GetTransformedVertexPoint(parcelVertex);
      }

      return null;
    }

    /// <summary>
    /// Returns the base point on the moving side: the parcel vertex when the parcel moves, the
    /// survey point when the survey moves; GetPairedSurveyPoint returns the other side.
    /// </summary>
    public ScPoint? GetPairedParcelPoint()
    {
      if (!HasExplicitBasePair)
      {
        return null;
      }

      if (!IsMoveSurvey)
      {
        ParcelVertexItem? fromParcel = _selectedParcelVertex as ParcelVertexItem;
        return fromParcel is null ? null : GetTransformedVertexPoint(fromParcel);
      }

      SurveyPointItem? fromSurvey = _selectedSurveyPoint as SurveyPointItem;
      return fromSurvey is null ? null : GetTransformedMonumentPoint(fromSurvey);
    }

    public ScPoint? GetPairedSurveyPoint()
    {
      if (!HasExplicitBasePair)
      {
        return null;
      }

      if (!IsMoveSurvey)
      {
        SurveyPointItem? toSurvey = _selectedSurveyPoint as SurveyPointItem;
        return toSurvey is null ? null : GetTransformedMonumentPoint(toSurvey);
      }

      ParcelVertexItem? toParcel = _selectedParcelVertex as ParcelVertexItem;
      return toParcel is null ? null : GetTransformedVertexPoint(toParcel);
    }

    /// <summary>
    /// The first pick is snapped to the nearest item on the moving side other than the base item,
    /// and the second pick is kept as the target for it.
    /// </summary>
    public void SetManualRotation(ScPoint? firstPoint, ScPoint? secondPoint)
    {
      if (!firstPoint.HasValue || !secondPoint.HasValue)
      {
        Summary = "Pick a second point on the other side to match.";
        return;
      }

      if (!HasExplicitBasePair)
      {
        Summary = "Pick the starting vertex or point first.";
        return;
      }

      ScPoint sourcePoint;
      string counterpartName;
      if (!TryResolveNearestCounterpartForPoint(firstPoint.Value, out sourcePoint, out counterpartName))
      {
        Summary = "Could not resolve a point on the other side of the new drawing.";
        return;
      }

      _firstBasePoint = sourcePoint;
      _secondBasePoint = secondPoint;
      // Coordinates keep at most three decimals, so 12.3456 shows as 12.346 and 5.0 as 5.
      RotationReference = ObjectSelectionText.BasePairMatchedPrefix +
                          counterpartName +
                          ObjectSelectionText.BasePairMatchedTarget +
                          secondPoint.Value.PreciseX.ToString("0.###", CultureInfo.InvariantCulture) +
                          ObjectSelectionText.CommaSpace +
                          secondPoint.Value.PreciseY.ToString("0.###", CultureInfo.InvariantCulture);
      // Goes through SetAlignmentMode, which refuses while pairs are locked. When the mode is
      // already Manual Rotation it does not refresh, so the explicit refresh below is still
      // needed.
      IsManualRotation = true;
      RefreshPreviewForSelectionChange();
    }

    public void RemoveSurveyPoints(IReadOnlyList<ScEntity> selection)
    {
      if (selection.Count == 0 || _surveyPoints.Count == 0)
      {
        Summary = ObjectSelectionText.NoMonuments;
        return;
      }

      // Points are matched by their owning entity, so removing one entity drops every survey point
      // collected from it.
      HashSet<ScEntity> selected = new(_alignmentBuilder.CollectAlignmentPoints(selection, _drawing.Entities).Select(point => point.ObjectEntity));
      if (selected.Count == 0)
      {
        Summary = ObjectSelectionText.NoMonuments;
        return;
      }

      // Kept so RestoreSurveySelection can fall back to it when the current selection is gone.
      object? previousSelection = SelectedSurveyPoint;
      int removed = _surveyPoints.RemoveAll(point => selected.Contains(point.ObjectEntity));
      if (removed == 0)
      {
        Summary = ObjectSelectionText.NoMonuments;
        return;
      }

      // The rotation reference may point at a removed point, so it is dropped before the lists
      // change.
      ClearRotationReference();
      ReplaceItems(SurveyPoints, _surveyPoints);
      RestoreSurveySelection(previousSelection);
      OnPropertyChanged(nameof(SurveyCountText));
      OnPropertyChanged(nameof(IsMoveSurveyEnabled));
      OnPropertyChanged(nameof(IsMoveSurveyRadioEnabled));
      // Built before the refresh, because the refresh overwrites Summary with the solve text,
      // which is then appended when results exist.
      string removedMessage = "Removed " + removed.ToString(CultureInfo.InvariantCulture) + " survey point(s) from alignment selection.";
      RefreshPreviewForSelectionChange();
      Summary = Results.Count > 0 ? removedMessage + " " + Summary : removedMessage;
      RefreshCommandStates();
    }

    public void CreateStakePoints(IReadOnlyList<ScEntity> selection)
    {
      // The pending start number is passed through and then cleared. With 100 pending and three
      // points written, the summary reads "3 stake point(s) created starting at 100."
      int count = _alignmentBuilder.WriteSetoutPoints(_drawing, _sidecar, selection, _pendingStakePointStartingNumber, null);
      string startingText;
      int stakeNumber;
      if (_pendingStakePointStartingNumber.HasValue)
      {
        stakeNumber = _pendingStakePointStartingNumber.GetValueOrDefault();
        startingText = " starting at " + stakeNumber.ToString(CultureInfo.InvariantCulture);
      } else {
        startingText = string.Empty;
      }
      _pendingStakePointStartingNumber = null;
      Summary = count.ToString(CultureInfo.InvariantCulture) + " stake point(s) created" + startingText + ".";
    }

    public void SetPendingStakeStart(int startingNumber)
    {
      _pendingStakePointStartingNumber = startingNumber;
      Summary = "Pick stake point at " + startingNumber.ToString(CultureInfo.InvariantCulture) + ".";
    }

    public void ClearPendingStakeStart()
    {
      _pendingStakePointStartingNumber = null;
      Summary = "Stake point creation cancelled.";
    }

    /// <summary>
    /// First deletes this session's labels and restores originals with history cleared, then merges
    /// any parcels found in the selection with the current ones, without duplicates, and reloads
    /// them.
    /// </summary>
    public void AddToParcelSelection(IReadOnlyList<ScEntity> selection)
    {
      RestoreAndRemoveMarkup(selection);
      if (selection.Count > 0)
      {
        ParcelSurveyData selectionScope = _alignmentBuilder.BuildParcels(selection);
        if (selectionScope.ParcelObjects.Count > 0)
        {
          LoadParcelSelection(_selectedParcelObjects.Concat(selectionScope.ParcelObjects).Distinct().ToList());
        }
        else
        {
          RefreshCommandStates();
        }
      }
      else
      {
        Summary = "No markup objects selected for removal.";
        RefreshPreviewForSelectionChange();
        RefreshCommandStates();
      }
    }

    /// <summary>
    /// Keys compare case-insensitively. Booleans are written as True or False, which
    /// ReadBoolSetting parses back, and the timestamp uses the round-trip "O" format.
    /// </summary>
    public IReadOnlyDictionary<string, string> BuildSettingsSnapshot()
    {
      return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
      {
        [AlignParcelToMonumentsSettings.LastActionKey] = LastAction,
        [nameof(IsMoveParcel)] = IsMoveParcel.ToString(CultureInfo.InvariantCulture),
        [nameof(IsMoveSurvey)] = IsMoveSurvey.ToString(CultureInfo.InvariantCulture),
        [AlignParcelToMonumentsSettings.SelectedAlignmentModeKey] = GetAlignmentModeName(),
        [nameof(FixBasePoint)] = FixBasePoint.ToString(CultureInfo.InvariantCulture),
        [nameof(LockedPairedPoints)] = LockedPairedPoints.ToString(CultureInfo.InvariantCulture),
        [nameof(LabelErrorsToDrawing)] = LabelErrorsToDrawing.ToString(CultureInfo.InvariantCulture),
        [nameof(AllowableError)] = AllowableError,
        [AlignParcelToMonumentsSettings.LastParcelVertexCountKey] = _parcelVertices.Count.ToString(CultureInfo.InvariantCulture),
        [AlignParcelToMonumentsSettings.LastSurveyPointCountKey] = _surveyPoints.Count.ToString(CultureInfo.InvariantCulture),
        [AlignParcelToMonumentsSettings.LastUsedUtcKey] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
      };
    }

    /// <summary>
    /// LastAction is set before the close event so that a close handler can read which action was
    /// asked for.
    /// </summary>
    private void CompleteWithAction(string action)
    {
      LastAction = action;
      RequestClose?.Invoke(true);
    }

    private void RequestSelectParcels(object? _)
    {
      CompleteWithAction("SelectParcels");
    }

    private void RequestSelectSurveyPoints(object? _)
    {
      CompleteWithAction("SelectSurveyPoints");
    }

    private void RequestPickParcelVertex(object? _)
    {
      CompleteWithAction("PickParcelVertex");
    }

    private void RequestPickSurveyPoint(object? _)
    {
      CompleteWithAction("PickSurveyPoint");
    }

    private void RequestPickRotationReference(object? _)
    {
      CompleteWithAction("PickRotationReference");
    }

    private void RequestRemoveSurveyPoints(object? _)
    {
      CompleteWithAction("RemoveSurveyPoints");
    }

    private void RequestCreateStakePoints(object? _)
    {
      CompleteWithAction("CreateStakePoints");
    }

    private void RestoreOriginalAndAddObjects()
    {
      CompleteWithAction("RestoreOriginalAndAddObjects");
    }

    private void RequestGridConvergenceSettings(object? _)
    {
      CompleteWithAction("GridConvergenceSettings");
    }

    /// <summary>
    /// Also unlocks pairing and forgets matched pairs, so the next base pick is not auto-paired
    /// from stale matches.
    /// </summary>
    private void ClearBasePair()
    {
      ClearSelections();
      BreakPairedPointLock();
      _lastMatchedPairs = System.Array.Empty<PairResult>();
      Results.Clear();
      Summary = "Base pair cleared.";
    }

    private void BreakPairedPointLock()
    {
      if (!_lockedPairedPoints)
      {
        return;
      }

      // Writes the backing field directly so unlocking does not start the refresh the public
      // setter would run.
      SetProperty(ref _lockedPairedPoints, false, nameof(LockedPairedPoints));
    }

    /// <summary>
    /// Order matters: the reference is dropped first because the base changed, then a locked pair
    /// gets its counterpart and is forced to Shift Only, and only then is the preview solved.
    /// </summary>
    private void HandleBasePointSelectionChanged(bool fromParcel)
    {
      ClearRotationReference();
      if (_lockedPairedPoints)
      {
        SelectMatchingCounterpart(fromParcel);
        ClearModeFlags();
      }

      RefreshPreviewForSelectionChange();
    }

    private void ClearSelections()
    {
      // The try/finally resets the guard flag even if a change handler throws, so later user picks
      // are not silently ignored.
      _isSelectionSync = true;
      try
      {
        SetProperty(ref _selectedParcelVertex, null, nameof(SelectedParcelVertex));
        SetProperty(ref _selectedSurveyPoint, null, nameof(SelectedSurveyPoint));
      }
      finally
      {
        _isSelectionSync = false;
      }

      _isFirstParcelExplicitlySelected = false;
      _isFirstSurveyExplicitlySelected = false;
      ClearRotationReference();
    }

    /// <summary>
    /// Hands the record's before snapshots to RemoveMatchingEntities, moves the record to the redo
    /// stack, and takes the applied state from whatever record is now on top of the undo stack.
    /// </summary>
    private void Undo()
    {
      if (!_sessionState.TryUndo(out ApmAppliedTransformRecord? record) || record is null)
      {
        Summary = "Nothing to undo.";
        RefreshCommandStates();
        return;
      }

      _alignmentBuilder.RemoveMatchingEntities(_drawing, record.BeforeSnapshots);
      _sessionState.PushRedo(record);
      RefreshSessionStateFromRecord();
      CommitPendingEditPreview();
      Summary = "Undo applied.";
      DrawingRefreshRequested?.Invoke();
      RefreshCommandStates();
    }

    private void Redo()
    {
      if (!_sessionState.TryRedo(out ApmAppliedTransformRecord? record) || record is null)
      {
        Summary = "Nothing to redo.";
        RefreshCommandStates();
        return;
      }

      // Redo uses the after snapshots and restores the applied state from the record itself;
      // PushUndo gets false here, where a newly applied preview passes true.
      _alignmentBuilder.RemoveMatchingEntities(_drawing, record.AfterSnapshots);
      _sessionState.PushUndo(record, false);
      _appliedReferenceRotationResult = record.Result;
      _appliedTransformTargets = record.Targets;
      _appliedTransformSignature = record.Signature;
      CommitPendingEditPreview();
      Summary = "Redo applied.";
      DrawingRefreshRequested?.Invoke();
      RefreshCommandStates();
    }

    private void Reset()
    {
      // Originals are restored first, while the selected parcel objects and survey points still
      // exist for RestoreOriginalObjects to rebuild from.
      RestoreOriginalObjects();

      _selectedParcelObjects.Clear();
      _parcelVertices.Clear();
      _surveyPoints.Clear();
      ParcelVertices.Clear();
      SurveyPoints.Clear();
      Results.Clear();
      ClearSelections();

      _appliedReferenceRotationResult = null;
      _appliedTransformTargets = System.Array.Empty<ScEntity>();
      _appliedTransformSignature = string.Empty;
      _sessionState.Reset();

      OnPropertyChanged(nameof(ParcelCountText));
      OnPropertyChanged(nameof(SurveyCountText));
      OnPropertyChanged(nameof(IsMoveSurveyEnabled));
      OnPropertyChanged(nameof(IsMoveSurveyRadioEnabled));
      Summary = "Alignment markup reset.";
      DrawingRefreshRequested?.Invoke();
      RefreshCommandStates();
    }

    private void RestoreAndRemoveMarkup(IReadOnlyList<ScEntity> selection)
    {
      // Deleted labels are counted in the summary; restored originals only decide whether anything
      // changed at all.
      int removedCount = RemoveEntities(selection);
      int restoredCount = RestoreOriginalObjects();

      _appliedReferenceRotationResult = null;
      _appliedTransformTargets = System.Array.Empty<ScEntity>();
      _appliedTransformSignature = string.Empty;
      _sessionState.ClearHistory();
      ClearSelections();
      Results.Clear();

      Summary = removedCount == 0 && restoredCount == 0
          ? "No modified or new objects to revert."
          : "Restored edits and removed markup objects: " + removedCount.ToString(CultureInfo.InvariantCulture) + ".";
      DrawingRefreshRequested?.Invoke();
      RefreshCommandStates();
    }

    /// <summary>
    /// Editable items are rebuilt from the drawing only when something was restored.
    /// </summary>
    private int RestoreOriginalObjects()
    {
      // The session's original snapshots go to RemoveMatchingEntities, and its return is treated
      // as the number of entities restored.
      int restoredCount = _alignmentBuilder.RemoveMatchingEntities(_drawing, _sessionState.OriginalSnapshots);
      if (restoredCount > 0)
      {
        RebuildEditablePreview(true);
      }

      return restoredCount;
    }

    private void RebuildEditablePreview(bool reloadSurveyPoints)
    {
      // Re-reads the parcel from its entities so vertices reflect the drawing as it is now.
      ParcelSurveyData parcel = _alignmentBuilder.BuildParcels(_selectedParcelObjects);
      _selectedParcelObjects.Clear();
      _selectedParcelObjects.AddRange(parcel.ParcelObjects);
      _parcelVertices.Clear();
      _parcelVertices.AddRange(parcel.ParcelVertices);
      ReplaceItems(ParcelVertices, _parcelVertices);

      // Survey points are collected again from their distinct owning entities. Callers that do not
      // reload keep the current items.
      if (reloadSurveyPoints && _surveyPoints.Count > 0)
      {
        IReadOnlyList<ScEntity> surveyObjects = [.. _surveyPoints.Select(point => point.ObjectEntity).Distinct()];
        _surveyPoints.Clear();
        _surveyPoints.AddRange(_alignmentBuilder.CollectAlignmentPoints(surveyObjects, _drawing.Entities));
        ReplaceItems(SurveyPoints, _surveyPoints);
      }

      OnPropertyChanged(nameof(ParcelCountText));
      OnPropertyChanged(nameof(SurveyCountText));
      OnPropertyChanged(nameof(IsMoveSurveyEnabled));
      OnPropertyChanged(nameof(IsMoveSurveyRadioEnabled));
    }

    /// <summary>
    /// Raises both the property changes for bound flags and CanExecuteChanged for the buttons,
    /// since the command checks read the same values.
    /// </summary>
    private void RefreshCommandStates()
    {
      OnPropertyChanged(nameof(CanUndo));
      OnPropertyChanged(nameof(CanRedo));
      OnPropertyChanged(nameof(CanReset));
      OnPropertyChanged(nameof(CanRestoreOriginalAndAddObjects));
      _undoCommand.RaiseCanExecuteChanged();
      _redoCommand.RaiseCanExecuteChanged();
      _resetCommand.RaiseCanExecuteChanged();
      _restoreAndAddCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Removes this session's markup, the error labels it drew, before the selection is merged, and
    /// returns how many entities went. The selection itself stays in the drawing.
    /// </summary>
    private int RemoveEntities(IReadOnlyList<ScEntity> selection)
    {
      // Only entity ids in the label list are deleted, and the list is cleared so the same ids are
      // not deleted twice.
      int removed = _alignmentBuilder.DeleteEntitiesById(_drawing, _labelEntityIds);
      _labelEntityIds.Clear();
      return removed;
    }

    private void RestoreDrawingSelection()
    {
      _drawing.Selection.SetSelectionRange(_drawing.Entities, _selectedParcelObjects);
    }

    private void ClearSurveySelection()
    {
      _isSelectionSync = true;
      try
      {
        SetProperty(ref _selectedSurveyPoint, null, nameof(SelectedSurveyPoint));
      }
      finally
      {
        _isSelectionSync = false;
      }

      _isFirstSurveyExplicitlySelected = false;
      ClearRotationReference();
    }

    /// <summary>
    /// Tries to keep a full pair after points are removed. It keeps the current survey point if it
    /// remains, else the previous one if it remains, else the first point, and adds the first
    /// vertex when no vertex is selected.
    /// </summary>
    private void RestoreSurveySelection(object? previousSelection)
    {
      if (_surveyPoints.Count == 0)
      {
        ClearSurveySelection();
        return;
      }

      _isSelectionSync = true;
      try
      {
        if (_selectedParcelVertex is not ParcelVertexItem && _parcelVertices.Count > 0)
        {
          SetProperty(ref _selectedParcelVertex, _parcelVertices[0], nameof(SelectedParcelVertex));
        }

        SurveyPointItem restored;
        if (_selectedSurveyPoint is SurveyPointItem current && _surveyPoints.Contains(current))
        {
          restored = current;
        }
        else
        {
          restored = previousSelection is SurveyPointItem previous && _surveyPoints.Contains(previous)
              ? previous
              : _surveyPoints[0];
        }

        SetProperty(ref _selectedSurveyPoint, restored, nameof(SelectedSurveyPoint));
        // Both flags follow the restored items, so the pair counts as explicit and the caller's
        // refresh can solve with it.
        _isFirstParcelExplicitlySelected = _selectedParcelVertex is ParcelVertexItem;
        _isFirstSurveyExplicitlySelected = _selectedSurveyPoint is SurveyPointItem;
      }
      finally
      {
        _isSelectionSync = false;
      }
    }

    /// <summary>
    /// Auto-pairs the other side when pairs are locked, writing under the guard so the
    /// counterpart's setter does not run the handler back again.
    /// </summary>
    private void SelectMatchingCounterpart(bool fromParcel)
    {
      if (fromParcel)
      {
        if (_selectedParcelVertex is not ParcelVertexItem parcelVertex)
        {
          return;
        }

        SurveyPointItem? surveyPoint = FindClosestPoint(parcelVertex);
        if (surveyPoint is null || ReferenceEquals(_selectedSurveyPoint, surveyPoint))
        {
          return;
        }

        _isSelectionSync = true;
        try
        {
          _ = SetProperty(ref _selectedSurveyPoint, surveyPoint, nameof(SelectedSurveyPoint));
        }
        finally
        {
          _isSelectionSync = false;
        }

        _isFirstSurveyExplicitlySelected = true;
        return;
      }

      if (_selectedSurveyPoint is not SurveyPointItem surveyPointSelection)
      {
        return;
      }

      ParcelVertexItem? selectedParcelVertex = FindClosestVertex(surveyPointSelection);
      if (selectedParcelVertex is null || ReferenceEquals(_selectedParcelVertex, selectedParcelVertex))
      {
        return;
      }

      _isSelectionSync = true;
      try
      {
        _ = SetProperty(ref _selectedParcelVertex, selectedParcelVertex, nameof(SelectedParcelVertex));
      }
      finally
      {
        _isSelectionSync = false;
      }

      _isFirstParcelExplicitlySelected = true;
    }

    /// <summary>
    /// Prefers the last matched pairs for this vertex by lowest error, then by numeric point
    /// number, then by text. Point numbers "12", "3" and "A" sort as 3, 12, A, since non-numeric
    /// text reads as int.MaxValue.
    /// </summary>
    private SurveyPointItem? FindClosestPoint(ParcelVertexItem parcelVertex)
    {
      SurveyPointItem? matched = _lastMatchedPairs
          .Where(pair => ReferenceEquals(pair.ParcelVertex, parcelVertex))
          .OrderBy(pair => pair.Error)
          .ThenBy(pair => ReadIntSetting(pair.SurveyPoint.PointNumber))
          .ThenBy(pair => pair.SurveyPoint.PointNumber, StringComparer.OrdinalIgnoreCase)
          .Select(pair => pair.SurveyPoint)
          .FirstOrDefault();
      if (matched is not null)
      {
        return matched;
      }

      // Without a matched pair, the nearest survey point to the vertex's transformed position is
      // used, with the same number order on ties.
      ScPoint referencePoint = GetTransformedVertexPoint(parcelVertex);
      return _surveyPoints
          .OrderBy(surveyPoint => GetDistanceSquared(GetTransformedMonumentPoint(surveyPoint), referencePoint))
          .ThenBy(surveyPoint => ReadIntSetting(surveyPoint.PointNumber))
          .ThenBy(surveyPoint => surveyPoint.PointNumber, StringComparer.OrdinalIgnoreCase)
          .FirstOrDefault();
    }

    /// <summary>
    /// Same choice in the other direction; ties fall to the lower vertex index.
    /// </summary>
    private ParcelVertexItem? FindClosestVertex(SurveyPointItem surveyPoint)
    {
      ParcelVertexItem? matched = _lastMatchedPairs
          .Where(pair => ReferenceEquals(pair.SurveyPoint, surveyPoint))
          .OrderBy(pair => pair.Error)
          .ThenBy(pair => pair.ParcelVertex.Index)
          .Select(pair => pair.ParcelVertex)
          .FirstOrDefault();
      if (matched is not null)
      {
        return matched;
      }

      ScPoint referencePoint = GetTransformedMonumentPoint(surveyPoint);
      return _parcelVertices
          .OrderBy(parcelVertex => GetDistanceSquared(GetTransformedVertexPoint(parcelVertex), referencePoint))
          .ThenBy(parcelVertex => parcelVertex.Index)
          .FirstOrDefault();
    }

    private void ClearBasePoint(bool fromParcel)
    {
      // Does nothing unless a full base pair exists.
      if (!HasExplicitBasePair)
      {
        return;
      }

      ClearRotationReference();
      _isSelectionSync = true;
      try
      {
        if (fromParcel)
        {
          SetProperty(ref _selectedParcelVertex, null, nameof(SelectedParcelVertex));
        }
        else
        {
          SetProperty(ref _selectedSurveyPoint, null, nameof(SelectedSurveyPoint));
        }
      }
      finally
      {
        _isSelectionSync = false;
      }

      if (fromParcel)
      {
        _isFirstParcelExplicitlySelected = false;
      }
      else
      {
        _isFirstSurveyExplicitlySelected = false;
      }

      RefreshPreviewForSelectionChange();
    }

    /// <summary>
    /// Searches only the moving side. It fails when nothing is there or when the nearest item is
    /// the base item, because a rotation needs a second, different point.
    /// </summary>
    private bool TryResolveNearestCounterpartForPoint(ScPoint point, out ScPoint counterpartPoint, out string counterpartName)
    {
      counterpartPoint = default;
      counterpartName = string.Empty;

      if (IsMoveSurvey)
      {
        SurveyPointItem? selectedSurvey = SelectedSurveyPoint as SurveyPointItem;
        SurveyPointItem? nearestSurvey = _surveyPoints
            .OrderBy(surveyPoint => GetDistanceSquared(GetTransformedMonumentPoint(surveyPoint), point))
            .FirstOrDefault();
        if (nearestSurvey is null || ReferenceEquals(nearestSurvey, selectedSurvey))
        {
          return false;
        }

        // Returns the collected coordinate, not the transformed one, with Z set to zero.
        counterpartPoint = new ScPoint(nearestSurvey.Point2d.X, nearestSurvey.Point2d.Y, 0d);
        counterpartName = nearestSurvey.DisplayName;
        return true;
      }

      ParcelVertexItem? selectedParcel = SelectedParcelVertex as ParcelVertexItem;
      ParcelVertexItem? nearestParcel = _parcelVertices
          .OrderBy(vertex => GetDistanceSquared(GetTransformedVertexPoint(vertex), point))
          .FirstOrDefault();
      if (nearestParcel is null || ReferenceEquals(nearestParcel, selectedParcel))
      {
        return false;
      }

      counterpartPoint = nearestParcel.Point;
      counterpartName = nearestParcel.DisplayName;
      return true;
    }

    private ScPoint GetTransformedVertexPoint(ParcelVertexItem vertex)
    {
      ApmAlignmentResult? result = _appliedReferenceRotationResult;
      // Vertices are only moved in lookups when the applied result moved the parcel (target
      // First); survey points are moved only for FirstAlt.
      if (result is not null && result.IsValid && result.Target == ApmAlignmentTarget.First)
      {
        return result.TransformPoint(vertex.Point);
      }

      return vertex.Point;
    }

    private ScPoint GetTransformedMonumentPoint(SurveyPointItem surveyPoint)
    {
      ScPoint point = new ScPoint(surveyPoint.Point2d.X, surveyPoint.Point2d.Y, 0d);
      ApmAlignmentResult? result = _appliedReferenceRotationResult;
      if (result is not null && result.IsValid && result.Target == ApmAlignmentTarget.FirstAlt)
      {
        return result.TransformPoint(point);
      }

      return point;
    }

    /// <summary>
    /// Clears results, matched pairs and, while labelling is on, labels; then solves from the base
    /// pair, applies the result, matches pairs, fills rows and labels, and writes the summary. An
    /// invalid result only shows its message.
    /// </summary>
    private void RefreshPreviewForSelectionChange()
    {
      Results.Clear();
      _lastMatchedPairs = System.Array.Empty<PairResult>();

      if (LabelErrorsToDrawing)
      {
        RemoveErrorLabels();
      }

      if (!HasExplicitBasePair)
      {
        return;
      }

      ApmAlignmentResult? result = SolveFromSelections();
      if (result is null)
      {
        return;
      }

      if (!result.IsValid)
      {
        Summary = result.Message;
        return;
      }

      // Applying the result changes the drawing, not the item coordinates. Pair matching below
      // applies the same result to the items, so it runs against the moved geometry.
      ApplyReferenceRotationResult(result);

      IReadOnlyList<PairResult> matchedPairs = _alignmentBuilder.FindNearestPairs(
          result,
          _parcelVertices,
          _surveyPoints);
      _lastMatchedPairs = matchedPairs;

      AlignmentErrorStats stats = _alignmentBuilder.ComputeErrorStats(matchedPairs);
      // Each row is flagged when its error exceeds the result's warning tolerance.
      foreach (PairResult pair in matchedPairs)
      {
        Results.Add(new ApmResultRow(
            pair.SurveyPoint.PointNumber,
            ObjectSelectionText.BasePairTableCaption + pair.ParcelVertex.Index.ToString(CultureInfo.InvariantCulture),
            pair.DeltaEasting.ToString("0.###", CultureInfo.InvariantCulture),
            pair.DeltaNorthing.ToString("0.###", CultureInfo.InvariantCulture),
            pair.Error.ToString("0.###", CultureInfo.InvariantCulture),
            pair.Error > result.WarningTolerance));
      }

      if (LabelErrorsToDrawing)
      {
        // Label ids are kept so the next preview or label switch-off can delete them.
        IReadOnlyList<ScEntity> labels = _alignmentBuilder.CreateErrorLabels(
            _drawing,
            matchedPairs,
            result.Target,
            GetAllowableError(),
            AlignmentBuilder.ReadScaleFactor(_sidecar),
            false);
        _labelEntityIds.Clear();
        _labelEntityIds.AddRange(labels.Select(entity => entity.Id));
      }

      // Rotation is shown in degrees with two decimals, so 0.0174533 radians shows as 1.00.
      Summary = GetAlignmentModeName() + ", rotation " + (result.RotationRadians * 180 / Math.PI).ToString("0.00", CultureInfo.InvariantCulture)
          + ObjectSelectionText.RmsPrefix + result.TranslationX.ToString("0.###", CultureInfo.InvariantCulture)
          + ObjectSelectionText.CommaSpace + result.TranslationY.ToString("0.###", CultureInfo.InvariantCulture)
          + ObjectSelectionText.RmsError + stats.Rms.ToString("0.###", CultureInfo.InvariantCulture)
          + ObjectSelectionText.MaxErrorSummary + stats.MaxError.ToString("0.###", CultureInfo.InvariantCulture)
          + ".";
    }

    private void RemoveErrorLabels()
    {
      _alignmentBuilder.DeleteEntitiesById(_drawing, _labelEntityIds);
      _labelEntityIds.Clear();
    }

    private ApmAlignmentResult? SolveFromSelections()
    {
      if (!HasExplicitBasePair)
      {
        return null;
      }

      if (SelectedParcelVertex is not ParcelVertexItem parcel || SelectedSurveyPoint is not SurveyPointItem survey)
      {
        return null;
      }

      // Moving the survey solves for FirstAlt and moving the parcel for First.
      ApmAlignmentTarget target = IsMoveSurvey
          ? ApmAlignmentTarget.FirstAlt
          : ApmAlignmentTarget.First;
      bool transformAllSurveyPoints = true;
      double allowableError = GetAllowableError();
      // Best fit starts from the base pair plus nearest matches; every other mode uses the base
      // pair alone.
      List<VertexPairing> pairs = IsBestFit
          ? ResolveBestFitPairings(parcel, survey, target, transformAllSurveyPoints)
          : _alignmentBuilder.CreateSinglePairList(parcel, survey);

      if (IsManualRotation)
      {
        // Manual rotation cannot solve until SetManualRotation has stored both reference points.
        if (_firstBasePoint is not ScPoint first || _secondBasePoint is not ScPoint second)
        {
          return ApmAlignmentResult.Invalid(ObjectSelectionText.RotationReferenceMissing);
        }

        // The pair of anchor points is swapped by target, so the first is always on the moving
        // side and the second on the fixed side.
        PrecisePoint2d fromParcel = target == ApmAlignmentTarget.First
            ? parcel.Point2d
            : survey.Point2d;
        PrecisePoint2d fromTarget = target == ApmAlignmentTarget.First
            ? survey.Point2d
            : parcel.Point2d;

        return _alignmentBuilder.AlignWithRotation(
            pairs,
            fromParcel,
            new PrecisePoint2d(first.PreciseX, first.PreciseY),
            fromTarget,
            new PrecisePoint2d(second.PreciseX, second.PreciseY),
            target,
            transformAllSurveyPoints,
            allowableError);
      }

      // Checks run in a fixed order: manual rotation, best fit, grid convergence, then a plain
      // single-pair shift.
      if (IsBestFit)
      {
        return _alignmentBuilder.AlignByPointSet(
            pairs,
            target,
            transformAllSurveyPoints,
            allowableError,
            FixBasePoint);
      }

      if (IsGridConvergence)
      {
        // Refused while a parcel rotation from another method is applied.
        if (!TryGetAppliedGridConvergenceReference(out string gridConvergenceError))
        {
          return ApmAlignmentResult.Invalid(gridConvergenceError);
        }

        return _alignmentBuilder.AlignWithGridConvergence(
            pairs,
            parcel,
            AlignmentBuilder.ReadGridConvergenceSettings(_sidecar),
            transformAllSurveyPoints,
            allowableError);
      }

      return _alignmentBuilder.AlignSinglePair(
          pairs,
          target,
          transformAllSurveyPoints,
          allowableError);
    }

    /// <summary>
    /// Shifts on the base pair alone with zero tolerance to find nearest matches, then appends each
    /// match not already paired. The base pair stays first and later pairs follow point number
    /// order.
    /// </summary>
    private List<VertexPairing> ResolveBestFitPairings(
        ParcelVertexItem fixedParcelVertex,
        SurveyPointItem fixedSurveyPoint,
        ApmAlignmentTarget target,
        bool transformAllSurveyPoints)
    {
      List<VertexPairing> pairs = _alignmentBuilder.CreateSinglePairList(
          fixedParcelVertex,
          fixedSurveyPoint);
      ApmAlignmentResult seedResult = _alignmentBuilder.AlignSinglePair(
          pairs,
          target,
          transformAllSurveyPoints,
          0d);

      IEnumerable<PairResult> shiftResults = _alignmentBuilder.FindNearestPairs(
              seedResult,
              _parcelVertices,
              _surveyPoints)
          .OrderBy(pair => ReadIntSetting(pair.SurveyPoint.PointNumber))
          .ThenBy(pair => pair.SurveyPoint.PointNumber, StringComparer.OrdinalIgnoreCase);

      foreach (PairResult match in shiftResults)
      {
        if (!pairs.Any(pair => ReferenceEquals(pair.ParcelVertex, match.ParcelVertex) &&
                               ReferenceEquals(pair.SurveyPoint, match.SurveyPoint)))
        {
          pairs.Add(new VertexPairing(true, match.ParcelVertex, match.SurveyPoint));
        }
      }

      return pairs;
    }

    private void ApplyReferenceRotationResult(ApmAlignmentResult result)
    {
      // Joins mode, moving side, base vertex index, base point number and the solved values at
      // seven decimals. A rotation of 0.012345678 radians reads as 0.0123457, so differences that
      // round away there count as the same result.
      string signature = GetAlignmentModeName() + "|"
          + (IsMoveSurvey ? "MoveSurvey" : "MoveParcel") + "|"
          + (SelectedParcelVertex as ParcelVertexItem)?.Index.ToString(CultureInfo.InvariantCulture) + "|"
          + (SelectedSurveyPoint as SurveyPointItem)?.PointNumber + "|"
          + result.RotationRadians.ToString("0.0000000", CultureInfo.InvariantCulture) + "|"
          + result.TranslationX.ToString("0.0000000", CultureInfo.InvariantCulture) + "|"
          + result.TranslationY.ToString("0.0000000", CultureInfo.InvariantCulture);

      if (signature.Equals(_appliedTransformSignature, StringComparison.Ordinal))
      {
        return;
      }

      // When a result is already applied, the top undo record with the same signature is popped
      // and its before snapshots restored, so the new result starts from the collected geometry.
      if (_appliedReferenceRotationResult is not null && _appliedTransformTargets.Count > 0)
      {
        ApmAppliedTransformRecord? pendingRecord = PeekPendingUndoRecord();
        if (pendingRecord is not null)
        {
          _alignmentBuilder.RemoveMatchingEntities(_drawing, pendingRecord.BeforeSnapshots);
        }
      }

      IReadOnlyList<ScEntity> targets = _alignmentBuilder.SelectRelatedEntities(
          result.Target,
          _selectedParcelObjects,
          _surveyPoints,
          result.Pairs,
          result.TransformAllSurveyPoints);
      // Captures originals before the change; only these snapshots let restore and reset undo the
      // whole session.
      _sessionState.CaptureOriginals(targets);
      Dictionary<Guid, ScEntity> beforeSnapshots = ApmAlignmentSessionState.ToSnapshotDictionary(targets);
      _alignmentBuilder.ApplyResult(
          _drawing,
          targets,
          result,
          ObjectSelectionText.SetupLayerName,
          false);
      // Snapshots taken after ApplyResult become the redo state of the new record.
      Dictionary<Guid, ScEntity> afterSnapshots = ApmAlignmentSessionState.ToSnapshotDictionary(targets);

      _appliedReferenceRotationResult = result;
      _appliedTransformTargets = targets;
      _appliedTransformSignature = signature;
      _sessionState.PushUndo(
          new ApmAppliedTransformRecord(
              result,
              targets,
              signature,
              beforeSnapshots,
              afterSnapshots),
          true);
      CommitPendingEditPreview();
      DrawingRefreshRequested?.Invoke();
      RefreshCommandStates();
    }

    /// <summary>
    /// Vertex and survey items keep their collected coordinates, which a new solve starts from
    /// after the previous preview is rolled back. Lookups apply the recorded result to them, and
    /// undo and redo only swap that result, so the items are not moved here.
    /// </summary>
    private void CommitPendingEditPreview()
    {
      // Posts to the UI thread queue, so the list rebuild runs after the current change handlers
      // have finished.
      Dispatcher.UIThread.Post(RefreshSelectionItemsWithoutParcelClosure);
    }

    /// <summary>
    /// Rebuilds both bound lists and then puts back the saved selections, under the guard so any
    /// write-back from the controls is not taken as a user pick.
    /// </summary>
    private void RefreshSelectionItemsWithoutParcelClosure()
    {
      object? parcelSelection = _selectedParcelVertex;
      object? surveySelection = _selectedSurveyPoint;
      _isSelectionSync = true;
      try
      {
        ReplaceItems(ParcelVertices, _parcelVertices);
        ReplaceItems(SurveyPoints, _surveyPoints);
        _selectedParcelVertex = parcelSelection;
        _selectedSurveyPoint = surveySelection;
        OnPropertyChanged(nameof(SelectedParcelVertex));
        OnPropertyChanged(nameof(SelectedSurveyPoint));
      }
      finally
      {
        _isSelectionSync = false;
      }
    }

    /// <summary>
    /// Pops rather than peeks, and only when the top record matches the applied signature;
    /// otherwise the stack is left as it is.
    /// </summary>
    private ApmAppliedTransformRecord? PeekPendingUndoRecord()
    {
      ApmAppliedTransformRecord? record = _sessionState.PopUndoIfSignature(_appliedTransformSignature);
      if (record is null)
      {
        return null;
      }

      RefreshCommandStates();
      return record;
    }

    private void RefreshSessionStateFromRecord()
    {
      // With an empty undo stack nothing counts as applied, so lookups use collected coordinates
      // again.
      ApmAppliedTransformRecord? record = _sessionState.PeekUndo();
      if (record is null)
      {
        _appliedReferenceRotationResult = null;
        _appliedTransformTargets = System.Array.Empty<ScEntity>();
        _appliedTransformSignature = string.Empty;
        return;
      }

      _appliedReferenceRotationResult = record.Result;
      _appliedTransformTargets = record.Targets;
      _appliedTransformSignature = record.Signature;
    }

    /// <summary>
    /// Clears and refills in place so that bindings keep the same collection instance.
    /// </summary>
    private static void ReplaceItems<T>(ObservableCollection<object> collection, IEnumerable<T> items)
        where T : class
    {
      collection.Clear();
      foreach (T item in items)
      {
        collection.Add(item);
      }
    }

    private bool TryGetAppliedGridConvergenceReference(out string message)
    {
      ApmAlignmentResult? result = _appliedReferenceRotationResult;
      // Blocks only a parcel rotation from a method other than SecondAlt that is larger than
      // 0.000001 radians; a survey move or a pure shift passes.
      if (result is not null &&
          result.IsValid &&
          result.Target == ApmAlignmentTarget.First &&
          result.Method != ApmAlignmentMethod.SecondAlt &&
          Math.Abs(result.RotationRadians) > 0.000001)
      {
        message = BuildPreviousRotationRequiredMessage(result.RotationRadians);
        return false;
      }

      message = string.Empty;
      return true;
    }

    private static string BuildPreviousRotationRequiredMessage(double rotationRadians)
    {
      // Formats up to four decimals, so 0.01 radians reads as 0.573 degrees.
      double degrees = rotationRadians * 180 / Math.PI;
      return "Grid Convergence cannot be combined with the applied rotation of "
          + degrees.ToString("0.####", CultureInfo.InvariantCulture)
          + " degrees. Undo the rotation first.";
    }

    private void ClearRotationReference()
    {
      _firstBasePoint = null;
      _secondBasePoint = null;
      RotationReference = NoRotationReferenceText;
    }

    private void SetAlignmentTarget(AlignmentTarget value, bool resetReference, bool refreshPreview)
    {
      // Ensure mode and target are mutually exclusive
      if (value == AlignmentTarget.MoveSurvey && SelectedAlignmentMode == AlignmentMode.GridConvergence)
      {
        value = AlignmentTarget.MoveParcel; // Override target if it conflicts with mode
      }

      if (!SetProperty(ref _selectedAlignmentTarget, value, nameof(SelectedAlignmentTarget)))
      {
        return;
      }

      OnPropertyChanged(nameof(IsMoveParcel));
      OnPropertyChanged(nameof(IsMoveSurvey));

      if (resetReference)
      {
        ClearRotationReference();
      }

      if (refreshPreview)
      {
        RefreshPreviewForSelectionChange();
      }
    }

    private void SetAlignmentMode(AlignmentMode value, bool refreshPreview)
    {
      // While locked, any request other than Shift Only is replaced by Shift Only and explained in
      // Summary.
      if (_lockedPairedPoints && value != AlignmentMode.ShiftOnly)
      {
        ResetToShiftOnly();
        Summary = "Paired points are locked; only Shift is available. Unlock paired points to use rotation options.";
        return;
      }

      if (!SetProperty(ref _selectedAlignmentMode, value, nameof(SelectedAlignmentMode)))
      {
        return;
      }

      // Auto-correct target if Grid Convergence is selected while MoveSurvey is active
      if (value == AlignmentMode.GridConvergence && _selectedAlignmentTarget == AlignmentTarget.MoveSurvey)
      {
        // The target is corrected without its own refresh, so the preview runs once at the end of
        // this method.
        SetAlignmentTarget(AlignmentTarget.MoveParcel, resetReference: true, refreshPreview: false);
      }

      UpdateAlignmentModeFlags();
      OnPropertyChanged(nameof(IsMoveSurveyRadioEnabled));

      if (refreshPreview)
      {
        RefreshPreviewForSelectionChange();
      }
    }

    private void ResetToShiftOnly()
    {
      // Both flags are cleared before the refresh, so the preview solves as a plain shift.
      ClearModeFlags();
      ClearRotationReference();
      RefreshPreviewForSelectionChange();
    }

    /// <summary>
    /// Writes the field directly, skipping the lock check and refresh in SetAlignmentMode.
    /// </summary>
    private void ClearModeFlags()
    {
      if (_selectedAlignmentMode == AlignmentMode.ShiftOnly)
      {
        return;
      }

      SetProperty(ref _selectedAlignmentMode, AlignmentMode.ShiftOnly, nameof(SelectedAlignmentMode));
      UpdateAlignmentModeFlags();
      OnPropertyChanged(nameof(IsMoveSurveyRadioEnabled));
    }

    private void UpdateAlignmentModeFlags()
    {
      OnPropertyChanged(nameof(IsShiftOnly));
      OnPropertyChanged(nameof(IsManualRotation));
      OnPropertyChanged(nameof(IsBestFit));
      OnPropertyChanged(nameof(IsGridConvergence));
    }

    private void InferPreviousSelections()
    {
      // An empty result means no settings were stored, and the field defaults stay in place.
      Dictionary<string, string> settings = SidecarStore.CollectStringValues(_sidecar, AlignParcelToMonumentsSettings.RootKey);
      if (settings.Count == 0)
      {
        return;
      }

      IsMoveSurvey = ReadBoolSetting(settings, nameof(IsMoveSurvey), false);
      if (!IsMoveSurvey)
      {
        IsMoveParcel = true;
      }

      FixBasePoint = ReadBoolSetting(settings, nameof(FixBasePoint), false);
      // Lock is read before the mode, so a stored lock makes SetAlignmentMode refuse any stored
      // rotation mode and leaves Shift Only with the lock message.
      LockedPairedPoints = ReadBoolSetting(settings, nameof(LockedPairedPoints), false);
      LabelErrorsToDrawing = ReadBoolSetting(settings, nameof(LabelErrorsToDrawing), false);
      if (settings.TryGetValue(nameof(AllowableError), out string? allowableError) &&
          !string.IsNullOrWhiteSpace(allowableError))
      {
        AllowableError = allowableError;
      }

      string mode = settings.TryGetValue(
              AlignParcelToMonumentsSettings.SelectedAlignmentModeKey,
              out string? settingMode)
          ? settingMode
          : string.Empty;

      // Unknown or missing mode text falls back to Shift Only.
      if (mode.Equals(AlignParcelToMonumentsSettings.ModeManualRotation, StringComparison.OrdinalIgnoreCase))
      {
        IsManualRotation = true;
      }
      else if (mode.Equals(AlignParcelToMonumentsSettings.ModeBestFit, StringComparison.OrdinalIgnoreCase))
      {
        IsBestFit = true;
      }
      else if (mode.Equals(AlignParcelToMonumentsSettings.ModeGridConvergence, StringComparison.OrdinalIgnoreCase))
      {
        IsGridConvergence = true;
      }
      else
      {
        IsShiftOnly = true;
      }
    }

    /// <summary>
    /// Returns the same names InferPreviousSelections compares against, so saved modes read back.
    /// </summary>
    private string GetAlignmentModeName()
    {
      if (IsManualRotation)
      {
        return AlignParcelToMonumentsSettings.ModeManualRotation;
      }

      if (IsBestFit)
      {
        return AlignParcelToMonumentsSettings.ModeBestFit;
      }

      if (IsGridConvergence)
      {
        return AlignParcelToMonumentsSettings.ModeGridConvergence;
      }

      return AlignParcelToMonumentsSettings.ModeShiftOnly;
    }

    /// <summary>
    /// Unparsable text such as "abc" gives 0.1 and negatives are raised to zero, so "-2" gives 0
    /// and "0.05" stays 0.05.
    /// </summary>
    private double GetAllowableError()
    {
      if (!double.TryParse(AllowableError, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
      {
        return 0.1;
      }

      return Math.Max(0, value);
    }

    private static bool ReadBoolSetting(IReadOnlyDictionary<string, string> settings, string key, bool defaultValue)
    {
      // A missing key or unparsable text gives the default; bool.TryParse accepts True and true
      // alike.
      if (!settings.TryGetValue(key, out string? value) || !bool.TryParse(value, out bool parsed))
      {
        return defaultValue;
      }

      return parsed;
    }

    private static int ReadIntSetting(string value)
    {
      // Non-numeric text gives int.MaxValue, so it sorts after every numbered point.
      if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
      {
        return int.MaxValue;
      }

      return parsed;
    }

    /// <summary>
    /// Squared distance keeps nearest-first order without a square root; (0,0) to (3,4) gives 25.
    /// </summary>
    private static double GetDistanceSquared(ScPoint left, ScPoint right)
    {
      double deltaX = left.PreciseX - right.PreciseX;
      double deltaY = left.PreciseY - right.PreciseY;
      return deltaX * deltaX + deltaY * deltaY;
    }

    /// <summary>
    /// True for entities that have no original snapshot in the session.
    /// </summary>
    private bool IsNewEntity(ScEntity entity)
    {
      return !_sessionState.OriginalSnapshots.ContainsKey(entity.Id);
    }
  }
}
