/*
 * Holds the outcome of one automatic adjoining-line drawing run: a success flag, counts of lots,
 * segments, labels and monuments, whether a temporary label was used, and a message. The two
 * factory methods fix the success flag so callers do not set it by hand.
 */
namespace GalriNor.App.Services.Parcel;

/// <summary>自動繪製鄰接線的執行結果。</summary>
public sealed record AutoSketchAdjoiningExecutionResult(
    bool Succeeded,
    int SelectedLotCount,
    int AdjoiningSegmentCount,
    int ParcelLabelCount,
    int CornerLabelCount,
    int ResultantLotCount,
    int CornerMonumentCount,
    bool TempLabelUsed,
    string Message)
{
    /// <summary>建立失敗結果。</summary>
    public static AutoSketchAdjoiningExecutionResult CreateFailure(string message)
    {
        // A failure reports zero for every count and false for TempLabelUsed, so no partial
        // tallies are kept.
        return new AutoSketchAdjoiningExecutionResult(
            false,
            0,
            0,
            0,
            0,
            0,
            0,
            false,
            message);
    }

    /// <summary>建立成功結果。</summary>
    public static AutoSketchAdjoiningExecutionResult Create(
        int selectedLotCount,
        int adjoiningSegmentCount,
        int parcelLabelCount,
        int cornerLabelCount,
        int resultantLotCount,
        int cornerMonumentCount,
        bool tempLabelUsed,
        string message)
    {
        // Succeeded is always true here, and the counts are passed through unchecked.
        return new AutoSketchAdjoiningExecutionResult(
            true,
            selectedLotCount,
            adjoiningSegmentCount,
            parcelLabelCount,
            cornerLabelCount,
            resultantLotCount,
            cornerMonumentCount,
            tempLabelUsed,
            message);
    }
}
