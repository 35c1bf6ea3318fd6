namespace TiePoints;

/// <summary>
/// 区画の1辺の方位角と距離を保持します。
/// </summary>
internal sealed record LotCourse(string LotLabel, double Azimuth, double Distance);
