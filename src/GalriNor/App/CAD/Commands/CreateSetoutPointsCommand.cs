/*
 * Runs a phased setout command driven by the state field. Start adds the layers and reads the
 * table size and error class from the sidecar data, then either goes straight to placing points
 * when a positive start number was passed in or asks for one. In the placing phase each picked
 * point adds a numbered marker through SetoutPointCreator and is kept in recordedPoints, and a
 * blank entry moves on to a yes/no prompt. A yes or blank answer finishes at once, while no leads
 * to one more point pick; if that point is not at the origin, the recorded points go to
 * BuildSetoutTable. Every finishing path goes through CreateTables, which saves the run's settings
 * to the sidecar and marks the command complete.
 */
using System.Globalization;
using App.LotAdjustment;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Two-stage Setout Points command: prompts for a starting setout number, then
/// accepts world-coordinate points and creates numbered setout markers.
/// A blank entry ends placement and asks whether to finish; declining asks for
/// a reference point that builds the setout table from the recorded points.
/// </summary>
public sealed class CreateSetoutPointsCommand : ICadCommand, IUsesPointInputSnapCommand
{
    private readonly CadDrawing workspace;
    private readonly CommandHistory commandLine;
    private readonly CadNodSidecarData sidecarData;
    private readonly SetoutPointCreator setoutService;
    /// <summary>
    /// Optional start number from the caller; Start skips the start-number prompt only when this
    /// value is above zero.
    /// </summary>
    private readonly int? startSetoutNumber;
    private readonly SetoutMarkerSizeSettings markerSize;

    /// <summary>
    /// The phases run in this order: AwaitingCount takes the start number, PlacingPoints takes
    /// picks, AwaitingReference takes a yes/no answer and AwaitingEndpoint takes one final point.
    /// InputMode and both input handlers switch on this value.
    /// </summary>
    private enum SetoutPhase { AwaitingCount, PlacingPoints, AwaitingReference, AwaitingEndpoint }
    private SetoutPhase state = SetoutPhase.AwaitingCount;
    /// <summary>
    /// First number of the run. It is set only in the start-number step and CreateTables saves it
    /// to the sidecar.
    /// </summary>
    private int startNumber;
    /// <summary>
    /// Number for the next placed marker. It starts equal to startNumber and rises by one per pick,
    /// so a run starting at 5 numbers its markers 5, 6, 7.
    /// </summary>
    private int nextNumber;
    /// <summary>
    /// Table size read once in Start. It sizes the markers and is also passed to BuildSetoutTable.
    /// </summary>
    private double coordMmSpread;
    /// <summary>
    /// Resolved once in Start from the drawing extent, so every marker in one run has the same
    /// size.
    /// </summary>
    private SetoutLayout setoutLayout;
    private int currentDrawingFormat;
    /// <summary>
    /// Number and location of each marker placed in this run, in pick order. Its count is saved to
    /// the sidecar as the number of points created.
    /// </summary>
    private readonly List<SetoutPointRecord> recordedPoints = new();
    private bool isComplete;

    public CreateSetoutPointsCommand(
        CadDrawing workspace,
        CommandHistory commandLine,
        CadNodSidecarData sidecarData,
        SetoutPointCreator? service = null,
        int? startSetoutNumber = null,
        SetoutMarkerSizeSettings? markerSize = null)
    {
        this.workspace = workspace;
        this.commandLine = commandLine;
        this.sidecarData = sidecarData;
        this.setoutService = service ?? new SetoutPointCreator();
        this.startSetoutNumber = startSetoutNumber;
        this.markerSize = markerSize ?? SetoutMarkerSizeSettings.PlotScaleDefaults;
    }

    public string Name => MainWindow.CreateSetoutPointsCommandName;
    public CadToolKind Tool => CadToolKind.Readonly;
    public bool IsComplete { get => isComplete; private set => isComplete = value; }
    /// <summary>
    /// The tool mode follows the phase: Move while waiting for a start number, Rotate at the yes/no
    /// prompt, and Draw for placing points and for the final endpoint pick.
    /// </summary>
    public CadToolMode InputMode => state switch
    {
        SetoutPhase.AwaitingCount => CadToolMode.Move,
        SetoutPhase.AwaitingReference => CadToolMode.Rotate,
        _ => CadToolMode.Draw
    };

    public void Start()
    {
        commandLine.Record(MainWindow.LogPromptSetoutPointsName);
        // Layer setup and the sidecar reads happen once, before any input, so every marker in the
        // run uses the same layout.
        setoutService.AddLayers(workspace, sidecarData);
        coordMmSpread = setoutService.ReadTableSize(sidecarData);
        setoutLayout = SetoutPointCreator.ResolveMarkerSize(coordMmSpread, markerSize);
        currentDrawingFormat = setoutService.ReadErrorClass(sidecarData);

        // A preset start number of zero or less is ignored, and the user is asked for one instead.
        if (startSetoutNumber.HasValue && startSetoutNumber.Value > 0)
        {
            startNumber = startSetoutNumber.Value;
            nextNumber = startNumber;
            state = SetoutPhase.PlacingPoints;
            commandLine.Record(MainWindow.LogPromptFirstSetoutPoint);
        }
        else
        {
            commandLine.Record(MainWindow.LogPromptSetoutStartNumber);
        }
    }

    public bool HandleTextInput(string input)
    {
        var trimmed = input.Trim();
        switch (state)
        {
            case SetoutPhase.AwaitingCount:
            {
                // Only a positive integer parsed with invariant culture is accepted. For example,
                // "12" sets both counters to 12, while "0" or "-3" logs the invalid message and
                // repeats the prompt.
                if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) &&
                    n > 0)
                {
                    startNumber = n;
                    nextNumber = n;
                    state = SetoutPhase.PlacingPoints;
                    commandLine.Record(MainWindow.LogPromptFirstSetoutPoint);
                    return true;
                }
                // Blank input at this step cancels the whole command instead of prompting again.
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    Cancel();
                    return true;
                }
                commandLine.Record(MainWindow.LogInvalidSetoutStartNumber);
                commandLine.Record(MainWindow.LogPromptSetoutStartNumber);
                return true;
            }
            case SetoutPhase.PlacingPoints:
            {
                // Blank input ends placement. Any other text returns false and is left to the
                // caller.
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    state = SetoutPhase.AwaitingReference;
                    commandLine.Record(MainWindow.LogPromptContinueWithTdTable);
                    return true;
                }
                return false;
            }
            case SetoutPhase.AwaitingReference:
            {
                // Blank counts as yes, so pressing Enter finishes without a further point pick.
                if (string.IsNullOrWhiteSpace(trimmed) || IsYes(trimmed))
                {
                    CreateTables();
                    return true;
                }
                if (IsNo(trimmed))
                {
                    state = SetoutPhase.AwaitingEndpoint;
                    commandLine.Record(StringTable.eLe());
                    return true;
                }
                // Any answer other than yes, y, no or n (in any case) repeats the question and
                // stays in this phase.
                commandLine.Record("Invalid response. Enter yes or no.");
                commandLine.Record(MainWindow.LogPromptContinueWithTdTable);
                return true;
            }
            case SetoutPhase.AwaitingEndpoint:
                // Blank input skips the endpoint pick and finishes. Other text returns false.
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    CreateTables();
                    return true;
                }
                return false;
            default:
                return false;
        }
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        // Picks are handled only in this phase and in the endpoint phase below; a pick at any
        // other time is ignored.
        if (state == SetoutPhase.PlacingPoints)
        {
            setoutService.AddSetoutPointWithMarker(
                workspace,
                worldPoint,
                nextNumber,
                setoutLayout,
                CadLayer.SetoutPointsName);
            recordedPoints.Add(new SetoutPointRecord(nextNumber, worldPoint));
            nextNumber++;
            commandLine.Record(MainWindow.LogPromptFirstSetoutPoint);
            return;
        }

        if (state == SetoutPhase.AwaitingEndpoint)
        {
            // A pick exactly at (0,0) skips building the table. In both cases the command then
            // finishes.
            if (worldPoint.PreciseX != 0 || worldPoint.PreciseY != 0)
            {
                setoutService.BuildSetoutTable(
                    workspace,
                    recordedPoints,
                    worldPoint,
                    coordMmSpread,
                    currentDrawingFormat);
            }
            CreateTables();
            return;
        }
    }

    public void Draw(SKCanvas canvas, ViewTransform view, bool drawPoints)
    {
    }

    /// <summary>
    /// Cancel marks the command complete without writing the run's settings to the sidecar.
    /// </summary>
    public void Cancel()
    {
        IsComplete = true;
        commandLine.Record(MainWindow.LogSetoutPointsCancelled);
    }

    private void CreateTables()
    {
        // Saves this run's settings under the command name. The keys are compared
        // case-insensitively, numbers are written with invariant culture, and the timestamp uses
        // the round-trip "O" format.
        SidecarStore.StoreValueSet(sidecarData, Name, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [CadNodSidecarData.Keys.LastSetoutCommand] = Name,
            [CadNodSidecarData.Keys.LastDrawingLayer] = CadLayer.TdTableName,
            [StringTable.bWE()] = StringTable.axx(),
            [CadNodSidecarData.Keys.LastSetoutStartNumber] = startNumber.ToString(CultureInfo.InvariantCulture),
            [StringTable.dTX()] = StringTable.eLg(),
            [CadNodSidecarData.Keys.LastSetoutCircleDiameterMode] = markerSize.CircleDiameterMode.ToString(),
            [CadNodSidecarData.Keys.LastSetoutCircleDiameterOverride] = markerSize.CircleDiameterOverride.ToString(CultureInfo.InvariantCulture),
            [CadNodSidecarData.Keys.LastSetoutTextSizeMode] = markerSize.TextSizeMode.ToString(),
            [CadNodSidecarData.Keys.LastSetoutTextSizeOverride] = markerSize.TextSizeOverride.ToString(CultureInfo.InvariantCulture),
            [StringTable.CachedText12418()] = StringTable.eLH(),
            [StringTable.EiO()] = StringTable.eLh(),
            [StringTable.BiS()] = StringTable.boc(),
            [StringTable.py()] = StringTable.CachedText12384(),
            [StringTable.bYB()] = StringTable.bLc(),
            [CadNodSidecarData.Keys.LastSetoutPointsCreated] = recordedPoints.Count.ToString(CultureInfo.InvariantCulture),
            [CadNodSidecarData.Keys.LastTdCommand] = MainWindow.CreateSetoutPointsCommandName,
            [StringTable.bSH()] = StringTable.eLi(),
            [CadNodSidecarData.Keys.LastRunTimestampUtc] = DateTimeOffset.UtcNow.ToString("O"),
        }, true);
        IsComplete = true;
        commandLine.Record(MainWindow.LogSetoutPointsCreated);
    }


    /// <summary>
    /// Accepts YES or Y in any case. IsNo does the same with NO and N.
    /// </summary>
    private static bool IsYes(string value) =>
        value.Equals("YES", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("Y", StringComparison.OrdinalIgnoreCase);

    private static bool IsNo(string value) =>
        value.Equals("NO", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("N", StringComparison.OrdinalIgnoreCase);
}
