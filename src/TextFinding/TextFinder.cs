/*
 * Finds and replaces text in a CAD drawing across three places: top-level text entities, texts
 * inside block definitions (reached recursively through nested block references), and attribute
 * values on block references. FindAll walks the visible entities and builds TextFindResult records
 * whose ids let TryReplace locate the same text again: the entity itself, a text inside a specific
 * definition, or an attribute by index. CountMatches first collects every edit as deferred actions
 * and cloned definitions. It then pushes one undo action before running them, so a replace-all is
 * undone as a single step. Finding uses ordinal substring search or an escaped word-boundary
 * regex, and replacing always uses an escaped regex built from the same trimmed search text.
 */
using System.Text.RegularExpressions;
using CadImport;
using CadUndoCommands;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;

namespace TextFinding;

/// <summary>
/// Holds no fields and every helper is static, so calls on one instance do not affect each other.
/// </summary>
public sealed class TextFinder : ITextFinder
{
    /// <summary>
    /// Results follow visible-entity order. A text entity gives at most one result, while a block
    /// reference can give several: one per matching definition text, nested ones included, followed
    /// by one per matching attribute.
    /// </summary>
    public IReadOnlyList<TextFindResult> FindAll(
        CadDrawing drawing,
        TextFindOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.SearchText))
            return Array.Empty<TextFindResult>();

        var results = new List<TextFindResult>();
        // TryReplaceText trims the search text the same way, so a result found here is matched by
        // the same target on replace.
        string target = options.SearchText.Trim();

        foreach (ScEntity entity in drawing.VisibleEntities)
        {
            if (entity is ScText text &&
                Matches(text.TextString, target, options))
            {
                results.Add(CreateTextResult(text));
                continue;
            }

            if (entity is not ScBlockReference block)
                continue;

            // Definition texts are added before attributes, so a block's results keep that order.
            AddDefinitionTextMatches(results, block, target, options);
            AddAttributeMatches(results, block, target, options);
        }

        return results;
    }

    /// <summary>
    /// Looks up the result's entity among all entities, not only visible ones, and then takes one
    /// of three branches. Returns false if the entity is gone, the ids no longer resolve, nothing
    /// matches, or the replacement leaves the text unchanged.
    /// </summary>
    public bool TryReplace(
        CadDrawing drawing,
        TextFindResult result,
        TextFindOptions options,
        string replaceText)
    {
        if (string.IsNullOrWhiteSpace(options.SearchText))
            return false;

        ScEntity? entity =
            drawing.Entities.FirstOrDefault(item => item.Id == result.EntityId);

        if (entity is ScText text)
        {
            if (!TryReplaceText(
                text.TextString,
                options,
                ReplacementFor(replaceText, text),
                out string replaced))
            {
                return false;
            }

            // The checkpoint is recorded only after TryReplaceText has confirmed a real change, so
            // a no-op replace adds no undo step.
            drawing.RecordUndoCheckpoint();
            text.SetText(replaced);
            drawing.MarkDirty();
            return true;
        }

        // Definition-text results and attribute results share the block's entity id, so the
        // entity-type label and the two ids decide which branch applies. Attribute results carry a
        // different label and fall through to the next branch.
        if (entity is ScBlockReference block &&
            result.EntityType.Equals(StringTable.BlockKindName(), StringComparison.OrdinalIgnoreCase) &&
            result.BlockDefinitionId is Guid definitionId &&
            result.BlockTextEntityId is Guid textEntityId)
        {
            // The text may sit in a nested block, so the search starts at the reference's own
            // definition and descends until it reaches the definition whose id was recorded.
            if (!TryFindDefinitionText(
                block.Definition,
                definitionId,
                textEntityId,
                out ScBlockDefinition textDefinition,
                out ScText blockInternalText))
            {
                return false;
            }

            if (!TryReplaceText(
                blockInternalText.TextString,
                options,
                ReplacementFor(replaceText, blockInternalText),
                out string replaced))
            {
                return false;
            }

            // The edit goes into a clone, and the text is looked up again in the clone by id
            // before SetText. The original definition is left as is until
            // ReplaceBlockDefinitionWithUndo takes the clone.
            ScBlockDefinition copiedTextDefinition = textDefinition.Clone();
            if (!TryFindDefinitionText(copiedTextDefinition, textEntityId, out ScText? copiedText))
                return false;
            copiedText.SetText(replaced);
            return drawing.ReplaceBlockDefinitionWithUndo(
                copiedTextDefinition,
                StringTable.OperationBlockEditName());
        }

        // The index comes from FindAll, and the bounds check rejects it if the attribute list has
        // shrunk since then.
        if (entity is ScBlockReference attributeBlock &&
            result.BlockAttributeIndex is int attributeIndex)
        {
            IReadOnlyList<ScBlockAttributeReference> attributes =
                attributeBlock.GetAttributes(false);

            if (attributeIndex < 0 || attributeIndex >= attributes.Count)
                return false;

            // Attributes get replaceText as given, without the ReplacementFor conversion that text
            // entities receive.
            if (!TryReplaceText(
                attributes[attributeIndex].Value,
                options,
                replaceText,
                out string replaced))
            {
                return false;
            }

            // The checkpoint precedes the setter, but the drawing is marked dirty only when the
            // setter reports success.
            drawing.RecordUndoCheckpoint();
            bool replacedAttribute =
                attributeBlock.SetAttributeValue(attributeIndex, replaced);

            if (replacedAttribute)
                drawing.MarkDirty();

            return replacedAttribute;
        }

        return false;
    }

    /// <summary>
    /// Applies every replacement in visible entities and returns the number of changed items: one
    /// per top-level text, one per attribute, and one per distinct definition text. If nothing
    /// would change, it returns 0 without pushing undo.
    /// </summary>
    public int CountMatches(
        CadDrawing drawing,
        TextFindOptions options,
        string replaceText)
    {
        if (string.IsNullOrWhiteSpace(options.SearchText))
            return 0;

        var operations = new List<Action>();
        // Keyed by (definition id, text id), so a definition shared by several references, or
        // reached through several nesting paths, is edited and counted once. Example: two
        // references to block A, which holds one matching text, give one entry and add 1 to the
        // count.
        var replacedDefinitionTexts =
            new Dictionary<(Guid DefinitionId, Guid TextEntityId), string>();
        // Keeps the original definition object for each id that has pending edits, so it can be
        // cloned in the second pass.
        var copiedDefinitions = new Dictionary<Guid, ScBlockDefinition>();
        int count = 0;

        foreach (ScEntity entity in drawing.VisibleEntities)
        {
            if (entity is ScText text &&
                TryReplaceText(
                    text.TextString,
                    options,
                    ReplacementFor(replaceText, text),
                    out var replaced))
            {
                // Deferred so that nothing changes before the undo action is pushed. The lambda
                // captures this iteration's text and replaced value.
                operations.Add(() => text.SetText(replaced));
                count++;
                continue;
            }

            if (entity is not ScBlockReference block)
                continue;

            foreach (BlockTextMatch textMatch in TryFindDefinitionTexts(block))
            {
                var key = (textMatch.Definition.Id, textMatch.Text.Id);

                // Checking the key first skips the regex work for pairs already handled through an
                // earlier reference.
                if (!replacedDefinitionTexts.ContainsKey(key) &&
                    TryReplaceText(
                        textMatch.Text.TextString,
                        options,
                        ReplacementFor(replaceText, textMatch.Text),
                        out var replacedBlockText))
                {
                    replacedDefinitionTexts[key] = replacedBlockText;
                    copiedDefinitions[textMatch.Definition.Id] =
                        textMatch.Definition;
                }
            }

            // Collects index-to-value edits for this block so they are applied in one
            // SetAttributeValues call, and each changed attribute adds one to the count.
            var attributeReplacements = new Dictionary<int, string>();
            IReadOnlyList<ScBlockAttributeReference> attributes =
                block.GetAttributes(false);

            for (int index = 0; index < attributes.Count; index++)
            {
                if (TryReplaceText(
                    attributes[index].Value,
                    options,
                    replaceText,
                    out string replacedValue))
                {
                    attributeReplacements[index] = replacedValue;
                }
            }

            if (attributeReplacements.Count > 0)
            {
                operations.Add(() =>
                    block.SetAttributeValues(attributeReplacements));
                count += attributeReplacements.Count;
            }
        }

        // Grouping by definition id clones each definition once and applies all of its text edits
        // to that clone. Example: definition D with matching texts T1 and T2 gives one clone, two
        // SetText calls, count += 2 and one replace action.
        foreach (IGrouping<Guid, KeyValuePair<(Guid DefinitionId, Guid TextEntityId), string>> replacements in
            replacedDefinitionTexts.GroupBy(item => item.Key.DefinitionId))
        {
            if (!copiedDefinitions.TryGetValue(
                    replacements.Key,
                    out ScBlockDefinition? originalDefinition))
            {
                continue;
            }

            ScBlockDefinition copiedTextDefinition =
                originalDefinition.Clone();
            var copiedReplacementCount = 0;

            foreach (KeyValuePair<(Guid DefinitionId, Guid TextEntityId), string> replacement
                in replacements)
            {
                // Only the clone's direct entities are searched, because each BlockTextMatch
                // recorded the definition that directly holds the text.
                if (!TryFindDefinitionText(
                    copiedTextDefinition,
                    replacement.Key.TextEntityId,
                    out ScText? blockInternalText))
                {
                    continue;
                }

                blockInternalText.SetText(replacement.Value);
                copiedReplacementCount++;
            }

            // A definition swap is scheduled only if at least one text was found and edited in the
            // clone.
            if (copiedReplacementCount > 0)
            {
                operations.Add(() => drawing.ReplaceBlockDefinition(
                    copiedTextDefinition));
                count += copiedReplacementCount;
            }
        }

        if (operations.Count == 0)
            return 0;

        // The undo action is built from the current entity and definition collections before any
        // operation runs. Definitions are then swapped with plain ReplaceBlockDefinition, so this
        // single action covers the whole batch.
        drawing.PushUndo(
            new EntitiesUndoAction(
                StringTable.OperationReplaceAllName(),
                drawing.Entities,
                drawing.BlockDefinitions));

        // Text and attribute actions run in entity order, followed by the definition swaps added
        // in the second pass.
        foreach (Action operation in operations)
            operation();

        drawing.MarkDirty();
        return count;
    }

    /// <summary>
    /// The kind label separates ScMText from plain ScText, and bounds become null when the cached
    /// rectangle is not finite.
    /// </summary>
    private static TextFindResult CreateTextResult(ScText text)
    {
        return new TextFindResult(
            entityId: text.Id,
            displayText: Normalize(text.TextString),
            entityType: text is ScMText
                ? StringTable.MTextKindName()
                : StringTable.TextKindName(),
            layerName: text.LayerName,
            handle: text.EnsureHandle(),
            bounds: TryGetFiniteBounds(((ScEntity)text).GetCachedBounds()),
            insertionPoint: text.InsertionPoint);
    }

    /// <summary>
    /// The attribute position is mapped through the block transform into drawing coordinates, while
    /// bounds are those of the whole block reference. The stored index and tag are what TryReplace
    /// uses to reach the attribute again.
    /// </summary>
    private static void AddAttributeMatches(
        List<TextFindResult> results,
        ScBlockReference block,
        string target,
        TextFindOptions options)
    {
        IReadOnlyList<ScBlockAttributeReference> attributes =
            block.GetAttributes(false);

        for (int index = 0; index < attributes.Count; index++)
        {
            ScBlockAttributeReference attribute = attributes[index];

            if (!Matches(attribute.Value, target, options))
                continue;

            ScPoint point = block.CreateTransform()
                .TransformPoint(attribute.Position);

            results.Add(
                new TextFindResult(
                    entityId: block.Id,
                    displayText: Normalize(attribute.Value),
                    entityType: StringTable.AttributeKindName(),

                    // Пустой слой атрибута наследует слой родительского BLOCK.
                    layerName:
                        string.IsNullOrWhiteSpace(attribute.LayerName) ||
                        attribute.LayerName.Equals(
                            StringTable.ByLayerName(),
                            StringComparison.OrdinalIgnoreCase)
                            ? block.LayerName
                            : attribute.LayerName,
                    handle: block.EnsureHandle(),
                    bounds: TryGetFiniteBounds(
                        ((ScEntity)block).GetCachedBounds()),
                    insertionPoint: point,
                    blockAttributeIndex: index,
                    attributeTag: attribute.Tag));
        }
    }

    /// <summary>
    /// Each matching definition text is cloned and placed with its accumulated transform, so the
    /// result's bounds and insertion point are in drawing space. The definition id and text id are
    /// kept for TryReplace.
    /// </summary>
    private static void AddDefinitionTextMatches(
        List<TextFindResult> results,
        ScBlockReference block,
        string target,
        TextFindOptions options)
    {
        foreach (BlockTextMatch match in
            TryFindDefinitionTexts(block))
        {
            if (!Matches(match.Text.TextString, target, options))
                continue;

            ScText textInContext = CreateTransformedText(
                match.Text,
                match.Transform);

            results.Add(
                new TextFindResult(
                    entityId: block.Id,
                    displayText: Normalize(match.Text.TextString),
                    entityType: StringTable.BlockKindName(),
                    layerName: match.LayerName,
                    handle: block.EnsureHandle(),
                    bounds: TryGetFiniteBounds(((ScEntity)textInContext).GetCachedBounds()),
                    insertionPoint: textInContext.InsertionPoint,
                    blockDefinitionId: match.Definition.Id,
                    blockTextEntityId: match.Text.Id));
        }
    }

    /// <summary>
    /// Starts the walk with the reference's own transform, its layer as the inherited layer, and an
    /// empty visited set.
    /// </summary>
    private static IEnumerable<BlockTextMatch>
        TryFindDefinitionTexts(ScBlockReference block)
    {
        return TryFindDefinitionTexts(
            block.Definition,
            block.CreateTransform(),
            block.LayerName,
            []);
    }

    /// <summary>
    /// Visited ids stop cycles: a definition that contains itself, such as A → B → A, yields
    /// nothing the second time. Each nested call gets its own copy of the set, so two sibling
    /// references to the same block are both walked and yield that block's texts twice.
    /// </summary>
    private static IEnumerable<BlockTextMatch>
        TryFindDefinitionTexts(
        ScBlockDefinition definition,
        AffineTransform transform,
        string parentLayerName,
        HashSet<Guid> visited)
    {
        if (!visited.Add(definition.Id))
            yield break;

        foreach (ScEntity entity in definition.Entities)
        {
            if (entity is ScText text)
            {
                yield return new BlockTextMatch(
                    definition,
                    text,
                    transform,
                    ResolveEntityLayerName(text.LayerName, parentLayerName));
                continue;
            }

            if (entity is not ScBlockReference nestedBlock)
                continue;

            // Combines the nested reference's transform with the one accumulated so far, so texts
            // at any depth map to drawing coordinates.
            AffineTransform nestedTransform =
                nestedBlock.CreateTransform().Multiply(transform);

            // A nested reference with an empty or by-layer name takes the parent's resolved layer
            // and passes it further down.
            string nestedLayerName = ResolveEntityLayerName(
                nestedBlock.LayerName,
                parentLayerName);

            foreach (BlockTextMatch nested in
                TryFindDefinitionTexts(
                    nestedBlock.Definition,
                    nestedTransform,
                    nestedLayerName,
                    new HashSet<Guid>(visited)))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// The clone only supplies placement data for results; the source text is not modified. Height
    /// is scaled along the direction perpendicular to the baseline (rotation + 90°) and MText width
    /// along the baseline. Both are clamped to at least 0.001, so a height of 2.5 under a scale of
    /// 2 becomes 5 and never reaches zero.
    /// </summary>
    private static ScText CreateTransformedText(
        ScText text,
        AffineTransform transform)
    {
        ScText transformed = (ScText)text.Clone();

        transformed.SetInsertionPoint(transform.TransformPoint(text.InsertionPoint));
        transformed.SetHeight(
            (float)Math.Max(
                text.Height *
                transform.TransformScale(text.RotationDegrees + 90.0),
                0.001));
        transformed.SetRotationDegrees(
            (float)transform.TransformAngle(text.RotationDegrees));

        if (transformed is ScMText transformedMText &&
            text is ScMText sourceMText)
        {
            transformedMText.SetWidth(
                (float)Math.Max(
                    sourceMText.Width *
                    transform.TransformScale(text.RotationDegrees),
                    0.001));
        }

        return transformed;
    }

    /// <summary>
    /// Returns the inherited layer when the entity layer is blank or equals the by-layer name,
    /// compared case-insensitively.
    /// </summary>
    private static string ResolveEntityLayerName(
        string entityLayerName,
        string inheritedLayerName)
    {
        return string.IsNullOrWhiteSpace(entityLayerName) ||
               entityLayerName.Equals(
                   StringTable.ByLayerName(),
                   StringComparison.OrdinalIgnoreCase)
            ? inheritedLayerName
            : entityLayerName;
    }

    /// <summary>
    /// Entry point that starts the search with an empty visited set.
    /// </summary>
    private static bool TryFindDefinitionText(
        ScBlockDefinition definition,
        Guid definitionId,
        Guid textId,
        out ScBlockDefinition textDefinition,
        out ScText? text)
    {
        textDefinition = definition;
        text = null;

        return TryFindDefinitionText(
            definition,
            definitionId,
            textId,
            [],
            out textDefinition,
            out text);
    }

    /// <summary>
    /// Depth-first search with one shared visited set, so each definition is examined at most once.
    /// If the id matches but the text is not directly inside, the search still descends into nested
    /// references. On success, textDefinition is the definition that directly holds the text.
    /// </summary>
    private static bool TryFindDefinitionText(
        ScBlockDefinition definition,
        Guid definitionId,
        Guid textId,
        HashSet<Guid> visited,
        out ScBlockDefinition textDefinition,
        out ScText? text)
    {
        textDefinition = definition;
        text = null;

        if (!visited.Add(definition.Id))
            return false;

        if (definition.Id == definitionId &&
            TryFindDefinitionText(definition, textId, out text))
        {
            textDefinition = definition;
            return true;
        }

        foreach (ScBlockReference nestedBlock in
            definition.Entities.OfType<ScBlockReference>())
        {
            if (TryFindDefinitionText(
                nestedBlock.Definition,
                definitionId,
                textId,
                visited,
                out textDefinition,
                out text))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Looks only at direct entities, not inside nested references.
    /// </summary>
    private static bool TryFindDefinitionText(
        ScBlockDefinition definition,
        Guid textId,
        out ScText? text)
    {
        text = definition.Entities
            .OfType<ScText>()
            .FirstOrDefault(item => item.Id == textId);

        return text is not null;
    }

    /// <summary>
    /// On any false return, replaced holds the original value (empty for null) so callers always
    /// get a usable string. True means the output differs ordinally. Example: without MatchCase,
    /// replacing "ab" with "ab" in "AB" gives "ab" and returns true, while in "ab" it returns
    /// false.
    /// </summary>
    private static bool TryReplaceText(
        string? value,
        TextFindOptions options,
        string replaceText,
        out string replaced)
    {
        replaced = value ?? string.Empty;

        if (string.IsNullOrEmpty(value) ||
            string.IsNullOrWhiteSpace(options.SearchText))
        {
            return false;
        }

        string target = options.SearchText.Trim();

        // The regex is rebuilt on each call from the escaped trimmed target, so special characters
        // in the search text match literally.
        string pattern = options.WholeWord
            ? StringTable.WordBoundaryStart() + Regex.Escape(target) + StringTable.WordBoundaryEnd()
            : Regex.Escape(target);

        RegexOptions regexOptions = RegexOptions.CultureInvariant;
        if (!options.MatchCase)
            regexOptions |= RegexOptions.IgnoreCase;

        var regex = new Regex(
            pattern,
            regexOptions);

        if (!regex.IsMatch(value))
            return false;

        // A match evaluator inserts replaceText literally, so sequences like "$1" in it are not
        // treated as regex substitutions.
        replaced = regex.Replace(value, _ => replaceText);
        return !replaced.Equals(
            value,
            StringComparison.Ordinal);
    }

    private static bool Matches(
        string? value,
        string target,
        TextFindOptions options)
    {
        if (string.IsNullOrEmpty(value))
            return false;

        StringComparison comparison =
            options.MatchCase
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase;

        // Without WholeWord this is a plain ordinal substring test, and no regex is built.
        if (!options.WholeWord)
            return value.Contains(target, comparison);

        RegexOptions regexOptions = RegexOptions.CultureInvariant;
        if (!options.MatchCase)
            regexOptions |= RegexOptions.IgnoreCase;

        string pattern =
            StringTable.WordBoundaryStart() +
            Regex.Escape(target) +
            StringTable.WordBoundaryEnd();

        return Regex.IsMatch(
            value,
            pattern,
            regexOptions);
    }

    /// <summary>
    /// MText gets the replacement unchanged. Other text has every StringTable.Getdsymb() occurrence
    /// removed, then each literal "%%d" replaced ordinally with StringTable.Getd().
    /// </summary>
    private static string ReplacementFor(string replaceText, ScText text)
        => text is ScMText
            ? replaceText
            : replaceText
                .Replace(StringTable.Getdsymb(), string.Empty)
                .Replace("%%d", StringTable.Getd(), StringComparison.Ordinal);

    /// <summary>
    /// Used for display only. It swaps the GetdCode sequence case-insensitively for Getd, turns
    /// each CR and LF into a space, and trims, so "A\r\nB" becomes "A  B".
    /// </summary>
    private static string Normalize(string value)
    {
        return value
            .Replace(StringTable.GetdCode(), StringTable.Getd(), StringComparison.OrdinalIgnoreCase)
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();
    }

    /// <summary>
    /// Definition is the definition that directly holds Text, Transform is accumulated from the
    /// top-level reference, and LayerName is already resolved through inheritance.
    /// </summary>
    private sealed record BlockTextMatch(
        ScBlockDefinition Definition,
        ScText Text,
        AffineTransform Transform,
        string LayerName);

    /// <summary>
    /// Returns null if any edge is NaN or infinite or the rectangle is inverted; a zero-width or
    /// zero-height rectangle is kept.
    /// </summary>
    private static SKRect? TryGetFiniteBounds(SKRect bounds)
    {
        return !float.IsFinite(bounds.Left) ||
               !float.IsFinite(bounds.Top) ||
               !float.IsFinite(bounds.Right) ||
               !float.IsFinite(bounds.Bottom) ||
               bounds.Width < 0f ||
               bounds.Height < 0f
            ? null
            : bounds;
    }
}
