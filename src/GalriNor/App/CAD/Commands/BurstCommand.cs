using CadImport;
using Collections;
using Geometry;
using Localization;

using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

using SkiaSharp;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// 블록 레퍼런스 또는 보이는 블록 전체를 대상으로 폭파 명령을 구현한다.
/// </summary>
public sealed class BurstCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
{
	/// <summary>
	/// 도면 문서 서비스이다.
	/// </summary>
	private readonly CadDrawing drawing;

	/// <summary>
	/// 명령 입력줄 서비스이다.
	/// </summary>
	private readonly CommandHistory output;

	/// <summary>
	/// 명령 완료 여부를 저장한다.
	/// </summary>
	private bool isComplete;

	/// <summary>
	/// 선택 수집 모드 여부를 저장한다.
	/// </summary>
	private bool isSelectingObjects;

	/// <summary>
	/// 현재 선택된 엔터티를 저장한다.
	/// </summary>
	private readonly List<ScEntity> selectedEntities = new List<ScEntity>();

	/// <summary>
	/// 폭파 명령의 새 인스턴스를 초기화한다.
	/// </summary>
	/// <param name="reDrawing">도면 문서 서비스이다.</param>
	/// <param name="reWorkspace">명령 입력줄 서비스이다.</param>
	public BurstCommand(CadDrawing reDrawing, CommandHistory reWorkspace)
	{
		drawing = reDrawing;
		output = reWorkspace;
	}

	/// <summary>
	/// 명령 이름을 가져온다.
	/// </summary>
	public string Name => StringTable.BurstCommandName();

	/// <summary>
	/// 활성 도구이다.
	/// </summary>
	public CadToolKind Tool => CadToolKind.Start;

	/// <summary>
	/// 명령 완료 여부이다.
	/// </summary>
	public bool IsComplete
	{
		get => isComplete;
		private set => isComplete = value;
	}

	/// <summary>
	/// 선택 수집 상태이다.
	/// </summary>
	public bool IsSelectingObjects
	{
		get => isSelectingObjects;
		private set => isSelectingObjects = value;
	}

	/// <summary>
	/// 객체 선택 상태이다.
	/// </summary>
	public bool IsPickingObject => IsSelectingObjects;

	/// <summary>
	/// 폭파 명령을 시작한다.
	/// </summary>
	public void Start()
	{
		output.Record(StringTable.BurstInputPrompt());
		selectedEntities.Clear();
		// Blocks already selected when the command starts are burst at once without asking for a
		// selection.
		selectedEntities.AddRange(drawing.GetSelectedEntities());
		SetSelectionHint();
		if (selectedEntities.Count > 0)
		{
			FinishSelection();
		}
		else
		{
			IsSelectingObjects = true;
		}
	}

	/// <summary>
	/// 폭파 상세 명령을 처리한다.
	/// </summary>
	/// <param name="rsInput">입력 텍스트이다.</param>
	/// <returns>입력을 처리했으면 true이다.</returns>
	public bool HandleTextInput(string rsInput)
	{
		if (!IsSelectingObjects)
		{
			return false;
		}

		string rsNormalized = rsInput.Trim();
		// An empty or blank line ends selection and runs the burst on whatever has been collected,
		// even if that is nothing.
		if (string.IsNullOrWhiteSpace(rsNormalized))
		{
			FinishSelection();
			return true;
		}

		// The select-all keyword is compared ignoring case and replaces the selection with every
		// visible entity.
		if (rsNormalized.Equals(StringTable.SelectAllKeyword(), StringComparison.OrdinalIgnoreCase))
		{
			OnSelectionResult(drawing.VisibleEntities.ToList(), CadSelectionResultKind.Picked, false);
			return true;
		}
		return false;
	}

	/// <summary>
	/// 점을 선택 결과에 반영한다.
	/// </summary>
	/// <param name="rpPoint">선택 기준 도면 좌표이다.</param>
	public void SelectAt(ScPoint rpPoint)
	{
		IReadOnlyList<ScEntity> rsCandidates = drawing.HitTestEntities(rpPoint, drawing.PickToleranceScreenPixels);
		// The pick tolerance is in screen pixels, so dividing by zoom gives drawing units; at
		// least one pixel is used. Example: tolerance 5 at zoom 2 gives 2.5 units.
		float rfSelectThreshold = MathF.Max(1F, drawing.PickToleranceScreenPixels) / drawing.Viewport.ZoomScale;
		ScEntity? rsPickedEntity = drawing.Selection.PickEntityAt(rpPoint, rsCandidates, rfSelectThreshold);
		// A miss passes an empty list so the selection message still reports zero picked.
		IReadOnlyList<ScEntity> rsPickedEntities = rsPickedEntity is null ? Array.Empty<ScEntity>() : new SingleItemList<ScEntity>(rsPickedEntity);
		OnSelectionResult(rsPickedEntities, CadSelectionResultKind.Picked, false);
	}

	/// <summary>
	/// 창 선택 결과를 반영한다.
	/// </summary>
	/// <param name="rpStart">선택창 시작 도면 좌표이다.</param>
	/// <param name="rpEnd">선택창 끝 도면 좌표이다.</param>
	/// <param name="rbCrossing">걸침 선택 여부이다.</param>
	public void SelectWindow(ScPoint rpStart, ScPoint rpEnd, bool rbCrossing)
	{
		OnSelectionResult(drawing.QueryEntitiesInBox(rpStart, rpEnd, rbCrossing), rbCrossing ? CadSelectionResultKind.Crossing : CadSelectionResultKind.Window, false);
	}

	/// <summary>
	/// 선택 결과를 명령 선택 목록에 합치고 표시 상태를 갱신한다.
	/// </summary>
	/// <param name="rsEntities">선택 결과 엔터티 목록이다.</param>
	/// <param name="reKind">선택 결과 종류이다.</param>
	/// <param name="rbReplace">기존 선택을 교체하면 true이다.</param>
	public void OnSelectionResult(IReadOnlyList<ScEntity> rsEntities, CadSelectionResultKind reKind, bool rbReplace)
	{
		// The helper updates selectedEntities in place and returns the entities it highlighted,
		// whose count goes into the message.
		IReadOnlyList<ScEntity> rsHighlightedEntities = SelectionHelpers.SelectEntities(drawing, selectedEntities, rsEntities, rbReplace, null);
		output.Record(SelectionHelpers.BuildSelectionMessage(reKind, rsHighlightedEntities.Count, selectedEntities.Count, rbReplace));
		SetSelectionHint();
	}

	/// <summary>
	/// 선택 모드이면 입력 점을 선택에 반영한다.
	/// </summary>
	/// <param name="rpPoint">입력 도면 좌표이다.</param>
	public void HandlePointInput(ScPoint rpPoint)
	{
		if (IsSelectingObjects)
		{
			SelectAt(rpPoint);
		}
	}

	/// <summary>
	/// 커서 이동은 사용하지 않는다.
	/// </summary>
	/// <param name="rpWorldPoint">커서 도면 좌표이다.</param>
	public void HandlePointMove(ScPoint rpWorldPoint)
	{
	}

	/// <summary>
	/// 폭파 임시 미리보기를 그리지 않는다.
	/// </summary>
	/// <param name="rsCanvas">Skia 캔버스이다.</param>
	/// <param name="rsViewport">화면 표시 상태이다.</param>
	/// <param name="rbDarkTheme">어두운 배경 테마이면 true이다.</param>
	public void Draw(SKCanvas rsCanvas, ViewTransform rsViewport, bool rbDarkTheme)
	{
	}

	/// <summary>
	/// 명령을 닫는다.
	/// </summary>
	public void Cancel()
	{
		IsComplete = true;
	}

	/// <summary>
	/// 선택을 확정한다.
	/// </summary>
	private void FinishSelection()
	{
		IsSelectingObjects = false;
		List<ScBlockReference> rsBlocks = selectedEntities.OfType<ScBlockReference>().ToList();
		// Everything that is not a block reference is counted as skipped and reported, but not
		// changed.
		int rnSkippedCount = selectedEntities.Count - rsBlocks.Count;
		if (rnSkippedCount > 0)
		{
			output.Record(rnSkippedCount + StringTable.BurstSkippedNonBlockSuffix());
		}

		// Non-explodable blocks are only counted and reported here; they are still passed on
		// below.
		int rnNoBreakCount = rsBlocks.Count(reBlock => !reBlock.Definition.AllowExplode);
		if (rnNoBreakCount > 0)
		{
			output.Record(rnNoBreakCount + StringTable.BurstNotExplodableSuffix());
		}

		// The returned count drives the message; when it is zero the command still ends.
		int rnChangedCount = drawing.ExplodeBlockReferences(rsBlocks);
		if (rnChangedCount == 0)
		{
			output.Record(StringTable.BurstNothingChangedMessage());
			IsComplete = true;
			return;
		}

		output.Record(rnChangedCount + StringTable.BurstCompletedSuffix());
		IsComplete = true;
	}

	/// <summary>
	/// 현재 선택 옵션 안내를 표시한다.
	/// </summary>
	private void SetSelectionHint()
	{
		output.Record(StringTable.BurstSelectionHint());
	}
}
