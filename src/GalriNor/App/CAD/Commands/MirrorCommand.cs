/*
 * Mirrors the selected entities across an axis given by two picked points, reusing selection
 * handling from ModifyTransformCommand. Once selection ends, the first click stores the axis start
 * and the second stores its end, then asks whether to erase the sources. The answer typed next
 * clones and mirrors each selected entity, optionally removing the originals. Between the two
 * clicks, Draw previews the axis to the cursor and the mirrored selection.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;
using SkiaSharp;
namespace GalriNor.App.CAD.Commands;

public sealed class MirrorCommand : ModifyTransformCommand
{
	private ScPoint? firstAxisPoint;
	private ScPoint? secondAxisPoint;
	private ScPoint? previewPoint;
	/// <summary>
	/// Set after the second axis point so that text input is read as the erase answer only at that
	/// stage.
	/// </summary>
	private bool isAwaitingEraseAnswer;

	public MirrorCommand(CadDrawing reDrawing, CommandHistory reWorkspace) : base(reDrawing, reWorkspace)
	{
	}

	public override string Name => StringTable.MirrorCommandName();

	public override CadToolKind Tool => CadToolKind.Finish;
	protected override void PromptForBasePoint()
	{
		output.Record(StringTable.MirrorFirstPointPrompt());
	}
	protected override void PromptForDestination()
	{
		output.Record(StringTable.MirrorSecondPointPrompt());
	}

	public override void HandlePointInput(ScPoint rpPoint)
	{
		if (IsSelectingObjects)
		{
			SelectAt(rpPoint);
		}
		else if (firstAxisPoint is null)
		{
			firstAxisPoint = rpPoint;
			previewPoint = rpPoint;
			PromptForDestination();
		}
		else
		{
			secondAxisPoint = rpPoint;
			isAwaitingEraseAnswer = true;
			output.Record(StringTable.MirrorEraseSourcePrompt());
		}
	}

	public override bool HandleTextInput(string rsInput)
	{
		if (base.HandleTextInput(rsInput))
		{
			return true;
		}
		if (!isAwaitingEraseAnswer)
		{
			return false;
		}
		// An empty answer falls through and keeps the sources. Text other than the four keywords
		// is rejected, and the prompt stays open.
		string rsNormalized = rsInput.Trim().ToUpperInvariant();
		bool rbEraseSource = rsNormalized == StringTable.EraseSourceKeyword() || rsNormalized == StringTable.EraseSourceKeywordAlt();
		if (rsNormalized.Length > 0 && !(rsNormalized == StringTable.EraseSourceKeyword()) && !(rsNormalized == StringTable.EraseSourceKeywordAlt()) && rsNormalized != StringTable.KeepSourceKeyword() && !(rsNormalized == StringTable.KeepSourceKeywordAlt()))
		{
			output.Record(StringTable.MirrorEraseAnswerInvalidMessage());
			return true;
		}
		PerformMirror(rbEraseSource);
		return true;
	}

	private void PerformMirror(bool rbEraseSource)
	{
		if (firstAxisPoint is null || secondAxisPoint is null)
		{
			return;
		}
		// Recorded before any clone is added, so one checkpoint covers both the added clones and
		// the removed sources.
		drawing.RecordUndoCheckpoint();
		List<ScEntity> rsMirrored = new List<ScEntity>();
		foreach (ScEntity rsEntity in selectedEntities)
		{
			// Only the clone is mirrored, so the originals stay unchanged unless erased below.
			ScEntity rsClone = rsEntity.Clone();
			rsClone.Mirror(firstAxisPoint.Value, secondAxisPoint.Value);
			drawing.AddEntityInternal(rsClone);
			rsMirrored.Add(rsClone);
		}
		if (rbEraseSource)
		{
			foreach (ScEntity rsEntity2 in selectedEntities)
			{
				drawing.RemoveEntity(rsEntity2);
			}
			// When the sources are removed, the selection is replaced by the mirrored clones.
			drawing.Selection.SetSelectionRange(drawing.Entities, rsMirrored);
			output.Record(StringTable.MirrorCompletedSourceErasedMessage());
		}
		else
		{
			output.Record(StringTable.MirrorCompletedMessage());
		}
		FinishSelection();
	}

	/// <summary>
	/// Left empty because mirroring happens in PerformMirror once the erase answer arrives.
	/// </summary>
	protected override void ApplyTransform(ScPoint rpWorldPoint)
	{
	}
	public override void HandlePointMove(ScPoint rpWorldPoint)
	{
		previewPoint = rpWorldPoint;
	}
	public override void Draw(SKCanvas rsCanvas, ViewTransform rsViewport, bool rbDarkTheme)
	{
		if (firstAxisPoint is null || previewPoint is null)
		{
			return;
		}
		ScPoint rpFirst = firstAxisPoint.Value;
		ScPoint rpSecond = previewPoint.Value;
		// Skips the preview when the cursor is within 0.01 of the first point, where the axis
		// would have almost no length.
		if (!(ScPoint.Distance(rpFirst, rpSecond) <= 0.01F))
		{
			EntityDrawing.DrawDashedLine(rsCanvas, rsViewport, rpFirst, rpSecond, rbDarkTheme);
			EntityDrawing.DrawEntities(rsCanvas, rsViewport, selectedEntities, delegate(ScEntity reEntity)
			{
				reEntity.Mirror(rpFirst, rpSecond);
			}, rbDarkTheme);
		}
	}
}
