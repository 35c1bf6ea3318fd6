/*
 * Suggests and applies a shift of one lot boundary line that cuts a given area off a lot.
 * SuggestAdjustment compares the summed component areas with the consolidation boundary and ranks
 * every candidate line of the secondary-layer parcels. ApplyAdjustment rebuilds the survey from
 * the drawing, finds cut points by bisection along the two edges next to the line, and moves every
 * matching vertex on the parcel layers. It then rounds the vertices, syncs lot info into the
 * sidecar data and refreshes the drawing. The two builders are the only shared state; when null is
 * passed, the constructor creates default instances.
 */
using System;
using System.Linq;
using CadImport;
using Localization;
using ParcelImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace Boundary;

/// <summary>
/// Suggests and applies shifts of a lot boundary line that cut off a given area,
/// to balance the summed lot areas against the consolidation boundary.
/// Vertices shared with neighbouring parcels are moved along with the line.
/// </summary>
public sealed class LotAdjustmentService
{
	/// <summary>
	/// Distance within which two vertices count as the same point, both when counting adjacent
	/// parcels and when moving shared vertices.
	/// </summary>
	private const double VertexTolerance = 1e-3;
	/// <summary>
	/// Bisection in TryFindCutPoints stops once the cut-off area is within this much of the target.
	/// </summary>
	private const double AreaTolerance = 0.05;

	/// <summary>
	/// Layers whose parcels are treated as neighbours: they are searched for shared vertices,
	/// moved, rounded and given lot info. Layer keys are matched case-insensitively.
	/// </summary>
	private static readonly string[] ParcelLayerNames = new string[4]
	{
		StringTable.jH(),
		StringTable.jI(),
		StringTable.jJ(),
		StringTable.jF()
	};

	private readonly SurveyBuilder surveyBuilder;
	private readonly AreaMetricsBuilder metricsBuilder;

	public LotAdjustmentService(SurveyBuilder surveyBuilder = null, AreaMetricsBuilder metricsBuilder = null)
	{
		this.surveyBuilder = surveyBuilder ?? new SurveyBuilder();
		this.metricsBuilder = metricsBuilder ?? new AreaMetricsBuilder();
	}

	/// <summary>
	/// Suggests the boundary line whose adjustment best matches the survey area balance.
	/// Prefers lines shared with exactly one adjacent parcel, then the smallest area change.
	/// </summary>
	public LotAdjustmentSuggestionResult SuggestAdjustment(ParcelSummary summary)
	{
		LotBalance balance = metricsBuilder.BuildMetrics(summary);
		// A positive excess means the components sum to more than the consolidation boundary, so
		// area must be removed.
		double excess = balance.TotalComponents - balance.TotalConsolidationBoundary;
		// A difference of at most 0.001 is treated as already balanced, and no suggestion is made.
		if (Math.Abs(excess) <= 0.001)
		{
			return LotAdjustmentSuggestionResult.CreateFailure(StringTable.CeB());
		}
		bool reduce = excess > 0.0;
		System.Collections.Generic.List<AdjustmentCandidate> candidates = new System.Collections.Generic.List<AdjustmentCandidate>();
		string[] layerNames = SurveyBuilder.SecondaryLayerNames;
		foreach (string layerName in layerNames)
		{
			if (!summary.ParcelsByLayer.TryGetValue(layerName, out System.Collections.Generic.List<ClassifiedParcel> parcels))
			{
				continue;
			}
			foreach (ClassifiedParcel parcel in parcels)
			{
				// Fractional part of the lot area; for example, an area of 123.7 gives 0.7.
				double fraction = parcel.Area - Math.Floor(parcel.Area);
				// When reducing, only lots whose fraction is at least 0.5 are candidates.
				if (reduce && fraction < 0.5)
				{
					continue;
				}
				foreach (string lineNumber in parcel.LineNumbers)
				{
					int adjacentCount = CountAdjacentParcels(summary, parcel, lineNumber);
					// When reducing, the area cut takes the lot just below the .5 mark: 123.7 -
					// 123.5 + 0.01 = 0.21, leaving 123.49. Otherwise the cut is 0.5 - fraction +
					// 0.02, at least 0.02 and at most the absolute excess: a fraction of 0.3 with
					// an excess of -2 gives min(2, 0.22) = 0.22.
					double areaToSubtract = (reduce ? (parcel.Area - (Math.Floor(parcel.Area) + 0.5) + 0.01) : Math.Min(Math.Abs(excess), Math.Max(0.02, 0.5 - fraction + 0.02)));
					// Candidates that would remove nothing, or the whole lot, are dropped.
					if (areaToSubtract > 0.0 && areaToSubtract < parcel.Area)
					{
						candidates.Add(new AdjustmentCandidate(parcel, lineNumber, areaToSubtract, adjacentCount));
					}
				}
			}
		}
		// Lines shared with exactly one other parcel sort first (key 0), then the smallest area
		// change, then the formatted lot key as a stable tie-break.
		AdjustmentCandidate best = candidates.OrderBy((AdjustmentCandidate candidate) => (candidate.AdjacentCount != 1) ? 1 : 0).ThenBy((AdjustmentCandidate candidate) => candidate.AreaToSubtract).ThenBy((AdjustmentCandidate candidate) => SurveyBuilder.FormatLotKey(candidate.Parcel.LotNumber))
			.FirstOrDefault();
		if (best != null)
		{
			string layerName = best.Parcel.LayerName;
			string lotNumber = best.Parcel.LotNumber;
			string lineNumber = best.LineNumber;
			double areaToSubtract = best.AreaToSubtract;
			string message = $"{StringTable.Ceb()}{best.Parcel.LayerName}{StringTable.bEL()}{best.Parcel.LotNumber}{StringTable.CeC()}{best.LineNumber}{StringTable.Cec()}{best.AreaToSubtract:F4}{StringTable.bQk()}";
			return LotAdjustmentSuggestionResult.CreateSuccess(layerName, lotNumber, lineNumber, areaToSubtract, message);
		}
		return LotAdjustmentSuggestionResult.CreateFailure(StringTable.CeD());
	}

	/// <summary>
	/// Moves a boundary line of a lot inward so that the given area is cut off,
	/// and moves the matching vertices of the other parcels along with it.
	/// </summary>
	public LotAdjustmentApplyResult ApplyAdjustment(CadDrawing drawing, CadNodSidecarData nodData, string layerName, string lotNumber, string lineNumber, double areaToSubtract)
	{
		// The survey is rebuilt from the drawing, so the parcel objects below wrap the drawing's
		// own polylines, and edits to them change the drawing.
		ParcelSummary summary = surveyBuilder.BuildSurvey(drawing);
		ClassifiedParcel target;
		if (summary.ParcelsByLayer.TryGetValue(layerName, out System.Collections.Generic.List<ClassifiedParcel> layerParcels))
		{
			target = layerParcels.FirstOrDefault((ClassifiedParcel parcel) => parcel.LotNumber.Equals(lotNumber, StringComparison.OrdinalIgnoreCase));
		}
		else
		{
			target = null;
		}
		if (target == null)
		{
			return LotAdjustmentApplyResult.Failure(layerName + StringTable.bEL() + lotNumber + StringTable.Ced());
		}
		// The line number names two 1-based vertex indices of the target polyline.
		if (!TryParseLineNumber(target.Polyline, lineNumber, out var startIndex, out var endIndex))
		{
			return LotAdjustmentApplyResult.Failure($"{StringTable.bZl()}{lineNumber}{StringTable.CeE()}{layerName}{StringTable.bEL()}{lotNumber}{StringTable.aRH()}");
		}
		// The absolute value is used, so a negative result from ComputeArea still compares
		// correctly against the requested area.
		double lotArea = Math.Abs(SurveyBuilder.ComputeArea(target.Polyline.Vertices));
		if (areaToSubtract <= 0.0 || areaToSubtract >= lotArea)
		{
			return LotAdjustmentApplyResult.Failure(StringTable.Cee());
		}
		if (!TryFindCutPoints(target.Polyline, startIndex, endIndex, areaToSubtract, out var firstCut, out var secondCut))
		{
			return LotAdjustmentApplyResult.Failure(StringTable.CeF());
		}
		ScPoint startVertex = target.Polyline.Vertices[startIndex];
		ScPoint endVertex = target.Polyline.Vertices[endIndex];
		// Pairs the cut points with the line's endpoints so that the total distance moved is
		// smallest; on a tie the direct pairing is kept.
		double directDistance = ScPoint.PreciseDistance(startVertex, firstCut) + ScPoint.PreciseDistance(endVertex, secondCut);
		double swappedDistance = ScPoint.PreciseDistance(startVertex, secondCut) + ScPoint.PreciseDistance(endVertex, firstCut);
		ScPoint newStart = ((directDistance <= swappedDistance) ? firstCut : secondCut);
		ScPoint newEnd = ((directDistance <= swappedDistance) ? secondCut : firstCut);
		// The undo checkpoint is recorded before any vertex changes, so a single undo restores all
		// the parcels moved below.
		drawing.RecordUndoCheckpoint();
		int changedCount = 0;
		// The list is materialised once, because the loop below changes the vertices that the
		// matching depends on.
		ClassifiedParcel[] affectedParcels = summary.ParcelsByLayer.Where((System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<ClassifiedParcel>> entry) => ParcelLayerNames.Contains(entry.Key, StringComparer.OrdinalIgnoreCase)).SelectMany((System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<ClassifiedParcel>> entry) => entry.Value)
			.ToArray();
		foreach (ClassifiedParcel parcel in affectedParcels)
		{
			bool changed = false;
			for (int j = 0; j < parcel.Polyline.Vertices.Count; j++)
			{
				ScPoint vertex = parcel.Polyline.Vertices[j];
				// Vertices are compared against the endpoint positions read before this loop. The
				// else-if moves each vertex to at most one new position.
				if (PointsMatch(vertex, startVertex, VertexTolerance))
				{
					parcel.Polyline.SetVertex(j, newStart);
					changed = true;
				}
				else if (PointsMatch(vertex, endVertex, VertexTolerance))
				{
					parcel.Polyline.SetVertex(j, newEnd);
					changed = true;
				}
			}
			if (changed)
			{
				changedCount++;
			}
		}
		// Rounding precision comes from the sidecar data and is applied to every parcel-layer
		// vertex, not only the moved ones.
		int digits = GetPrecisionDigits(nodData);
		RoundParcelVertices(summary, digits);
		UpdateLotInfo(summary, nodData);
		drawing.RefreshSpatialIndex();
		drawing.MarkDirty();
		return LotAdjustmentApplyResult.Success($"{StringTable.Cef()}{layerName}{StringTable.bEL()}{lotNumber}{StringTable.CeC()}{lineNumber}{StringTable.Cec()}{areaToSubtract:F4}{StringTable.CeG()}{changedCount}{StringTable.Ceg()}");
	}

	/// <summary>
	/// Counts the other parcel-layer polylines that contain both endpoints of the line within
	/// VertexTolerance. Identity is checked by reference, so the parcel itself is never counted. An
	/// unparsable line number gives 0.
	/// </summary>
	private static int CountAdjacentParcels(ParcelSummary summary, ClassifiedParcel parcel, string lineNumber)
	{
		if (!TryParseLineNumber(parcel.Polyline, lineNumber, out var startIndex, out var endIndex))
		{
			return 0;
		}
		ScPoint startVertex = parcel.Polyline.Vertices[startIndex];
		ScPoint endVertex = parcel.Polyline.Vertices[endIndex];
		int count = 0;
		foreach (ClassifiedParcel other in summary.ParcelsByLayer.Where((System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<ClassifiedParcel>> entry) => ParcelLayerNames.Contains(entry.Key, StringComparer.OrdinalIgnoreCase)).SelectMany((System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<ClassifiedParcel>> entry) => entry.Value))
		{
			if (!ReferenceEquals(other.Polyline, parcel.Polyline) && other.Polyline.Vertices.Any((ScPoint vertex) => PointsMatch(vertex, startVertex, VertexTolerance)) && other.Polyline.Vertices.Any((ScPoint vertex) => PointsMatch(vertex, endVertex, VertexTolerance)))
			{
				count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Slides the line's start towards the previous vertex and its end towards the next vertex by
	/// the same ratio. It bisects the ratio until the cut-off quadrilateral is within AreaTolerance
	/// of the target, or until 100 steps have run. The closest pair found is returned.
	/// </summary>
	private static bool TryFindCutPoints(ScPolyline polyline, int startIndex, int endIndex, double targetArea, out ScPoint firstCut, out ScPoint secondCut)
	{
		firstCut = default(ScPoint);
		secondCut = default(ScPoint);
		int count = polyline.Vertices.Count;
		int previousIndex = (startIndex - 1 + count) % count;
		int nextIndex = (endIndex + 1) % count;
		ScPoint startVertex = polyline.Vertices[startIndex];
		ScPoint endVertex = polyline.Vertices[endIndex];
		ScPoint previousVertex = polyline.Vertices[previousIndex];
		ScPoint nextVertex = polyline.Vertices[nextIndex];
		// The largest area that can be cut off is the quadrilateral formed when the cut reaches
		// the neighbouring vertices (ratio 1). Larger targets fail without searching.
		double maxArea = AbsoluteArea(new global::Collections.ArrayReadOnlyList<ScPoint>(new ScPoint[4] { startVertex, endVertex, nextVertex, previousVertex }));
		if (targetArea > maxArea)
		{
			return false;
		}
		double low = 0.0;
		double high = 1.0;
		double bestError = double.MaxValue;
		for (int i = 0; i < 100; i++)
		{
			double ratio = (low + high) / 2.0;
			// Candidates are rounded to two decimals, so the area changes in steps and may never
			// come within tolerance. The best pair seen is kept instead.
			ScPoint firstCandidate = RoundPoint(Interpolate(startVertex, previousVertex, ratio), 2);
			ScPoint secondCandidate = RoundPoint(Interpolate(endVertex, nextVertex, ratio), 2);
			double area = AbsoluteArea(new global::Collections.ArrayReadOnlyList<ScPoint>(new ScPoint[4] { startVertex, endVertex, secondCandidate, firstCandidate }));
			double error = Math.Abs(area - targetArea);
			if (error < bestError)
			{
				bestError = error;
				firstCut = firstCandidate;
				secondCut = secondCandidate;
			}
			if (!(error < AreaTolerance))
			{
				// Too little area cut means the cut must move further along the edges, so the
				// lower bound rises.
				if (area < targetArea)
				{
					low = ratio;
				}
				else
				{
					high = ratio;
				}
				continue;
			}
			break;
		}
		// False only if no error ever compared below MaxValue, for example when every area is NaN.
		return bestError < double.MaxValue;
	}

	private static bool TryParseLineNumber(ScPolyline polyline, string lineNumber, out int startIndex, out int endIndex)
	{
		startIndex = -1;
		endIndex = -1;
		// Expects "a-b" with two integers; for example, "3-4" gives indices 2 and 3. Splitting on
		// '-' means that signed or extra parts fail the count check.
		string[] parts = lineNumber.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		if (parts.Length != 2 || !int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var first) || !int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var second))
		{
			return false;
		}
		startIndex = first - 1;
		endIndex = second - 1;
		// Both indices must lie inside the vertex list; a zero in the text gives -1 and is
		// rejected.
		if (startIndex >= 0 && endIndex >= 0 && startIndex < polyline.Vertices.Count)
		{
			return endIndex < polyline.Vertices.Count;
		}
		return false;
	}

	private static void RoundParcelVertices(ParcelSummary summary, int digits)
	{
		foreach (ClassifiedParcel parcel in summary.ParcelsByLayer.Where((System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<ClassifiedParcel>> entry) => ParcelLayerNames.Contains(entry.Key, StringComparer.OrdinalIgnoreCase)).SelectMany((System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<ClassifiedParcel>> entry) => entry.Value))
		{
			for (int j = 0; j < parcel.Polyline.Vertices.Count; j++)
			{
				ScPoint rounded = RoundPoint(parcel.Polyline.Vertices[j], digits);
				// A vertex is written only when rounding moves it by more than 1e-10, which avoids
				// no-op vertex updates.
				if (ScPoint.PreciseDistance(rounded, parcel.Polyline.Vertices[j]) > 1E-10)
				{
					parcel.Polyline.SetVertex(j, rounded);
				}
			}
		}
	}

	private static void UpdateLotInfo(ParcelSummary summary, CadNodSidecarData nodData)
	{
		foreach (ClassifiedParcel parcel in summary.ParcelsByLayer.Where((System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<ClassifiedParcel>> entry) => ParcelLayerNames.Contains(entry.Key, StringComparer.OrdinalIgnoreCase)).SelectMany((System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<ClassifiedParcel>> entry) => entry.Value))
		{
			// Parcels that already carry readable lot info have it copied into the sidecar data.
			// The others get a new record built from their lot number, empty strings and a
			// one-entry JSON object.
			if (LotInfoBuilder.TryReadLotInfo(parcel.Polyline, out var _))
			{
				LotInfoBuilder.SyncSidecarLotInfo(nodData, parcel.Polyline);
				continue;
			}
			System.Text.Json.Nodes.JsonObject jsonObject = new System.Text.Json.Nodes.JsonObject
			{
				[StringTable.blK()] = StringTable.CeH()
			};
			new ParcelEntityConverter().CreateRecord(parcel.Polyline, parcel.LotNumber, string.Empty, string.Empty, string.Empty, jsonObject);
		}
	}

	private static int GetPrecisionDigits(CadNodSidecarData nodData)
	{
		return ParcelPrecision.ResolvePrecisionDigits(nodData);
	}

	private static ScPoint Interpolate(ScPoint from, ScPoint to, double ratio)
	{
		// Linear interpolation on all three coordinates: a ratio of 0 gives from, 1 gives to, and
		// 0.5 gives the midpoint.
		return new ScPoint(from.PreciseX + (to.PreciseX - from.PreciseX) * ratio, from.PreciseY + (to.PreciseY - from.PreciseY) * ratio, from.PreciseZ + (to.PreciseZ - from.PreciseZ) * ratio);
	}

	private static ScPoint RoundPoint(ScPoint point, int digits)
	{
		return ParcelPrecision.RoundPoint(point, digits);
	}

	private static double AbsoluteArea(System.Collections.Generic.IReadOnlyList<ScPoint> vertices)
	{
		return Math.Abs(SurveyBuilder.ComputeArea(vertices));
	}

	private static bool PointsMatch(ScPoint first, ScPoint second, double tolerance)
	{
		return ScPoint.PreciseDistance(first, second) <= tolerance;
	}

	/// <summary>
	/// One scored option for SuggestAdjustment: the parcel, the line, the area to cut and how many
	/// other parcels share that line.
	/// </summary>
	private sealed record AdjustmentCandidate(ClassifiedParcel Parcel, string LineNumber, double AreaToSubtract, int AdjacentCount);
}
