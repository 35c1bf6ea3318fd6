/*
 * Holds a named plot style table with its per-ACI PlotStyle entries, a list of selectable
 * lineweights in millimetres and free-form metadata. Clone builds an independent deep copy of all
 * three.
 */
using Localization;

namespace Workflows;

/// <summary>
/// 프로그램 내부에 저장하는 `.ctb` 출력 스타일 테이블입니다.
/// </summary>
public sealed class PlotStyleTable
{
	public string Name { get; set; } = StringTable.bHn();

	public List<PlotStyle> PlotStyles { get; set; } = new List<PlotStyle>();

	public List<double> LineweightsMm { get; set; } = new List<double> { 0.0, 0.05, 0.09, 0.13, 0.15, 0.18, 0.2, 0.25, 0.3, 0.35, 0.4, 0.5, 0.7, 1.0 };

	public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

	/// <summary>
	/// A blank name keeps the current Name. The metadata copy always uses a case-insensitive
	/// comparer, whatever comparer the source dictionary used.
	/// </summary>
	public PlotStyleTable Clone(string? name = null)
	{
		return new PlotStyleTable
		{
			Name = (string.IsNullOrWhiteSpace(name) ? Name : name),
			PlotStyles = PlotStyles.Select((PlotStyle x) => x.Clone()).ToList(),
			LineweightsMm = LineweightsMm.ToList(),
			Metadata = new Dictionary<string, string>(Metadata, StringComparer.OrdinalIgnoreCase)
		};
	}
}
