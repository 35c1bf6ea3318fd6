using App.LotAdjustment;

namespace App.Validation;

/// <summary>
/// 設計点と杭打ち点の差異を表すレコード。
/// </summary>
/// <param name="SetoutPoint">設計点</param>
/// <param name="StakePoint">杭打ち点</param>
/// <param name="DeltaNorthing">北方向の差</param>
/// <param name="DeltaEasting">東方向の差</param>
/// <param name="Distance">距離</param>
/// <param name="IsWithinTolerance">許容差内であるか</param>
/// <param name="Remarks">備考</param>
public sealed record StakeoutDeviation(
	FieldSurveyPoint SetoutPoint,
	FieldSurveyPoint StakePoint,
	double? DeltaNorthing,
	double? DeltaEasting,
	double? Distance,
	bool IsWithinTolerance,
	string Remarks);
