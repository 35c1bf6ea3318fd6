/*
 * Carries a rounding outcome: the decimal places used, the count processed and the count modified.
 */
namespace GalriNor.App.Services.Survey;

public sealed record ResultantLotCoordinateRoundingResult(int DecimalPlaces, int ProcessedCount, int ModifiedCount);
