using Localization;

namespace GalriNor.App.CAD.Models;

/// <summary>
/// Keys of the custom-data values of a drawing sidecar (read through CustomDataService), grouped
/// as the commands read them.
/// </summary>
public sealed class CadNodSidecarConfigKeys
{
    public static CadNodSidecarConfigKeys Instance { get; } = new();

    private CadNodSidecarConfigKeys()
    {
    }

    public VariableKeys Variables { get; } = new();

    public ParcelNoKeys ParcelNo { get; } = new();

    public sealed class VariableKeys
    {
        /// <summary>The survey scale denominator, against a base of 1000.</summary>
        public string TileBuffer => StringTable.SurveyScaleDenominatorKey();
    }

    public sealed class ParcelNoKeys
    {
        /// <summary>The text height factor applied to the scale.</summary>
        public string TextHeightWasD => StringTable.TextHeightFactorKey();

        /// <summary>The parcel number.</summary>
        public string Value => StringTable.LotNumberFieldKey();
    }
}
