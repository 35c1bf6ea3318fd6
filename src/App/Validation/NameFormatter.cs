using CloudSync2;

namespace App.Validation;

/// <summary>
/// Lot, block and callout names as the plans print them. The cleaning and labelling rules are
/// those of ParcelNormalizer, which the report checks use too, so drawings and reports agree.
/// </summary>
public static class NameFormatter
{
    /// <summary>
    /// Upper-cased, single-spaced block number with the block word removed.
    /// </summary>
    public static string NormalizeBlockNumber(string? blockNumber)
        => ParcelNormalizer.NormalizeBlockText(blockNumber ?? string.Empty);

    /// <summary>
    /// The parcel label for a lot on the given layer, with its block when the layer's parcel type
    /// uses one.
    /// </summary>
    public static string FormatLotNumber(string layerName, string? lotNumber, string? blockNumber)
        => ParcelNormalizer.BuildParcelLabel(true, layerName, lotNumber ?? string.Empty, blockNumber ?? string.Empty);

    /// <summary>
    /// The callout text of a parcel: its label, followed by the parcel or owner name when there
    /// is one.
    /// </summary>
    public static string FormatCalloutFlag(string layerName, string? name, string? parcelName)
    {
        string label = FormatLotNumber(layerName, name, null);
        return string.IsNullOrWhiteSpace(parcelName) ? label : label + " - " + parcelName.Trim();
    }

    /// <summary>
    /// Road and alley names are written in the label form of their layer.
    /// </summary>
    public static string ReorientTokenizedText(string layerName, string? rawValue, string? blockNumber)
    {
        string label = FormatLotNumber(layerName, ParcelNormalizer.CollapseSpaces(rawValue ?? string.Empty), blockNumber);
        return string.IsNullOrWhiteSpace(label) ? (rawValue ?? string.Empty).Trim() : label;
    }

    // The short names the table and setting-out code use for the same two operations.

    public static string A(string? blockNumber) => NormalizeBlockNumber(blockNumber);

    public static string A(string layerName, string? lotNumber, string? blockNumber)
        => FormatLotNumber(layerName, lotNumber, blockNumber);
}
