/*
 * Marks short segments through a two-step prompt. The user picks an entity, then types a length
 * threshold in centimetres, and ShortSegmentMarker is called with both. The command then reports
 * the marked segment and polyline counts for the target layer. Blank input at the pick step ends
 * the command, a miss re-prompts, and an invalid threshold re-prompts without losing the pick. One
 * accepted threshold always completes the command.
 */
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using Platform;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;
using GalriNor.App.Services;

namespace GalriNor.App.CAD.Commands;

public sealed class MarkShortSegmentsCommand : ICadCommand, IObjectPickCommand
{
  private readonly CadDrawing context;
  private readonly CommandHistory transcript;
  private readonly ShortSegmentMarker service;

  private enum PickStage
  {
    AwaitingEntity,
    AwaitingDistance,
  }

  private PickStage inputState = PickStage.AwaitingEntity;
  private ScEntity? selectedPolyline;

  public MarkShortSegmentsCommand(
      CadDrawing context,
      CommandHistory transcript,
      ShortSegmentMarker? service = null)
  {
    this.context = context;
    this.transcript = transcript;
    // Callers may inject a marker; otherwise a default one is created.
    this.service = service ?? new ShortSegmentMarker();
  }

  public string Name => StringTable.ayp();

  public CadToolKind Tool => CadToolKind.Text;

  public bool IsComplete { get; private set; }

  /// <summary>
  /// Pick mode is reported only during the entity stage and before completion.
  /// </summary>
  public bool IsPickingObject => this.inputState == PickStage.AwaitingEntity && !this.IsComplete;

  public CadToolMode InputMode => this.inputState == PickStage.AwaitingDistance
      ? CadToolMode.Move
      : CadToolMode.Select;

  public void Start()
  {
    this.transcript.Record(StringTable.eoU());
    this.PromptForPolylineSelection();
  }

  public bool HandleTextInput(string input)
  {
    var trimmed = input.Trim();

    if (this.inputState == PickStage.AwaitingEntity)
    {
      // 空入力でコマンドを終了する。
      if (string.IsNullOrWhiteSpace(trimmed))
      {
        this.IsComplete = true;
        return true;
      }

      // Non-blank text while picking returns false so the caller can handle it.
      return false;
    }

    // Reaching the distance stage with no picked entity ends the command rather than calling the
    // service without one.
    if (this.selectedPolyline == null)
    {
      this.IsComplete = true;
      return true;
    }

    // 空入力は 0 として扱う。
    if (string.IsNullOrWhiteSpace(trimmed))
    {
      this.ApplyThresholdCentimeters(0);
      return true;
    }

    // Parsing uses the current culture, so in a locale with a comma decimal separator "1,5" reads
    // as 1.5. NaN, infinities and negatives are rejected, while zero is accepted.
    if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out var cm)
        || double.IsNaN(cm)
        || double.IsInfinity(cm)
        || cm < 0)
    {
      this.transcript.Record(StringTable.eou());
      this.PromptForThresholdInput();
      return true;
    }

    this.ApplyThresholdCentimeters(cm);
    return true;
  }

  public void HandlePointInput(ScPoint point)
  {
    if (this.inputState != PickStage.AwaitingEntity)
    {
      return;
    }

    // The pick uses the drawing's screen-pixel tolerance. The picked entity's type is not checked
    // here; it is passed to the service as is.
    var entity = this.context.HitTestEntityWithTolerance(point, this.context.PickToleranceScreenPixels);
    if (entity == null)
    {
      this.transcript.Record(StringTable.dAp());
      this.PromptForPolylineSelection();
      return;
    }

    this.selectedPolyline = entity;
    this.PromptForThresholdInput();
  }

  public void HandlePointMove(ScPoint point)
  {
  }

  public void Draw(SKCanvas canvas, ViewTransform view, bool highlight)
  {
  }

  public void Cancel()
  {
    this.IsComplete = true;
  }

  private void PromptForPolylineSelection()
  {
    this.inputState = PickStage.AwaitingEntity;
    this.transcript.Record(StringTable.eoV());
  }

  private void PromptForThresholdInput()
  {
    this.inputState = PickStage.AwaitingDistance;
    this.transcript.Record(StringTable.eov());
  }

  private void ApplyThresholdCentimeters(double threshold)
  {
    var result = service.MarkShortSegments(
        this.context,
        this.selectedPolyline,
        new ShortSegmentMarkerOptions(threshold));

    // A zero polyline count produces a different message naming the target layer, and the command
    // completes either way.
    if (result.PolylineCount == 0)
    {
      this.transcript.Record($"{StringTable.eoW()}{result.TargetLayer}{StringTable.blZ()}");
      this.IsComplete = true;
      return;
    }

    this.transcript.Record($"{StringTable.eow()}{result.MarkedSegmentCount}{StringTable.eoX()}{result.TargetLayer}{StringTable.eox()}{result.PolylineCount}{StringTable.COS()}");
    this.IsComplete = true;
  }
}
