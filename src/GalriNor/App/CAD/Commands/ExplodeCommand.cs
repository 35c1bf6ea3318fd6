using CadImport;
using Collections;
using Localization;

using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

using SkiaSharp;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// 블록 레퍼런스의 정의된 entity 목록이나 폴리선을 역조립하는 명령을 구현한다.
/// </summary>
public sealed class ExplodeCommand : ICadCommand, IObjectPickCommand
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
	/// 폭파 명령의 새 인스턴스를 초기화한다.
	/// </summary>
	/// <param name="reDrawing">도면 문서 서비스이다.</param>
	/// <param name="reWorkspace">명령 입력줄 서비스이다.</param>
	public ExplodeCommand(CadDrawing reDrawing, CommandHistory reWorkspace)
	{
		drawing = reDrawing;
		output = reWorkspace;
	}

	/// <summary>
	/// 명령 이름을 가져온다.
	/// </summary>
	public string Name => StringTable.ExplodeCommandName();

	/// <summary>
	/// 활성 도구이다.
	/// </summary>
	public CadToolKind Tool => CadToolKind.Quaternary;

	/// <summary>
	/// 명령 완료 여부이다.
	/// </summary>
	public bool IsComplete
	{
		get => isComplete;
		private set => isComplete = value;
	}

	/// <summary>
	/// 객체 선택 상태이다.
	/// </summary>
	public bool IsPickingObject => true;

	/// <summary>
	/// 폭파 명령을 시작한다.
	/// </summary>
	public void Start()
	{
		output.Record(StringTable.ExplodeInputPrompt());
		output.Record(StringTable.ExplodeCommandHint());
	}

	/// <summary>
	/// 폭파는 명령 입력을 받지 않는다.
	/// </summary>
	/// <param name="rsInput">입력 텍스트이다.</param>
	/// <returns>항상 false이다.</returns>
	public bool HandleTextInput(string rsInput)
	{
		return false;
	}

	/// <summary>
	/// 블록 또는 폴리선을 선택해 폭파한다.
	/// </summary>
	/// <param name="rpPoint">선택 기준 도면 좌표이다.</param>
	public void HandlePointInput(ScPoint rpPoint)
	{
		// Only a block reference or a polyline with at least two vertices is exploded; anything
		// else, including a miss, gets the invalid-target message and the command stays open for
		// another pick.
		ScEntity rsEntity = drawing.HitTestEntity(rpPoint);
		if (rsEntity is ScBlockReference blockReference)
		{
			// A block whose definition forbids exploding is left untouched and the command stays
			// open.
			if (!blockReference.Definition.AllowExplode)
			{
				output.Record(StringTable.BlockNotExplodableMessage());
			}
			else
			{
				drawing.ExplodeBlockReference(blockReference);
				output.Record(StringTable.BlockExplodedMessage());
				IsComplete = true;
			}
		}
		else if (!(rsEntity is ScPolyline rsPolyline) || rsPolyline.Vertices.Count < 2)
		{
			output.Record(StringTable.ExplodeTargetInvalidMessage());
		}
		else
		{
			// The checkpoint is taken before the polyline is removed so one undo restores the
			// polyline and drops all the new lines together.
			drawing.RecordUndoCheckpoint();
			drawing.RemoveEntity(rsPolyline);
			// One line per segment, carrying over layer, color, line type, weight and line type
			// scale; a segment that TryGetSegment rejects is skipped rather than failing the
			// command.
			for (int rsIndex = 0; rsIndex < rsPolyline.SegmentCount; rsIndex++)
			{
				if (rsPolyline.TryGetSegment(rsIndex, out ScPoint rsStart, out ScPoint rsEnd))
				{
					ScLine rsLine = new ScLine(rsStart, rsEnd, rsPolyline.LayerName, rsPolyline.ColorName, rsPolyline.LineTypeName, rsPolyline.LineWeight);
					// Line type scale is not a constructor argument, so it is copied separately or
					// the dashes would change spacing.
					rsLine.SetLineTypeScale(rsPolyline.LineTypeScale);
					drawing.AddEntityInternal(rsLine);
				}
			}
			output.Record(StringTable.PolylineExplodedMessage());
			IsComplete = true;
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
}
