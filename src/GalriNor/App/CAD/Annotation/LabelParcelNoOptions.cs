/*
 * Holds the settings for one parcel-labelling run: the label text pieces, numbering, area display,
 * text heights, rotation and which lot kinds to include. Two computed properties turn the lot-kind
 * flags into lists of layer names, and ToAttributes flattens most settings into a string
 * dictionary. ParcelNumber, AlphabeticSuffix and NumericSuffix are the only members that can be
 * set after initialisation; every other member is init-only or computed.
 */
using System;
using System.Collections.Generic;

namespace GalriNor.App.CAD.Annotation;

public sealed class LabelParcelNoOptions
{
    public bool IsComplex { get; init; }

    public bool FromDefinition { get; init; }

    public bool AutoLotLabel { get; init; }

    public string Prefix { get; init; } = global::Localization.StringTable.bta();

    public string ParcelNumber { get; set; } = global::Localization.StringTable.JL();

    public string SurveyNumber { get; init; } = string.Empty;

    public bool ConcatenateSurvey { get; init; }

    public bool IsAlphabetic { get; init; }

    public bool IsNumeric { get; init; }

    public string AlphabeticSuffix { get; set; } = global::Localization.StringTable.BBs();

    /// <summary>
    /// The numeric suffix starts at 1 unless set otherwise.
    /// </summary>
    public int NumericSuffix { get; set; } = 1;

    public int Increment { get; init; } = 1;

    public float RotationDegrees { get; init; }

    public bool ShowArea { get; init; }

    public bool UseAreaPrefix { get; init; } = true;

    public bool UseAreaSuffix { get; init; } = true;

    public string AreaPrefix { get; init; } = global::Localization.StringTable.dha();

    public string AreaSuffix { get; init; } = global::Localization.StringTable.CachedText12342();

    public bool UpperCase { get; init; }

    public bool MotherLot { get; init; }

    public bool ResultantLot { get; init; } = true;

    public bool ConsolidationBoundary { get; init; }

    public bool BlockLot { get; init; }

    public bool RoadLot { get; init; }

    public bool Alley { get; init; }

    public float ParcelTextHeight { get; init; } = 2.5f;

    public float AreaTextHeight { get; init; } = 2.5f;

    /// <summary>
    /// Defaults to 0 decimal places; like the two text heights and
    /// ReplaceExistingLinkedParcelLabel, it is not written out by ToAttributes.
    /// </summary>
    public int AreaDecimalPlaces { get; init; }

    public bool ReplaceExistingLinkedParcelLabel { get; init; } = true;

    public bool IsPerpendicular { get; init; }

    public bool IsDoubleRow { get; init; }

    public bool IsContinuesMode { get; init; } = true;

    /// <summary>
    /// Builds a new list on every read, adding one string table entry per set flag in a fixed
    /// order: mother, resultant, consolidation, road, alley, block. If no flag is set it falls back
    /// to the entry used for ResultantLot, so the result is never empty. With the defaults (only
    /// ResultantLot true) it holds that single entry.
    /// </summary>
    public IReadOnlyList<string> SelectedLayers
    {
        get
        {
            var layers = new List<string>();
            if (MotherLot)
            {
                layers.Add(global::Localization.StringTable.jG());
            }

            if (ResultantLot)
            {
                layers.Add(global::Localization.StringTable.jF());
            }

            if (ConsolidationBoundary)
            {
                layers.Add(global::Localization.StringTable.jq());
            }

            if (RoadLot)
            {
                layers.Add(global::Localization.StringTable.jI());
            }

            if (Alley)
            {
                layers.Add(global::Localization.StringTable.jJ());
            }

            if (BlockLot)
            {
                layers.Add(global::Localization.StringTable.jH());
            }

            if (layers.Count == 0)
            {
                layers.Add(global::Localization.StringTable.jF());
            }

            return layers;
        }
    }

    /// <summary>
    /// Matches SelectedLayers except that BlockLot never adds a layer of its own. It also
    /// suppresses the fallback, so BlockLot alone yields an empty list, while all flags false still
    /// yields the ResultantLot entry.
    /// </summary>
    public IReadOnlyList<string> ParcelDefinitionLayers
    {
        get
        {
            var layers = new List<string>();
            if (MotherLot)
            {
                layers.Add(global::Localization.StringTable.jG());
            }

            if (ResultantLot)
            {
                layers.Add(global::Localization.StringTable.jF());
            }

            if (ConsolidationBoundary)
            {
                layers.Add(global::Localization.StringTable.jq());
            }

            if (RoadLot)
            {
                layers.Add(global::Localization.StringTable.jI());
            }

            if (Alley)
            {
                layers.Add(global::Localization.StringTable.jJ());
            }

            // The fallback is skipped when BlockLot is set, which is why this list can be empty.
            if (layers.Count == 0 && !BlockLot)
            {
                layers.Add(global::Localization.StringTable.jF());
            }

            return layers;
        }
    }

    /// <summary>
    /// Returns a fresh dictionary whose keys compare case-insensitively. Integers and
    /// RotationDegrees use the invariant culture, and booleans use bool.ToString ("True"/"False").
    /// IsComplex and IsContinuesMode map to one of two string table entries instead. ParcelNumber
    /// is stored under two keys. Because entries use indexer initialisers, a repeated key
    /// overwrites the earlier value instead of throwing.
    /// </summary>
    public IReadOnlyDictionary<string, string> ToAttributes()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [global::Localization.StringTable.dHM()] = IsComplex ? global::Localization.StringTable.WI() : global::Localization.StringTable.Wg(),
            [global::Localization.StringTable.dHm()] = ParcelNumber,
            [global::Localization.StringTable.dHN()] = ParcelNumber,
            [global::Localization.StringTable.dHn()] = NumericSuffix.ToString(System.Globalization.CultureInfo.InvariantCulture),
            [global::Localization.StringTable.dHO()] = AlphabeticSuffix,
            [global::Localization.StringTable.dHo()] = Prefix,
            [global::Localization.StringTable.dHP()] = Increment.ToString(System.Globalization.CultureInfo.InvariantCulture),
			[global::Localization.StringTable.dHp()] = SurveyNumber,
			[global::Localization.StringTable.dHQ()] = ConcatenateSurvey.ToString(),
            [global::Localization.StringTable.dHq()] = RotationDegrees.ToString(System.Globalization.CultureInfo.InvariantCulture),
			[global::Localization.StringTable.dHR()] = FromDefinition.ToString(),
			[global::Localization.StringTable.dHr()] = IsAlphabetic.ToString(),
            [global::Localization.StringTable.dHS()] = IsNumeric.ToString(),
			[global::Localization.StringTable.dHs()] = MotherLot.ToString(),
            [global::Localization.StringTable.dHT()] = ResultantLot.ToString(),
            [global::Localization.StringTable.dHt()] = ConsolidationBoundary.ToString(),
            [global::Localization.StringTable.dHU()] = BlockLot.ToString(),
            [global::Localization.StringTable.dHu()] = RoadLot.ToString(),
            [global::Localization.StringTable.dHV()] = Alley.ToString(),
            [global::Localization.StringTable.dHv()] = UpperCase.ToString(),
			[global::Localization.StringTable.dHW()] = ShowArea.ToString(),
			[global::Localization.StringTable.dHw()] = UseAreaPrefix.ToString(),
			[global::Localization.StringTable.dHX()] = UseAreaSuffix.ToString(),
			[global::Localization.StringTable.dHx()] = AreaPrefix,
			[global::Localization.StringTable.dHY()] = AreaSuffix,
			[global::Localization.StringTable.dHy()] = AutoLotLabel.ToString(),
			[global::Localization.StringTable.dHZ()] = IsPerpendicular.ToString(),
			[global::Localization.StringTable.dHz()] = IsDoubleRow.ToString(),
			[global::Localization.StringTable.dhA()] = IsContinuesMode ? global::Localization.StringTable.aNB() : global::Localization.StringTable.aND(),
			[global::Localization.StringTable.bor()] = DateTimeOffset.UtcNow.ToString()
        };
    }
}
