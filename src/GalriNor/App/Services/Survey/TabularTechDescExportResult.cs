namespace GalriNor.App.Services.Survey;

/// <summary>
/// TABULAR TECHNICAL DESCRIPTION EXPORT RESULT.
/// </summary>
/// <param name="Success">EXPORT SUCCESS.</param>
/// <param name="Message">EXPORT MESSAGE.</param>
/// <param name="OutputPath">OUTPUT FILE PATH.</param>
/// <param name="LotCount">READ LOT COUNT.</param>
/// <param name="ResultantLotCount">READ RESULTANT LOT COUNT.</param>
/// <param name="BlockLotCount">READ BLOCK LOT COUNT.</param>
/// <param name="RoadLotCount">READ ROAD LOT COUNT.</param>
/// <param name="AlleyCount">READ ALLEY COUNT.</param>
/// <param name="AdapterMessages">ADAPTER MESSAGES.</param>
public sealed record class TabularTechDescExportResult(
	bool Success,
	string Message,
	string? OutputPath,
	int LotCount,
	int ResultantLotCount,
	int BlockLotCount,
	int RoadLotCount,
	int AlleyCount,
	IReadOnlyList<string> AdapterMessages)
{
	/// <summary>
	/// FAILED EXPORT RESULT.
	/// </summary>
	/// <param name="message">EXPORT MESSAGE.</param>
	public static TabularTechDescExportResult CreateFailure(string message)
	{
		// Failure carries no output path, zero for every count and an empty message list, so
		// callers can read the counts without null checks.
		return new TabularTechDescExportResult(false, message, null, 0, 0, 0, 0, 0, Array.Empty<string>());
	}
}
