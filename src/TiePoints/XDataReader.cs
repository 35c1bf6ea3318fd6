using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace TiePoints;

/// <summary>
/// Reads AutoCAD XDATA values stored on unified CAD entities.
/// </summary>
public sealed class XDataReader
{
    /// <summary>
    /// Default SeltaNo XDATA application name.
    /// </summary>
    public const string CustomDataApplicationName = "SeltaNoCustomData";

    /// <summary>
    /// Extracts entity XDATA into a SeltaNo result model.
    /// </summary>
    /// <param name="entity">CAD document entity to inspect.</param>
    /// <returns>XDATA values safe for application-level consumption.</returns>
    public XDataReadResult Read(ScEntity entity)
    {
        // Empty XDATA still yields a result with an application name, falling back to the default
        // when the entity carries none, so callers never get a null or blank name.
        var cadData = entity.XData;
        if (cadData.Items.Count == 0)
        {
            return new XDataReadResult(
                string.IsNullOrWhiteSpace(cadData.ApplicationName) ? CustomDataApplicationName : cadData.ApplicationName,
                Array.Empty<XDataValue>());
        }

        var applicationName = string.IsNullOrWhiteSpace(cadData.ApplicationName)
            ? CustomDataApplicationName
            : cadData.ApplicationName;
        var values = new List<XDataValue>();
        // Index is the zero-based position in the payload order, so values keep the order they
        // were stored in on the entity.
        values.AddRange(cadData.Items.Select((item, index) => new XDataValue(
            index,
            item.Code,
            GetDescription(item.Code),
            GetRawValue(item))));

        return new XDataReadResult(applicationName, values);
    }

    /// <summary>
    /// Attempts to read a positive traversal-point number from an entity's XDATA.
    /// </summary>
    /// <param name="entity">CAD document entity to inspect.</param>
    /// <param name="pointNumber">Parsed positive point number when available.</param>
    /// <returns><c>true</c> when a positive point number is present.</returns>
    public bool TryGetPositiveInt(ScEntity entity, out int pointNumber)
    {
        // The first value in payload order that yields a positive number wins, even when later
        // values also hold one.
        foreach (var value in Read(entity).Values)
        {
            switch (value.Value)
            {
                case int intValue when intValue > 0:
                    pointNumber = intValue;
                    return true;
                // The upper bound keeps the cast to int from overflowing; longs above int.MaxValue
                // are skipped rather than wrapped.
                case long longValue when longValue > 0 && longValue <= int.MaxValue:
                    pointNumber = (int)longValue;
                    return true;
                // Zero, negative and non-numeric values fall through, so the loop moves on to the
                // next stored value.
                case string stringValue when TryParsePointNumberText(stringValue, out pointNumber):
                    return true;
            }
        }

        // Zero is returned with false, so zero never stands for a valid point number.
        pointNumber = 0;
        return false;
    }

    private static object? GetRawValue(CadXDataItem item)
    {
        // Codes 1070 and 1071 both read the integer accessor; any other code returns the untyped
        // value as stored.
        return item.Code switch
        {
            1000 => item.StringValue,
            1010 => item.PointValue,
            1040 => item.DoubleValue,
            1070 => item.IntegerValue,
            1071 => item.IntegerValue,
            _ => item.Value
        };
    }

    private static string GetDescription(int groupCode)
    {
        return groupCode switch
        {
            1000 => "String",
            1010 => "Point",
            1040 => "Double",
            1070 => "Integer",
            1071 => "Long integer",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Accepts a bare number such as " 12 " or a labelled form such as "PT:12"; the result must be
    /// greater than zero.
    /// </summary>
    private static bool TryParsePointNumberText(string value, out int pointNumber)
    {
        var normalized = value.Trim();
        // NumberStyles.Integer allows surrounding whitespace and a leading sign, so "+7" parses to
        // 7 and "-7" parses but is then rejected as not positive.
        if (int.TryParse(normalized, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out pointNumber) &&
            pointNumber > 0)
        {
            return true;
        }

        // Only the first colon is used, so "A:B:3" fails because "B:3" is not an integer, and text
        // before the colon is ignored.
        var separatorIndex = normalized.IndexOf(':');
        if (separatorIndex >= 0 &&
            int.TryParse(normalized[(separatorIndex + 1)..].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out pointNumber) &&
            pointNumber > 0)
        {
            return true;
        }

        pointNumber = 0;
        return false;
    }
}
