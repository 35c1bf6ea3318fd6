/*
 * Holds the corner-number labelling settings for a parcel layer.
 */
namespace GalriNor.App.Models
{
    public sealed record LabelCornerNosOptions(
    string ParcelLayerName,
    bool PlaceOutside,
    bool LabelOnlySelectedObjects)
    {
        /// <summary>
        /// Computed on each read by putting a localized string-table entry in front of
        /// ParcelLayerName.
        /// </summary>
        public string TextLayerName => $"{(global::Localization.StringTable.bVt())}{ParcelLayerName}";
    }
}
