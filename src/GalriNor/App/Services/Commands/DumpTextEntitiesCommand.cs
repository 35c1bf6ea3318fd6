/*
 * Walks the chosen entities and writes one diagnostic line per text and per block reference. Block
 * references are expanded recursively. Each level combines its own transform with the one it
 * inherits, and the running path of block names grows. Attribute references are reported as text.
 * A shared counter numbers text lines across all nesting levels. Recursion stops at depth 8, or
 * when a definition is already being expanded higher up the same chain.
 */
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace GalriNor.App.Services.Commands;

/// <summary>
/// Diagnostic command that lists text entities. When entities are selected, only those entities are
/// inspected; otherwise every visible entity is inspected, including the contents of block references.
/// </summary>
public sealed class DumpTextEntitiesCommand : IAppCommand
{
    /// <summary>
    /// Second name that the dispatcher maps to this command.
    /// </summary>
    private readonly IReadOnlyCollection<string> aliases = [StringTable.Dmo()];

    public string Name => StringTable.Dmn();

    public IReadOnlyCollection<string> Aliases => aliases;

    public bool CanExecute(AppCommandContext context) => true;

    public Task ExecuteAsync(AppCommandContext context, string argument)
    {
        IReadOnlyList<ScEntity> selection = context.Engine.GetSelectedEntities();
        // A non-empty selection wins. Otherwise the visible entities are copied into a list, so
        // later changes to the engine's collection do not affect this walk.
        IReadOnlyList<ScEntity> entities = selection.Count > 0
            ? selection
            : [.. context.Engine.VisibleEntities];

        context.CommandLine.Record(StringTable.efp());
        context.CommandLine.Record(selection.Count > 0
            ? $"{StringTable.efQ()}{selection.Count.ToString(CultureInfo.InvariantCulture)}{StringTable.ELG()}"
            : $"{StringTable.efQ()}{entities.Count.ToString(CultureInfo.InvariantCulture)}{StringTable.efq()}");

        // Passed by reference through every recursion level so that text lines are numbered 1, 2,
        // 3 and onward across the whole dump.
        int textCount = 0;
        foreach (ScEntity entity in entities)
        {
            // Each top-level entity starts with the identity transform, no block path, depth 0 and
            // an empty set of open blocks.
            Write(context, entity, AffineTransform.Identity, null, 0, ref textCount, []);
        }

        context.CommandLine.Record($"{StringTable.efR()}{textCount.ToString(CultureInfo.InvariantCulture)}{StringTable.efr()}");
        context.CommandLine.Reset();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Text is written directly. A block reference writes a header line and its attributes, then
    /// recurses into its definition. Every other entity type is ignored.
    /// </summary>
    private static void Write(
        AppCommandContext context,
        ScEntity entity,
        AffineTransform transform,
        string? blockPath,
        int depth,
        ref int textCount,
        HashSet<Guid> activeBlocks)
    {
        if (entity is ScText text)
        {
            WriteText(context, text, transform, blockPath, null, ref textCount);
            return;
        }

        if (entity is not ScBlockReference reference)
        {
            return;
        }

        AffineTransform childTransform = reference.CreateTransform();
        // The reference's own transform is combined with the inherited one, so each deeper level
        // collects every enclosing insertion, scale and rotation.
        AffineTransform combinedTransform = childTransform.Multiply(transform);
        // A top-level reference's path is just its block name. Nested names are joined with a
        // separator, for example outer then inner.
        string currentBlockPath = string.IsNullOrWhiteSpace(blockPath)
            ? reference.BlockName
            : $"{blockPath}{StringTable.BBL()}{reference.BlockName}";

        context.CommandLine.Record(
            $"{StringTable.efS()}{reference.BlockName}{StringTable.efs()}{currentBlockPath}{StringTable.efT()}{Format(reference.InsertionPoint)}{StringTable.eft()}{Format(reference.ScaleX)}{StringTable.iR()}{Format(reference.ScaleY)}{StringTable.efU()}{Format(reference.RotationDegrees)}{StringTable.efu()}{reference.Definition.Entities.Count.ToString(CultureInfo.InvariantCulture)}{StringTable.efV()}{Format(combinedTransform)}{StringTable.efv()}{Format(GetScaleX(combinedTransform))}{StringTable.iR()}{Format(GetScaleY(combinedTransform))}{StringTable.bKp()}");

        // Attributes are written before the depth and cycle checks, so a reference that is not
        // expanded still lists its attributes.
        foreach (ScBlockAttributeReference attribute in reference.GetAttributeReferences(false))
        {
            WriteText(
                context,
                attribute.ToText(),
                combinedTransform,
                currentBlockPath,
                attribute.Tag,
                ref textCount);
        }

        // Add returns false when this definition is already open further up the current chain. A
        // block that contains itself is therefore listed once but not expanded again. At depth 8
        // the short-circuit stops before the set is changed.
        if (depth >= 8 || !activeBlocks.Add(reference.Definition.Id))
        {
            return;
        }

        foreach (ScEntity child in reference.Definition.Entities)
        {
            // Each child gets a copy of the set, so only ancestors count as open. The same block
            // in two sibling branches is still expanded in both.
            Write(context, child, combinedTransform, currentBlockPath, depth + 1, ref textCount, [.. activeBlocks]);
        }
    }

    private static void WriteText(
        AppCommandContext context,
        ScText text,
        AffineTransform transform,
        string? blockPath,
        string? attributeTag,
        ref int textCount)
    {
        // The counter is incremented before writing, so numbering starts at 1.
        textCount++;
        ScPoint originalInsertion = text.InsertionPoint;
        ScPoint transformedInsertion = transform.TransformPoint(originalInsertion);
        double transformedRotation = transform.TransformAngle(text.RotationDegrees);
        // Height is scaled along the direction 90 degrees from the baseline and floored at 0.001.
        // For example, height 2.5 under a uniform scale of 2 gives 5.
        double transformedHeight = Math.Max(text.Height * transform.TransformScale(text.RotationDegrees + 90d), 0.001);
        string type = text is ScMText ? StringTable.auQ() : StringTable.auP();
        string owner = string.IsNullOrWhiteSpace(blockPath)
            ? StringTable.efW()
            : blockPath;
        string tag = string.IsNullOrWhiteSpace(attributeTag)
            ? string.Empty
            : StringTable.efw() + attributeTag + StringTable.Y();
        // Only multiline text reports width. The width is scaled along the baseline direction with
        // the same 0.001 floor.
        string widthText = text is ScMText mText
            ? StringTable.efX() + Format(mText.Width) + StringTable.efx() + Format(Math.Max(mText.Width * transform.TransformScale(text.RotationDegrees), 0.001))
            : string.Empty;

        // The cap height is taken from the already transformed height, not from the raw height.
        double capHeight = GetCapHeight(text, transformedHeight);

        context.CommandLine.Record(
            $"{textCount.ToString(CultureInfo.InvariantCulture)}{StringTable.aRG()}{type}{tag}{StringTable.efY()}{owner}{StringTable.efy()}{text.LayerName}{StringTable.efZ()}{text.StyleName}{StringTable.efz()}{Format(text.TextString)}{StringTable.eGA()}{Format(originalInsertion)}{StringTable.eGa()}{Format(transformedInsertion)}{StringTable.eGB()}{Format(text.Height)}{StringTable.eGb()}{Format(transformedHeight)}{StringTable.eGC()}{Format(capHeight)}{StringTable.eGc()}{Format(text.WidthFactor)}{widthText}{StringTable.eGD()}{Format(text.RotationDegrees)}{StringTable.eGd()}{Format(transformedRotation)}{StringTable.eGE()}{text.HorizontalJustification}{StringTable.eGe()}{text.VerticalJustification}{StringTable.eGF()}{text.AttachmentPoint}{StringTable.efV()}{Format(transform)}{StringTable.efv()}{Format(GetScaleX(transform))}{StringTable.iR()}{Format(GetScaleY(transform))}{StringTable.bKp()}");
    }

    /// <summary>
    /// Picks bold and italic by searching the font style text for two substrings. A typeface is
    /// then made for the font name and disposed after the cap-height scale is read.
    /// </summary>
    private static double GetCapHeight(ScText text, double height)
    {
        bool bold = text.FontStyle.Contains(StringTable.biI(), StringComparison.OrdinalIgnoreCase);
        bool italic = text.FontStyle.Contains(StringTable.bii(), StringComparison.OrdinalIgnoreCase);
        SKFontStyleWeight weight = bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal;
        SKFontStyleSlant slant = italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
        using var typeface = SKTypeface.FromFamilyName(
            text.FontName,
            weight,
            SKFontStyleWidth.Normal,
            slant);
        return ScText.GetCapHeightScale((float)height, typeface);
    }

    private static string Format(ScPoint point)
    {
        return $"{StringTable.BbB()}{Format(point.PreciseX)}{StringTable.iR()}{Format(point.PreciseY)}{StringTable.Bbb()}";
    }

    private static string Format(AffineTransform transform)
    {
        return $"{StringTable.Bbg()}{Format(transform.M11)}{StringTable.iR()}{Format(transform.M21)}{StringTable.iR()}{Format(transform.OffsetX)}{StringTable.bIZ()}{Format(transform.M12)}{StringTable.iR()}{Format(transform.M22)}{StringTable.iR()}{Format(transform.OffsetY)}{StringTable.BbH()}";
    }

    /// <summary>
    /// Returns the length of the (M11, M12) vector, so rotation does not change it. For example,
    /// (3, 4) gives 5.
    /// </summary>
    private static double GetScaleX(AffineTransform transform)
    {
        return Math.Sqrt((transform.M11 * transform.M11) + (transform.M12 * transform.M12));
    }

    /// <summary>
    /// Returns the length of the (M21, M22) vector, the matching scale for the other axis.
    /// </summary>
    private static double GetScaleY(AffineTransform transform)
    {
        return Math.Sqrt((transform.M21 * transform.M21) + (transform.M22 * transform.M22));
    }

    /// <summary>
    /// The invariant culture keeps the decimal separator fixed whatever the user's locale.
    /// </summary>
    private static string Format(double value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Replaces two character sequences so that the text stays on one log line, then truncates it
    /// to 80 characters. For example, a 100-character string keeps its first 80.
    /// </summary>
    private static string Format(string value)
    {
        string normalized = value
            .Replace(StringTable.bMp(), StringTable.bDQ(), StringComparison.Ordinal)
            .Replace(StringTable.bjk(), StringTable.eGf(), StringComparison.Ordinal);
        return normalized.Length <= 80 ? normalized : normalized[..80];
    }
}
