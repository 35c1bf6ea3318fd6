using System.Globalization;
using System.Text.RegularExpressions;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Selection;

namespace GalriNor.App.Editor.Properties;

/// <summary>
/// Names of the survey object properties that hold free text.
/// </summary>
public static class SurveyObjectProperties
{
    public const string Name = nameof(Name);
    public const string Description = nameof(Description);
}

/// <summary>
/// The quick select engine: which object types and properties can be filtered on, the values a
/// property takes over a set of entities, and which entities a filter matches. An object type is
/// the entity's kind ("Line", "Polyline", "Text" ...); the entire-data type takes every kind.
/// </summary>
public sealed class EntityQuery
{
    /// <summary>
    /// These entries hold their own name. SurveyObjectEntireData matches every entity.
    /// </summary>
    public const string SurveyObjectEntireData = nameof(SurveyObjectEntireData);
    public const string PropertyByFeature = nameof(PropertyByFeature);
    public const string AllValuesPlaceholder = nameof(AllValuesPlaceholder);
    public const string PromptSelectValueHtml = nameof(PromptSelectValueHtml);
    public const string MatchCountNone = nameof(MatchCountNone);
    public const string MatchCountOneSuffix = nameof(MatchCountOneSuffix);
    public const string MatchCountSuffix = nameof(MatchCountSuffix);

    /// <summary>
    /// Apart from the first, these are entity class names without their "Sc" prefix, as
    /// GetObjectType returns them. A type missing here can't be picked from the list.
    /// </summary>
    public static IReadOnlyList<string> ObjectTypes { get; } =
    [
        SurveyObjectEntireData,
        "Line",
        "Polyline",
        "Arc",
        "Circle",
        "Ellipse",
        "Text",
        "BlockReference",
        "PointEntity",
        "Hatch",
        "Leader",
        "Region",
        "Donut",
        "Wipeout",
        "RasterImage",
        "TinSurface",
        "ConstructionLine"
    ];

    /// <summary>
    /// PropertyByFeature has no case in GetPropertyValue, so it falls to the default and compares
    /// the object type.
    /// </summary>
    public static IReadOnlyList<string> Properties { get; } =
    [
        PropertyByFeature,
        SelectionFilterConstants.Layer,
        SelectionFilterConstants.Color,
        SelectionFilterConstants.Linetype,
        SelectionFilterConstants.Lineweight,
        SelectionFilterConstants.BlockName,
        SelectionFilterConstants.Text,
        SelectionFilterConstants.XDataApplication,
        SurveyObjectProperties.Name,
        SurveyObjectProperties.Description
    ];

    /// <summary>
    /// The order follows the declaration order of FilterOperator.
    /// </summary>
    public static IReadOnlyList<FilterOperator> Operators { get; } = Enum.GetValues<FilterOperator>();

    /// <summary>
    /// The distinct non-blank values the property takes on the entities of the type, sorted.
    /// </summary>
    public IReadOnlyList<string> GetDistinctPropertyValues(IReadOnlyList<ScEntity> entities, string objectType, string property)
    {
        // Blank values are dropped. The case-insensitive Distinct keeps the first spelling met, so
        // "Wall" and "WALL" give a single entry.
        return entities
            .Where(entity => IsOfType(entity, objectType))
            .Select(entity => GetPropertyValue(entity, property))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The entities of the filter's type whose property value passes the filter's operator, in
    /// their original order.
    /// </summary>
    public IReadOnlyList<ScEntity> Matches(IReadOnlyList<ScEntity> entities, SelectionFilter filter)
    {
        // A null filter value becomes the empty string. Invariant culture keeps '.' as the decimal
        // mark for the numeric parse in Compare.
        string expected = Convert.ToString(filter.Value, CultureInfo.InvariantCulture) ?? string.Empty;
        return entities
            .Where(entity => IsOfType(entity, filter.ObjectType)
                && (filter.Operator == FilterOperator.SelectAll
                    || Compare(GetPropertyValue(entity, filter.Property), filter.Operator, expected)))
            .ToList();
    }

    public static string GetObjectType(ScEntity entity)
    {
        string name = entity.GetType().Name;
        // For example, "ScLine" becomes "Line". A class without the prefix keeps its full name.
        return name.StartsWith("Sc", StringComparison.Ordinal) ? name[2..] : name;
    }

    private static bool IsOfType(ScEntity entity, string objectType)
    {
        // A blank type, the entire-data type, "Any" and AllObjects all match every entity.
        return string.IsNullOrWhiteSpace(objectType)
            || objectType.Equals(SurveyObjectEntireData, StringComparison.OrdinalIgnoreCase)
            || objectType.Equals("Any", StringComparison.OrdinalIgnoreCase)
            || objectType.Equals(SelectionFilterConstants.AllObjects, StringComparison.OrdinalIgnoreCase)
            || objectType.Equals(GetObjectType(entity), StringComparison.OrdinalIgnoreCase)
            || (objectType.Equals("Text", StringComparison.OrdinalIgnoreCase) && entity is ScText);
    }

    private static string GetPropertyValue(ScEntity entity, string property)
    {
        return property switch
        {
            SelectionFilterConstants.Layer => entity.LayerName,
            SelectionFilterConstants.Color => entity.ColorName,
            SelectionFilterConstants.Linetype => entity.LineTypeName,
            SelectionFilterConstants.Lineweight => entity.LineWeight.ToString(CultureInfo.InvariantCulture),
            SelectionFilterConstants.BlockName => entity is ScBlockReference block ? block.BlockName : string.Empty,
            SelectionFilterConstants.Text => entity is ScText text ? text.TextString : string.Empty,
            SelectionFilterConstants.XDataApplication => entity.XData.Items.Count > 0 ? entity.XData.ApplicationName : string.Empty,
            SurveyObjectProperties.Name => entity switch
            {
                ScText text => text.TextString,
                ScBlockReference block => block.BlockName,
                _ => entity.Handle
            },
            SurveyObjectProperties.Description => string.Join(" ", entity.XData.Items
                .Where(item => !string.IsNullOrWhiteSpace(item.StringValue))
                .Select(item => item.StringValue)),
            _ => GetObjectType(entity)
        };
    }

    private static bool Compare(string actual, FilterOperator op, string expected)
    {
        // Both sides must parse for a numeric comparison. Otherwise the comparison is text, where
        // "10" sorts before "9".
        bool numeric = double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out double a)
            & double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out double b);
        int order = numeric ? a.CompareTo(b) : string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase);
        return op switch
        {
            FilterOperator.Equal => order == 0,
            FilterOperator.NotEqual => order != 0,
            FilterOperator.GreaterThan => order > 0,
            FilterOperator.LessThan => order < 0,
            FilterOperator.GreaterThanOrEqual => order >= 0,
            FilterOperator.LessThanOrEqual => order <= 0,
            FilterOperator.Wildcard => Regex.IsMatch(actual, "^" + Regex.Escape(expected).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase),
            FilterOperator.Contains => actual.Contains(expected, StringComparison.OrdinalIgnoreCase),
            _ => true
        };
    }
}
