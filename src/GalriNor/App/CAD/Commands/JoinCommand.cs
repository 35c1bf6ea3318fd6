using CadImport;
using Collections;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

using SkiaSharp;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// 선, 폴리선들을 하나의 폴리선으로 결합한다.
/// </summary>
public sealed class JoinCommand : ICadCommand, IObjectPickCommand
{
	private readonly CadDrawing drawing;
	private readonly CommandHistory output;
	private readonly List<ScEntity> selectedEntities = new List<ScEntity>();
	private bool isComplete;

	/// <summary>
	/// 결합 명령의 새 인스턴스를 초기화한다.
	/// </summary>
	/// <param name="reDrawing">도면 문서 서비스이다.</param>
	/// <param name="reWorkspace">명령 입력줄 서비스이다.</param>
	public JoinCommand(CadDrawing reDrawing, CommandHistory reWorkspace)
	{
		drawing = reDrawing;
		output = reWorkspace;
	}

	/// <summary>
	/// 명령 이름을 가져온다.
	/// </summary>
	public string Name => StringTable.JoinCommandName();

	/// <summary>
	/// 활성 도구이다.
	/// </summary>
	public CadToolKind Tool => CadToolKind.Tertiary;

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
	/// 결합 명령을 시작한다.
	/// </summary>
	public void Start()
	{
		output.Record(StringTable.JoinInputPrompt());
		selectedEntities.Clear();
		// Only lines and polylines from the current selection are kept; other selected types are
		// dropped without a message.
		selectedEntities.AddRange(drawing.GetSelectedEntities().Where(reEntity => reEntity is ScLine || reEntity is ScPolyline));
		if (selectedEntities.Count > 0)
		{
			output.Record(selectedEntities.Count + StringTable.JoinSelectedCountSuffix());
		}
		else
		{
			output.Record(StringTable.JoinSelectPrompt());
		}
	}

	/// <summary>
	/// 빈 입력이면 결합을 마친다.
	/// </summary>
	/// <param name="rsInput">입력 텍스트이다.</param>
	/// <returns>입력을 처리했으면 true이다.</returns>
	public bool HandleTextInput(string rsInput)
	{
		if (!string.IsNullOrWhiteSpace(rsInput))
		{
			return false;
		}

		FinishJoin();
		return true;
	}

	/// <summary>
	/// 선이나 폴리선을 선택한다.
	/// </summary>
	/// <param name="rpPoint">선택 기준 도면 좌표이다.</param>
	public void HandlePointInput(ScPoint rpPoint)
	{
		ScEntity? rsEntity = drawing.HitTestEntity(rpPoint);
		// A miss or a wrong type is rejected without ending the command.
		if (!(rsEntity is ScLine) && !(rsEntity is ScPolyline))
		{
			output.Record(StringTable.JoinTargetInvalidMessage());
			return;
		}

		// A second pick of the same entity is ignored so it is not joined to itself.
		if (!selectedEntities.Contains(rsEntity))
		{
			selectedEntities.Add(rsEntity);
		}

		output.Record(selectedEntities.Count + StringTable.JoinSelectedCountSuffix());
	}

	/// <summary>
	/// 커서 위치는 사용하지 않는다.
	/// </summary>
	/// <param name="rpWorldPoint">도면 좌표이다.</param>
	public void HandlePointMove(ScPoint rpWorldPoint)
	{
	}

	/// <summary>
	/// 결합 임시 미리보기를 그리지 않는다.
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
	/// 결합한다.
	/// </summary>
	private void FinishJoin()
	{
		// Fewer than two entities cannot be joined, and the command ends instead of waiting for
		// more picks.
		if (selectedEntities.Count < 2)
		{
			output.Record(StringTable.JoinNeedsTwoMessage());
			IsComplete = true;
			return;
		}

		// The drawing is not touched unless the whole chain can be built, so a failed join leaves
		// every source entity in place.
		if (!TryCreateJoinedPolyline(selectedEntities, out ScPolyline? rsPolyline))
		{
			output.Record(StringTable.JoinFailedMessage());
			IsComplete = true;
			return;
		}

		// The checkpoint precedes the removals so one undo brings back all sources and removes the
		// joined polyline.
		drawing.RecordUndoCheckpoint();
		foreach (ScEntity rsEntity in selectedEntities)
		{
			drawing.RemoveEntity(rsEntity);
		}

		drawing.AddEntityInternal(rsPolyline);
		// The count includes every selected entity, even a polyline with fewer than two vertices
		// that added no points.
		output.Record(selectedEntities.Count + StringTable.JoinCompletedSuffix());
		IsComplete = true;
	}

	/// <summary>
	/// 선과 폴리선들을 순서대로 연결한다.
	/// </summary>
	/// <param name="rsEntities">결합할 엔터티 목록이다.</param>
	/// <param name="rsPolyline">결합된 폴리선이다.</param>
	/// <returns>결합 성공 여부이다.</returns>
	private static bool TryCreateJoinedPolyline(IReadOnlyList<ScEntity> rsEntities, out ScPolyline? rsPolyline)
	{
		rsPolyline = null;
		List<List<ScPoint>> rsChains = new List<List<ScPoint>>();
		foreach (ScEntity rsEntity in rsEntities)
		{
			if (rsEntity is ScLine rsLine)
			{
				rsChains.Add(new List<ScPoint> { rsLine.Start, rsLine.End });
			}
			else if (rsEntity is ScPolyline rsEntityPolyline && rsEntityPolyline.Vertices.Count >= 2)
			{
				// A polyline with fewer than two vertices adds no chain and so does not count
				// toward the two-chain minimum.
				rsChains.Add(rsEntityPolyline.Vertices.ToList());
			}
		}

		if (rsChains.Count < 2)
		{
			return false;
		}

		// The first chain seeds the result; the rest are attached greedily, restarting the scan
		// after each success.
		List<ScPoint> rsCombined = rsChains[0].ToList();
		rsChains.RemoveAt(0);
		while (rsChains.Count > 0)
		{
			bool rbFoundConnection = false;
			for (int rnIndex = 0; rnIndex < rsChains.Count; rnIndex++)
			{
				List<ScPoint> rsChain = rsChains[rnIndex];
				if (TryAppendChain(rsCombined, rsChain))
				{
					rsChains.RemoveAt(rnIndex);
					rbFoundConnection = true;
					break;
				}
			}

			// One chain that touches neither end of the growing path fails the whole join, so
			// branches or gaps are never joined.
			if (!rbFoundConnection)
			{
				return false;
			}
		}

		// The joined polyline takes its style from the first entity in the list, not from the one
		// that seeded the path.
		ScEntity rsSource = rsEntities[0];
		rsPolyline = new ScPolyline(rsCombined, rsSource.LayerName, rsSource.ColorName, rsSource.LineTypeName, rsSource.LineWeight);
		rsPolyline.SetLineTypeScale(rsSource.LineTypeScale);
		return true;
	}

	/// <summary>
	/// 끝점이 연결되는 체인을 기존 경로 앞이나 뒤에 붙인다.
	/// </summary>
	/// <param name="rsCombined">현재 결합된 정점 목록이다.</param>
	/// <param name="rsChain">붙일 정점 목록이다.</param>
	/// <returns>붙이기 성공 여부이다.</returns>
	private static bool TryAppendChain(List<ScPoint> rsCombined, List<ScPoint> rsChain)
	{
		// The four cases try the path's tail, then its head, against either end of the chain; a
		// chain that matches in reverse is flipped first.
		if (ArePointsClose(rsCombined[rsCombined.Count - 1], rsChain[0]))
		{
			// The shared point is dropped so it is not duplicated. Example: path A,B plus chain
			// B,C gives A,B,C.
			rsCombined.AddRange(rsChain.Skip(1));
			return true;
		}

		if (ArePointsClose(rsCombined[rsCombined.Count - 1], rsChain[rsChain.Count - 1]))
		{
			// Reverse changes the chain list in place; that is harmless because the chain is
			// removed once appended.
			rsChain.Reverse();
			rsCombined.AddRange(rsChain.Skip(1));
			return true;
		}

		if (ArePointsClose(rsCombined[0], rsChain[rsChain.Count - 1]))
		{
			// Prepending takes all but the chain's last point, which equals the current head.
			// Example: chain X,A before A,B gives X,A,B.
			rsCombined.InsertRange(0, rsChain.Take(rsChain.Count - 1));
			return true;
		}

		if (ArePointsClose(rsCombined[0], rsChain[0]))
		{
			rsChain.Reverse();
			rsCombined.InsertRange(0, rsChain.Take(rsChain.Count - 1));
			return true;
		}

		return false;
	}

	/// <summary>
	/// 두 점이 결합 연결 오차 안에 있는지 확인한다.
	/// </summary>
	/// <param name="rpLeft">왼쪽 도면 좌표이다.</param>
	/// <param name="rpRight">오른쪽 도면 좌표이다.</param>
	/// <returns>거의 같은 점이면 true이다.</returns>
	private static bool ArePointsClose(ScPoint rpLeft, ScPoint rpRight)
	{
		// Ends within 0.01 drawing units count as one point; larger gaps make the join fail.
		const float rfSnapSize = 0.01F;
		return ScPoint.Distance(rpLeft, rpRight) <= rfSnapSize;
	}
}
