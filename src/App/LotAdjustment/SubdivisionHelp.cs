/*
 * Supplies fixed help texts for the subdivision inputs, plus small selector enums. Each text opens
 * with a capitalised heading and separates its sections with newline characters, so it can be
 * displayed as it stands.
 */
namespace App.LotAdjustment;

public enum SubdivisionRegulationType
{
    First,
    FirstAlt
}

/// <summary>
/// Holds only constants, so it needs no instance or setup.
/// </summary>
public static class SubdivisionHelp
{
    /// <summary>
    /// Because these are const, their text is copied into every assembly that references them, so
    /// editing a help text means rebuilding those assemblies.
    /// </summary>
    public const string GrossAreaHelp = "GROSS AREA\n\nThe total land area of the subdivision project.\n\nHow to input:\n- Click 'Select Boundary' button\n- Select one or multiple closed polylines in your drawing\n- All selected areas will be summed up\n\nMeasured in hectares (ha) and square meters (sqm).";
    public const string HousingTypeHelp = "HOUSING TYPE\n\nClassification based on density and target market:\n\n- OPEN MARKET (Low-Density)\n  <=20 lots per hectare, subject to PD 957 and PD 1216, minimum 30% non-saleable.\n\n- ECONOMIC (Medium-Density)\n  21-65 lots per hectare, subject to BP 220.\n\n- SOCIALIZED (High-Density)\n  66-100 lots per hectare, subject to BP 220.\n\nThe system auto-suggests based on calculated density.";
    /// <summary>
    /// As an example of the formula this text gives: 10,000 sqm gross at an assumed 0.70 saleable
    /// estimate with 200 sqm average lots is 7,000 / 200 = 35 lots.
    /// </summary>
    public const string InputMethodHelp = "INPUT METHOD\n\nChoose how to specify the number of lots:\n\n- BY NUMBER OF LOTS: directly enter the total number of lots.\n\n- BY AVERAGE LOT SIZE: enter average size per lot in sqm. Formula: Lots = (Gross Area x saleable estimate) / Avg Lot Size.";
    public const string DwellingUnitsHelp = "DWELLING UNITS (DU)\n\nA dwelling unit is a single residential housing unit. For single-family housing, one lot is usually one dwelling unit. For multi-family housing, enter the total units. BP 220 uses DU per hectare for density calculation.";
    public const string MinimumRoadWidthsHelp = "MINIMUM ROAD WIDTHS\n\nRequired minimum right-of-way widths:\n\n- Interconnecting Road: 10.00 m\n- Major Road: 8.00 m\n- Collector Road: 8.00 m\n- Minor Road: 6.50 m\n- Motor Court: 6.00 m\n- Pathwalk: 3.00 m\n- Alley: 2.00 m";
    public const string MaximumBlockLengthHelp = "MAXIMUM BLOCK LENGTH\n\n- Without alley: 250 m maximum\n- With alley: 400 m maximum\n- Row houses: 100 m or 20 units, whichever limit is reached first\n- Alley/pathwalk: 60 m maximum length";
}

public enum SubdivisionHousingCategory
{
    First,
    FirstAlt,
    Second
}

public enum LotCountInputMethod
{
    First,
    FirstAlt
}
