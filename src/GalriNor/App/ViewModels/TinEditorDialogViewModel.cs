/*
 * Drives a dialog for editing a TIN surface mesh. Each mode button either starts a
 * TinMeshEditPickCommand through a host callback or, for the clear mode, pauses command-line
 * input. Progress is reported through StatusText and the host command line. One
 * TinMeshEditingService, created in the constructor, is shared by every pick command and by undo,
 * so the statistics, CanUndo and undo all read the same edit state. When a pick ends,
 * CompletePicking marks the drawing dirty on success, refreshes the undo state and raises
 * RequestPickFinished so the view can react.
 */
using System;
using System.Windows.Input;
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels;

public sealed class TinEditorDialogViewModel : ViewModelBase
{
    private readonly CadDrawing _drawing;
    private readonly CommandHistory _commandHistory;
    private readonly TinMeshEditingService _editingService;
    /// <summary>
    /// Host callbacks: writing to the command line, sending a named option to the running command,
    /// starting a CAD command, and pausing or resuming command-line input.
    /// </summary>
    private readonly Action<string> _appendCommandLine;
    private readonly Func<string, bool> _tryRunSendCommand;
    private readonly Action<ICadCommand, CadToolKind> _startCadCommand;
    private readonly Action _pauseCommandLineInput;
    private readonly Action _resumeCommandLineInput;

    private TinEditMode _selectedMode;
    private bool _isDeleteEdgeOptionsVisible;
    private string _statusText = string.Empty;
    /// <summary>
    /// Typed as RelayCommand rather than ICommand so RefreshUndoState can call
    /// RaiseCanExecuteChanged on it.
    /// </summary>
    private readonly RelayCommand _undoCommand;
    private readonly ICommand _flipEdgeCommand;
    private readonly ICommand _deleteEdgeCommand;
    private readonly ICommand _deleteEdgeDistanceCommand;
    private readonly ICommand _deleteEdgeFenceCommand;
    private readonly ICommand _deleteEdgeBoundaryCommand;
    private readonly ICommand _deleteEdgePointCommand;
    private readonly ICommand _deleteTriangleCommand;
    private readonly ICommand _addEdgeCommand;
    private readonly ICommand _clearModeCommand;
    private readonly ICommand _undoClickCommand;
    private readonly ICommand _closeCommand;

    public TinEditorDialogViewModel(
        CadDrawing drawing,
        CommandHistory commandHistory,
        ScTinSurface tin,
        Action<string> appendCommandLine,
        Func<string, bool> tryRunSendCommand,
        Action<ICadCommand, CadToolKind> startCadCommand,
        Action pauseCommandLineInput,
        Action resumeCommandLineInput)
    {
        _drawing = drawing;
        _commandHistory = commandHistory;
        // Created once per dialog around the given surface, so the undo history covers edits made
        // in every mode while the dialog is open.
        _editingService = new TinMeshEditingService(tin);
        _appendCommandLine = appendCommandLine;
        _tryRunSendCommand = tryRunSendCommand;
        _startCadCommand = startCadCommand;
        _pauseCommandLineInput = pauseCommandLineInput;
        _resumeCommandLineInput = resumeCommandLineInput;

        _flipEdgeCommand = new RelayCommand(_ => SelectMode(TinEditMode.FlipEdge));
        _deleteEdgeCommand = new RelayCommand(_ => SelectMode(TinEditMode.DeleteEdge));
        // The option commands pass localized option names, which SelectDeleteOption sends on as
        // they are; they do nothing unless the delete-edge mode is active.
        _deleteEdgeDistanceCommand = new RelayCommand(_ => SelectDeleteOption(StringTable.TinMode_Length_5FD12FC3));
        _deleteEdgeFenceCommand = new RelayCommand(_ => SelectDeleteOption(StringTable.TinMode_Fence_7C8C46D1));
        _deleteEdgeBoundaryCommand = new RelayCommand(_ => SelectDeleteOption(StringTable.TinMode_Boundary_84574E25));
        _deleteEdgePointCommand = new RelayCommand(_ => SelectDeleteOption(StringTable.TinMode_PointNo_CD10B11F));
        _deleteTriangleCommand = new RelayCommand(_ => SelectMode(TinEditMode.DeleteTriangle));
        _addEdgeCommand = new RelayCommand(_ => SelectMode(TinEditMode.AddEdge));
        _clearModeCommand = new RelayCommand(_ => SelectMode(TinEditMode.Clear2));
        // The CanUndo predicate is only re-queried when RefreshUndoState raises CanExecuteChanged.
        _undoCommand = new RelayCommand(_ => ExecuteUndo(), _ => CanUndo);
        // UndoCommand exposes this same instance, so raising CanExecuteChanged on _undoCommand
        // also updates the bound button.
        _undoClickCommand = _undoCommand;
        _closeCommand = new RelayCommand(_ => RequestClose?.Invoke());
    }

    public event Action? RequestClose;

    public event Action? RequestPickStarted;

    public event Action? RequestPickFinished;

    public ICommand FlipEdgeCommand => _flipEdgeCommand;
    public ICommand DeleteEdgeCommand => _deleteEdgeCommand;
    public ICommand DeleteEdgeDistanceCommand => _deleteEdgeDistanceCommand;
    public ICommand DeleteEdgeFenceCommand => _deleteEdgeFenceCommand;
    public ICommand DeleteEdgeBoundaryCommand => _deleteEdgeBoundaryCommand;
    public ICommand DeleteEdgePointCommand => _deleteEdgePointCommand;
    public ICommand DeleteTriangleCommand => _deleteTriangleCommand;
    public ICommand AddEdgeCommand => _addEdgeCommand;
    public ICommand ClearModeCommand => _clearModeCommand;
    public ICommand UndoCommand => _undoClickCommand;
    public ICommand CloseCommand => _closeCommand;

    public string InstructionsText =>
        StringTable.TinEditMode_InstructionsText_D1620BDF;

    /// <summary>
    /// Built on every read from the service's counts, so it only refreshes in the view when
    /// RefreshUndoState raises its change notification.
    /// </summary>
    public string StatisticsText =>
        $"{StringTable.TinEditMode_StatisticsPrefix_35C41430}{_editingService.TriangleCount}{StringTable.TinEditMode_DeletedEdgeSeparator_CFACA9BA}{_editingService.DeletedEdgeCount}";

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public bool CanUndo => _editingService.CanUndo;
    /// <summary>
    /// These flags are computed from _selectedMode and have no setters, so RefreshModeState raises
    /// all five together whenever the mode changes.
    /// </summary>
    public bool IsFlipEdgeMode => _selectedMode == TinEditMode.FlipEdge;
    public bool IsDeleteEdgeMode => _selectedMode == TinEditMode.DeleteEdge;
    public bool IsDeleteTriangleMode => _selectedMode == TinEditMode.DeleteTriangle;
    public bool IsAddEdgeMode => _selectedMode == TinEditMode.AddEdge;
    public bool IsClearMode => _selectedMode == TinEditMode.Clear2;

    public bool IsDeleteEdgeOptionsVisible
    {
        get => _isDeleteEdgeOptionsVisible;
        private set => SetProperty(ref _isDeleteEdgeOptionsVisible, value);
    }

    private void SelectMode(TinEditMode mode)
    {
        _selectedMode = mode;
        RefreshModeState();

        // The clear mode starts no pick command. It pauses command-line input and returns early,
        // so RequestPickStarted is not raised.
        if (mode == TinEditMode.Clear2)
        {
            IsDeleteEdgeOptionsVisible = false;
            StatusText = StringTable.StatusText_C35B11CD;
            _appendCommandLine(StringTable.TinEditMode_ClearSelectionPromptPrefix_B3AB6B7A);
            _pauseCommandLineInput();
            return;
        }

        // Clear2 has already returned, so the default arm only catches mode values not listed
        // here. FlipEdge and the default both use TinMeshPickMode.Unknown.
        var (label, modeKind) = mode switch
        {
            TinEditMode.FlipEdge => (StringTable.TinMode_FlipEdge_D4692A5C, TinMeshPickMode.Unknown),
            TinEditMode.DeleteEdge => (StringTable.TinEditMode_DeleteEdge_57806623, TinMeshPickMode.Synced),
            TinEditMode.DeleteTriangle => (StringTable.TinMode_DeleteTriangle_9AF7247A, TinMeshPickMode.Modified),
            TinEditMode.AddEdge => (StringTable.TinEditMode_AddEdge_F6573DB1, TinMeshPickMode.Conflicted),
            _ => (StringTable.TinEditMode_ClearSelection_45D072C1, TinMeshPickMode.Unknown)
        };

        // The delete-edge mode gets a different status suffix because it then waits for one of the
        // delete options instead of picking right away.
        StatusText = mode == TinEditMode.DeleteEdge
            ? label + StringTable.StatusText_D34FE342
            : label + StringTable.StatusText_054FAD9F;
        _appendCommandLine(StringTable.TinEditMode_SelectionPromptPrefix_5CBA6D91 + label + StringTable.TinEditMode_SelectionPromptSuffix_A350EBBC);
        // CompletePicking is handed to the pick command as its callback, which is how edit results
        // come back to this view model.
        _startCadCommand(
            new TinMeshEditPickCommand(_drawing, _commandHistory, _editingService, modeKind, CompletePicking),
            CadToolKind.Snap);

        // For the delete-edge mode the option buttons are shown, and RequestPickStarted is held
        // back until SelectDeleteOption accepts an option.
        IsDeleteEdgeOptionsVisible = mode == TinEditMode.DeleteEdge;
        if (mode != TinEditMode.DeleteEdge)
        {
            RequestPickStarted?.Invoke();
        }
    }

    private void SelectDeleteOption(string optionName)
    {
        if (_selectedMode != TinEditMode.DeleteEdge)
        {
            return;
        }

        // The options are hidden before sending, so they stay hidden even when sending fails;
        // reselecting the delete-edge mode shows them again.
        IsDeleteEdgeOptionsVisible = false;
        // If the host cannot send the option, the command line gets a message around the option
        // name, and StatusText and the pick state stay unchanged.
        if (!_tryRunSendCommand(optionName))
        {
            _appendCommandLine(StringTable.TinEditMode_SelectTinFirstPrefix_EF9E1A0F + optionName + StringTable.TinEditMode_SelectTinFirstSuffix_7D0C5512);
            return;
        }

        // The point-number option is matched case-insensitively and gets its own status text;
        // every other option name is placed inside a shared prompt.
        StatusText = optionName.Equals(StringTable.TinMode_PointNo_CD10B11F, StringComparison.OrdinalIgnoreCase)
            ? StringTable.TinEditMode_SelectLengthToDelete_EA82D4F2
            : StringTable.TinEditMode_SelectionPromptPrefix_9011F694 + optionName + StringTable.TinEditMode_SelectUnitsToDelete_9244170C;
        RequestPickStarted?.Invoke();
    }

    private void ExecuteUndo()
    {
        // The undo message goes to both StatusText and the command line whether or not it
        // succeeded. Dirty marking, resuming input and refreshing undo state only happen on
        // success.
        var result = _editingService.Undo();
        StatusText = result.Message;
        _appendCommandLine(StringTable.TinEditMode_SelectionPromptPrefix_5CBA6D91 + result.Message);
        if (result.Success)
        {
            _drawing.MarkDirty();
            TinPerformanceDiagnostics.GetTimestamp();
            _resumeCommandLineInput();
            RefreshUndoState();
        }
    }

    private void RefreshModeState()
    {
        OnPropertyChanged(nameof(IsFlipEdgeMode));
        OnPropertyChanged(nameof(IsDeleteEdgeMode));
        OnPropertyChanged(nameof(IsDeleteTriangleMode));
        OnPropertyChanged(nameof(IsAddEdgeMode));
        OnPropertyChanged(nameof(IsClearMode));
    }

    /// <summary>
    /// A blank or whitespace message keeps the previous StatusText. Undo state is refreshed and
    /// RequestPickFinished is raised even when the edit failed.
    /// </summary>
    private void CompletePicking(TinEditResult result)
    {
        IsDeleteEdgeOptionsVisible = false;
        if (!string.IsNullOrWhiteSpace(result.Message))
        {
            StatusText = result.Message;
        }

        if (result.Success)
        {
            _drawing.MarkDirty();
            TinPerformanceDiagnostics.GetTimestamp();
            _resumeCommandLineInput();
        }

        RefreshUndoState();
        RequestPickFinished?.Invoke();
    }

    /// <summary>
    /// Notifies the statistics and CanUndo bindings and re-queries the undo command, since none of
    /// these notify on their own after the service changes.
    /// </summary>
    private void RefreshUndoState()
    {
        OnPropertyChanged(nameof(StatisticsText));
        OnPropertyChanged(nameof(CanUndo));
        _undoCommand.RaiseCanExecuteChanged();
    }
}
