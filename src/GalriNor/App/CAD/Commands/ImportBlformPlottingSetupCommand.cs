/*
 * Drives an interactive plot-scale setup that ends by inserting a title block. The user either
 * clicks a closed polyline, whose vertices the PlotScaleCalculator turns into a scale and centre,
 * or clicks an insertion point and types or reuses a plot scale. Both paths write plotting
 * metadata to the sidecar and then insert a title block from the settings read back from it. Typed
 * keywords can instead open the plotting preferences page or reload settings, each run as a
 * guarded async step. PickState decides where clicks and typed numbers go, and every title block
 * attempt ends the command and raises Completed once.
 */
using CadImport;
using Collections;
using Localization;
using SkiaSharp;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
using GalriNor.App.ViewModels;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TiePoints;

namespace GalriNor.App.CAD.Commands;

public sealed partial class ImportBlformPlottingSetupCommand : ICadCommand, IObjectPickCommand, IUsesPointInputSnapCommand, IAsyncCompletingCadCommand
{
    private readonly CadDrawing _drawing;
    private readonly CadNodSidecarData _sidecar;
    private readonly CommandHistory _history;
    private readonly TitleBlockInserter _titleBlockInserter;
    private readonly PlotScaleCalculator _plotScaleCalculator;
    private readonly Func<PreferencesPage, Task> _openPreferences;
    private readonly Func<Task> _onChanged;
    private readonly Action _onAssetTemplateChanged;
    private readonly Action _refreshPanel;
    /// <summary>
    /// Settings captured at construction and never reassigned, so the reload and preferences paths
    /// read fresh settings into locals while Start, point input and the scale prompt keep
    /// consulting this snapshot.
    /// </summary>
    private readonly SurveyPlottingSettings _currentSettings;
    private PickState _state;
    /// <summary>
    /// Location stored with a typed or reused scale; ApplyPlotScale refuses to write metadata while
    /// it is null.
    /// </summary>
    private ScPoint? _previewInsertionPoint;
    /// <summary>
    /// Set while a keyword-triggered preferences or reload step is awaiting, so repeating the
    /// keyword meanwhile is ignored instead of starting a second overlapping step.
    /// </summary>
    private bool _isRunningStep;
    private EventHandler? _completed;
    /// <summary>
    /// Keeps Completed from firing twice, since both the title block insertion and the enclosing
    /// async step call RaiseCompletedIfComplete.
    /// </summary>
    private bool _completedRaised;
    private bool _isComplete;

    public ImportBlformPlottingSetupCommand(
        CadDrawing drawing,
        CadNodSidecarData sidecar,
        CommandHistory history,
        TitleBlockInserter titleBlockInserter,
        PlotScaleCalculator plotScaleCalculator,
        Func<PreferencesPage, Task> openPreferences,
        Func<Task> onChanged,
        Action onAssetTemplateChanged,
        Action refreshPanel,
        SurveyPlottingSettings currentSettings)
    {
        _drawing = drawing;
        _sidecar = sidecar;
        _history = history;
        _titleBlockInserter = titleBlockInserter;
        _plotScaleCalculator = plotScaleCalculator;
        _openPreferences = openPreferences;
        _onChanged = onChanged;
        _onAssetTemplateChanged = onAssetTemplateChanged;
        _refreshPanel = refreshPanel;
        _currentSettings = currentSettings;
    }

    public event EventHandler? Completed
    {
        add => _completed += value;
        remove => _completed -= value;
    }

    public string Name => StringTable.CadPlottingCommandName();

    public CadToolKind Tool => CadToolKind.Text;

    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    /// <summary>
    /// Object picking is offered only while a click can still select a polyline; in AwaitingScale
    /// the command expects typed input and this returns false.
    /// </summary>
    public bool IsPickingObject =>
        !IsComplete &&
        (_state == PickState.Idle ||
         _state == PickState.AwaitingKeyword);

    public bool UsesPointInputSnap => true;

    public bool AllowObjectSnap => false;

    /// <summary>
    /// With a centre already stored, picking is skipped and the command asks straight away for a
    /// scale anchored at that centre; otherwise it waits in Idle for a polyline click or an
    /// insertion point.
    /// </summary>
    public void Start()
    {
        _history.Record(StringTable.CadPlottingStatus());
        if (_currentSettings.HasCenter)
        {
            _previewInsertionPoint = _currentSettings.Center;
            _state = PickState.AwaitingScale;
            _history.Record(StringTable.CadPlottingPromptRuleNamePlotScale());
            PromptForPlotScale();
            return;
        }

        _state = PickState.Idle;
        _history.Record(StringTable.CadPlottingPromptPickEnclosingPolyline());
        _history.Record(StringTable.CadPlottingPromptEnterPlotScale());
    }

    /// <summary>
    /// Every input is consumed, so this always returns true. Blank input cancels, and keywords are
    /// checked before numbers so a keyword alias is never read as a scale. A number is accepted
    /// only in AwaitingScale; in any other state the options prompt is repeated.
    /// </summary>
    public bool HandleTextInput(string input)
    {
        string text = input.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            Cancel();
            return true;
        }

        if (IsKeyword(text, StringTable.CadPlottingKeyword(), StringTable.GetString16757(), StringTable.Status_Input()))
        {
            // Not awaited: the async step records its own failures and raises Completed if it ends
            // the command.
            _ = OpenPlottingPreferencesAsync();
            return true;
        }

        if (IsKeyword(text, StringTable.CadPlottingKeywordPickSection(), StringTable.CadPlottingKeywordSection(), StringTable.GetString16759()))
        {
            _ = ReloadPlottingSettingsAsync();
            return true;
        }

        if (IsKeyword(text, StringTable.CadPlottingKeywordPolyline(), StringTable.CadPlottingKeywordPolylineShort(), StringTable.CadPlottingKeywordPolylineAlias()))
        {
            // From here clicks must hit a polyline, and a miss is reported rather than treated as
            // an insertion point.
            _state = PickState.AwaitingKeyword;
            _history.Record(StringTable.CadPlottingPromptPickPolyline());
            return true;
        }

        if (_state == PickState.AwaitingScale)
        {
            // For example "500" applies 500, while "0" or "-5" fails and re-prompts without
            // leaving AwaitingScale.
            if (TryParsePositiveDouble(text, out double plotScale))
            {
                ApplyPlotScale(plotScale);
                return true;
            }

            _history.Record(StringTable.CadPlottingMessageInvalidPlotScale());
            PromptForPlotScale();
            return true;
        }

        _history.Record(StringTable.CadPlottingPromptUseOptions());
        return true;
    }

    /// <summary>
    /// In Idle a click first tries a silent polyline pick. Only a click that hits no polyline
    /// becomes the insertion point, after which a valid scale already in the settings is applied at
    /// once; otherwise the state moves to AwaitingScale.
    /// </summary>
    public void HandlePointInput(ScPoint worldPoint)
    {
        if (_state == PickState.AwaitingKeyword)
        {
            TryPickEnclosingPolyline(worldPoint, true);
            return;
        }

        if (_state != PickState.Idle)
        {
            _history.Record(StringTable.CadPlottingMessageEnterPlotScaleFirst());
            return;
        }

        // True means a polyline was hit and handled, even when it was rejected or the scale
        // computation failed, so the click is not also used as an insertion point.
        if (TryPickEnclosingPolyline(worldPoint, false))
        {
            return;
        }

        _previewInsertionPoint = worldPoint;
        _history.Record(StringTable.CadPlottingMessagePointUpdated() + FormatPoint(worldPoint));
        if (PlotScaleCalculator.HasValidPlotScale(_currentSettings))
        {
            ApplyPlotScale(_currentSettings.PlotScale);
            return;
        }

        _state = PickState.AwaitingScale;
        PromptForPlotScale();
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform transform, bool showLabels)
    {
    }

    /// <summary>
    /// Sets IsComplete without raising Completed; once complete, further calls record nothing.
    /// </summary>
    public void Cancel()
    {
        if (IsComplete)
        {
            return;
        }

        _history.Record(StringTable.CadPlottingMessageCancelled());
        IsComplete = true;
    }

    /// <summary>
    /// Returns false only when no polyline lies under the point, and reportMissing decides whether
    /// that miss is announced and re-prompted. An open polyline or one with fewer than three
    /// vertices is rejected but still counts as handled, and the state is left unchanged so another
    /// pick can follow.
    /// </summary>
    private bool TryPickEnclosingPolyline(ScPoint ask, bool reportMissing)
    {
        if (_drawing.HitTestEntity(ask) is not ScPolyline polyline)
        {
            if (reportMissing)
            {
                _history.Record(StringTable.CadPlottingMessageMissingPolyline());
                _history.Record(StringTable.CadPlottingPromptPickPolyline());
            }
            return false;
        }

        if (!polyline.IsClosed || polyline.Vertices.Count < 3)
        {
            _history.Record(StringTable.CadPlottingMessageClosedPolylineSuggestion());
            _history.Record(StringTable.CadPlottingPromptPickPolyline());
            return true;
        }

        string scaleLayerName = GetLegacyLayerMappedNameOrDefault(
            StringTable.CadPlottingLegacyLayerScale(),
            StringTable.CadPlottingDefaultScaleLayerName());
        SurveyPlottingPickResult result = _plotScaleCalculator.ComputePlotPick(
            polyline.Vertices,
            StringTable.CadPlottingPickDefaultRuleName(),
            scaleLayerName,
            2);

        // A failed or blank scale result drops back to Idle so the next click can again pick a
        // polyline or set an insertion point.
        if (!result.Success || string.IsNullOrWhiteSpace(result.PlotScale))
        {
            _history.Record(result.Message);
            _history.Record(StringTable.CadPlottingPromptPickAgain());
            _state = PickState.Idle;
            return true;
        }

        // The label anchor uses the calculator's centre where it parses; for a square with corners
        // (0,0), (10,0), (10,10), (0,10) and no usable centre it falls back to the vertex average
        // (5, 5).
        var labelPoint = new ScPoint(
            MidpointPreferringCoordinateOrAverage(result.CenterX, polyline.Vertices.Average(v => v.PreciseX)),
            MidpointPreferringCoordinateOrAverage(result.CenterY, polyline.Vertices.Average(v => v.PreciseY)),
            0d);
        _plotScaleCalculator.WritePlottingMetadata(
            _sidecar,
            StringTable.CadPlottingCommandName(),
            result.PlotScale,
            labelPoint,
            StringTable.CadPlottingSourcePolyline(),
            scaleLayerName);

        _history.Record(result.Message);
        // The insertion reads the settings back from the sidecar just written and marks the
        // command complete when it finishes.
        _ = InsertTitleBlockFromSidecarAsync();
        return true;
    }

    /// <summary>
    /// Needs a preview point; without one it returns to Idle and reports it. The scale is stored as
    /// invariant text, so 1250.5 is written as "1250.5" whatever the current culture.
    /// </summary>
    private void ApplyPlotScale(double plotScale)
    {
        ScPoint savePoint;
        if (_previewInsertionPoint is ScPoint existingPoint)
        {
            savePoint = existingPoint;
        }
        else
        {
            _state = PickState.Idle;
            _history.Record(StringTable.CadPlottingMessageMissingPreviewPoint());
            return;
        }

        _plotScaleCalculator.WritePlottingMetadata(
            _sidecar,
            StringTable.CadPlottingCommandName(),
            plotScale.ToString(CultureInfo.InvariantCulture),
            savePoint,
            StringTable.CadPlottingLayerPlotMetadata(),
            GetLegacyLayerMappedNameOrDefault(StringTable.CadPlottingLegacyLayerScale(), StringTable.CadPlottingDefaultScaleLayerName()));
        _history.Record(StringTable.CadPlottingMessageSavedThisDrawingOnly() + plotScale.ToString(CultureInfo.InvariantCulture));
        // Not awaited, so callers return before insertion finishes and completion arrives through
        // InsertTitleBlockAsync.
        _ = InsertTitleBlockFromSidecarAsync();
    }

    /// <summary>
    /// After the preferences page closes, the settings are reread from the sidecar. A title block
    /// is inserted only when both a centre and a valid scale exist; otherwise the command resumes
    /// at the scale prompt when a centre is known, or at the polyline prompt when none is.
    /// </summary>
    private async Task OpenPlottingPreferencesAsync()
    {
        if (_isRunningStep)
        {
            return;
        }

        _isRunningStep = true;

        try
        {
            _history.Record(StringTable.CadPlottingMessageOpeningPreferences());
            await _openPreferences(PreferencesPage.PlottingScale);
            SurveyPlottingSettings settings = _plotScaleCalculator.ReadPlottingSettings(_sidecar);
            if (!settings.HasCenter || !PlotScaleCalculator.HasValidPlotScale(settings))
            {
                _history.Record(StringTable.CadPlottingMessageMissingPreviewPointAfterPreferences());
                _state = settings.HasCenter ? PickState.AwaitingScale : PickState.Idle;
                if (settings.HasCenter)
                {
                    _previewInsertionPoint = settings.Center;
                    PromptForPlotScale();
                }
                else
                {
                    _history.Record(StringTable.CadPlottingPromptPickEnclosingPolyline());
                }
                return;
            }

            await InsertTitleBlockAsync(settings);
        }
        catch (Exception ex)
        {
            _history.Record(StringTable.CadPlottingMessagePreferencesFailed() + ex.Message);
        }
        finally
        {
            _isRunningStep = false;
            // Completed fires here only if IsComplete is set and it has not fired yet; early
            // returns leave the command running.
            RaiseCompletedIfComplete();
        }
    }

    /// <summary>
    /// Awaits the change callback, then rereads the sidecar. An existing preview point takes
    /// priority and receives the reloaded scale; failing that, a stored centre with a valid scale
    /// is inserted directly; otherwise the command returns to Idle.
    /// </summary>
    private async Task ReloadPlottingSettingsAsync()
    {
        if (_isRunningStep)
        {
            return;
        }

        _isRunningStep = true;

        try
        {
            await _onChanged();
            SurveyPlottingSettings settings = _plotScaleCalculator.ReadPlottingSettings(_sidecar);
            if (_previewInsertionPoint.HasValue && PlotScaleCalculator.HasValidPlotScale(settings))
            {
                // ApplyPlotScale starts insertion without awaiting it, so the command may not be
                // complete yet when the finally below runs; Completed is then raised by the
                // insertion itself.
                ApplyPlotScale(settings.PlotScale);
                return;
            }

            if (settings.HasCenter && PlotScaleCalculator.HasValidPlotScale(settings))
            {
                await InsertTitleBlockAsync(settings);
                return;
            }

            _history.Record(StringTable.CadPlottingMessageMissingPreviewPoint());
            _state = PickState.Idle;
        }
        catch (Exception ex)
        {
            _history.Record(StringTable.CadPlottingMessageReloadFailed() + ex.Message);
        }
        finally
        {
            _isRunningStep = false;
            RaiseCompletedIfComplete();
        }
    }

    private Task InsertTitleBlockFromSidecarAsync()
    {
        return InsertTitleBlockAsync(_plotScaleCalculator.ReadPlottingSettings(_sidecar));
    }

    /// <summary>
    /// Reports missing attribute tags and the lot number source, then notifies the template and
    /// panel callbacks. The finally marks the command complete whether insertion succeeded,
    /// returned a failure message or threw, so any attempt ends the command.
    /// </summary>
    private async Task InsertTitleBlockAsync(SurveyPlottingSettings settings)
    {
        try
        {
            _history.Record(
                StringTable.CadPlottingMessageInsertingTitleBlock() +
                settings.PlotScale.ToString(CultureInfo.InvariantCulture) +
                StringTable.CadPlottingMessageInsertingTitleBlockSuffix());
            _history.Record(StringTable.CadPlottingMessageTitleBlockWorking());
            TitleBlockInsertionResult result = await _titleBlockInserter.InsertTitleBlockAsync(
                _drawing,
                _sidecar,
                settings,
                new CommandOptions(
                    StringTable.CadPlottingCommandName(),
                    StringTable.CadPlottingCommandName(),
                    StringTable.CadPlottingTitleBlockOption(),
                    StringTable.CadPlottingCommandName(),
                    StringTable.CadPlottingTitleBlockLayer(),
                    true,
                    true,
                    true));
            foreach (string tag in result.MissingAttributeTags)
            {
                _history.Record(StringTable.CadPlottingMessageMissingAttribute() + tag);
            }

            if (result.Inserted && !string.IsNullOrWhiteSpace(result.LotNoSourceMotherLot))
            {
                _history.Record(StringTable.CadPlottingMessageLotNoSource() + result.LotNoSourceMotherLot);
            }

            _history.Record(result.Message);
            _onAssetTemplateChanged();
            _refreshPanel();
        }
        catch (Exception ex)
        {
            _history.Record(StringTable.CadPlottingMessageTitleBlockFailed() + ex.Message);
        }
        finally
        {
            IsComplete = true;
            RaiseCompletedIfComplete();
        }
    }

    /// <summary>
    /// Shows the construction-time scale as the current value when it is valid, otherwise the
    /// default denominator text.
    /// </summary>
    private void PromptForPlotScale()
    {
        string currentValue = PlotScaleCalculator.HasValidPlotScale(_currentSettings)
            ? _currentSettings.PlotScale.ToString(CultureInfo.InvariantCulture)
            : StringTable.CadPlottingCurrentDefaultDenominator();
        _history.Record(StringTable.CadPlottingPromptPlotDenominator() + currentValue + StringTable.CadPlottingPromptPlotDenominatorSuffix());
    }

    /// <summary>
    /// Looks the legacy name up among the sidecar string values collected under the plotting
    /// keyword; a missing or blank mapping yields the fallback.
    /// </summary>
    private string GetLegacyLayerMappedNameOrDefault(string legacyLayerName, string fallbackLayerName)
    {
        return SidecarStore.CollectStringValues(_sidecar, StringTable.CadPlottingKeyword()).TryGetValue(legacyLayerName, out string? layerName) && !string.IsNullOrWhiteSpace(layerName)
            ? layerName
            : fallbackLayerName;
    }

    /// <summary>
    /// Case-insensitive ordinal comparison against each alias; the whole trimmed input must match
    /// one of them.
    /// </summary>
    private static bool IsKeyword(string input, params string[] keywords)
    {
        return keywords.Any(keyword => input.Equals(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tries invariant culture first and the current culture only if that parse fails, then accepts
    /// only finite values above zero. "2,500" gives 2500 and "1e3" gives 1000, while "0", "-3" or
    /// "NaN" return false.
    /// </summary>
    private static bool TryParsePositiveDouble(string value, out double result)
    {
        if (double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result) ||
            double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out result))
        {
            return double.IsFinite(result) && result > 0;
        }

        return false;
    }

    /// <summary>
    /// The calculator's centre coordinate when it parses to a finite number, otherwise the vertex
    /// average.
    /// </summary>
    private static double MidpointPreferringCoordinateOrAverage(string? coordinate, double average)
    {
        // A null or unparseable coordinate makes TryParse return false, so the average is used.
        return double.TryParse(coordinate, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value
            : average;
    }

    private static string FormatPoint(ScPoint point)
    {
        return point.PreciseX.ToString(CultureInfo.InvariantCulture) + StringTable.PointSeparator() + point.PreciseY.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Fires at most once per command, and only after IsComplete has been set.
    /// </summary>
    private void RaiseCompletedIfComplete()
    {
        if (IsComplete && !_completedRaised)
        {
            _completedRaised = true;
            _completed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Idle takes a polyline click or an insertion point, AwaitingScale expects a typed scale and
    /// rejects clicks, and AwaitingKeyword requires clicks to hit a polyline after the polyline
    /// keyword.
    /// </summary>
    private enum PickState
    {
        Idle = 0,
        AwaitingScale = 1,
        AwaitingKeyword = 2
    }
}
