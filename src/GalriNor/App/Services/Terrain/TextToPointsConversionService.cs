/*
 * Converts CAD text entities whose content yields an elevation into point entities placed at each
 * text's insertion point. ConvertTexts runs every text through TryParseElevation, which tries a
 * labeled value, then a bare number, then optionally a trailing number. Texts that fail are listed
 * as skipped along with the text that was tried.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GalriNor.App.Services.Terrain;

public sealed class TextToPointsConversionService
{
    private static readonly Regex NumericValueRegex = new(
        @"^[-+]?(?:\d+(?:\.\d*)?|\.\d+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a label word such as Z, EL or RL that is not part of a longer word, then an optional
    /// : or = or dash, then the number. A dash right after the label is a separator, but a spaced
    /// dash before digits is a sign: "EL-12.5" gives 12.5, while "EL -12.5" gives -12.5.
    /// </summary>
    private static readonly Regex LabeledValueRegex = new(
        @"(?<![A-Za-z0-9])(?:z|elevation|level|el|rl)(?:\s*[:=]|\s*-(?![\d.])|-)?\s*(?<value>[-+]?(?:\d+(?:\.\d*)?|\.\d+))(?![A-Za-z0-9])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex TrailingNumberRegex = new(
        @"(?<value>[-+]?(?:\d+(?:\.\d*)?|\.\d+))$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public TextToPointsConversionResult ConvertTexts(
        IEnumerable<ScText> texts,
        TextToPointsOptions options)
    {
        var textList = texts.ToList();
        var points = new List<ScPointEntity>();
        var skipped = new List<TextToPointsSkippedText>();
        // The counter advances only on success, so point numbers run 1, 2, 3 with no gaps for
        // skipped texts.
        var sequence = 1;

        foreach (var text in textList)
        {
            // Parsing trims anyway, so this option changes only the text recorded for skipped
            // entries.
            var sourceText = options.TrimTextBeforeParsing ? text.Text.Trim() : text.Text;
            if (!TryParseElevation(sourceText, !options.NumericTextOnly, out var elevation))
            {
                skipped.Add(new TextToPointsSkippedText(text, sourceText));
                continue;
            }

            var surveyPoint = new SurveyPoint
            {
                PointNumber = sequence.ToString(CultureInfo.InvariantCulture),
                Easting = text.InsertionPoint.PreciseX,
                Northing = text.InsertionPoint.PreciseY,
                Elevation = elevation,
                Description = "ConvertTextToPoints",
                PointGroup = "Default",
                LayerName = options.OutputLayerName,
                ColorName = options.OutputColorName,
                Tinable = true,
                Sequence = sequence
            };

            var display = new CadPointDisplaySettings
            {
                StyleName = string.IsNullOrWhiteSpace(options.PointStyleName) ? "Circle" : options.PointStyleName,
                Size = (float)Math.Max(options.PointSize, 0.001),
                IsScreenRelative = false
            };

            // The point's Z is the parsed elevation itself.
            var point = new ScPointEntity(
                new ScPoint(text.InsertionPoint.PreciseX, text.InsertionPoint.PreciseY, elevation),
                options.OutputLayerName,
                "BYLAYER",
                "BYLAYER",
                -1,
                display,
                elevation);

            point.SetXData(CreatePointsService.BuildXData(surveyPoint, "TextToPoints"));
            points.Add(point);
            sequence++;
        }

        // The first count covers every text supplied, skipped ones included.
        return new TextToPointsConversionResult(textList.Count, points, skipped);
    }

    public static bool TryParseElevation(string? text, bool allowTrailingNumber, out double elevation)
    {
        elevation = 0d;

        var sourceText = NormalizeDecimalSeparators(text);
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            return false;
        }

        // The first labeled value in the text wins over any other number, so "EL 5 P 7" gives 5.
        var labeledMatch = LabeledValueRegex.Match(sourceText);
        if (labeledMatch.Success)
        {
            return double.TryParse(
                labeledMatch.Groups["value"].Value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out elevation);
        }

        if (NumericValueRegex.IsMatch(sourceText)
            && double.TryParse(sourceText, NumberStyles.Float, CultureInfo.InvariantCulture, out elevation))
        {
            return true;
        }

        // With NumericTextOnly set, only labeled or whole-string numbers count; otherwise "TOP
        // 45.2" yields 45.2 through the trailing match.
        if (!allowTrailingNumber)
        {
            return false;
        }

        var trailingMatch = TrailingNumberRegex.Match(sourceText);
        return trailingMatch.Success && double.TryParse(
            trailingMatch.Value,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out elevation);
    }

    private static string NormalizeDecimalSeparators(string? text)
    {
        // Full-width semicolons and commas and ASCII semicolons become spaces, but an ASCII comma
        // is kept, so "12,5" is not read as 12.5 and, when trailing numbers are allowed, yields 5.
        return (text ?? string.Empty)
            .Replace("；", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("，", " ", StringComparison.Ordinal)
            .Replace(";", " ", StringComparison.Ordinal)
            .Trim();
    }
}
