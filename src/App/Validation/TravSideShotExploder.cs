/*
 * Replaces one matching block reference in a drawing with the entities it contains, then tidies
 * the drawing. ExplodeTravSideShot checks the reference by block name, records an undo action,
 * swaps the reference for its entities (zeroing text rotation on chosen layers), removes every
 * reference whose block name is in a cleanup set, and drops block definitions no longer reached
 * from any remaining reference. Each stage edits the drawing's shared entity and definition lists
 * in turn, and their counts come back in the result record.
 */
using GalriNor.App.CAD;

namespace App.Validation;

public static class TravSideShotExploder
{
    public const string TravSideShotBlockName = "TravSideShot";

    public static global::GalriNor.App.Services.Survey.ExplodeTravSideShotResult ExplodeTravSideShot(
        global::CadImport.CadDrawing database,
        global::GalriNor.App.CAD.Entities.ScBlockReference blockReference)
    {
        // A non-matching entity returns failure with all counts zero, and the drawing is left
        // unchanged.
        if (!IsTravSideShot(blockReference))
        {
            return new global::GalriNor.App.Services.Survey.ExplodeTravSideShotResult(
                false,
                Localization.StringTable.bwP(),
                0,
                0,
                0);
        }

        // Read from the reference while it is still in the drawing; the Count of this list is
        // reported as ExplodedEntityCount.
        IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> explodedEntities = blockReference.GetEntities();
        // Pushed before any removal or addition, so the undo action is recorded ahead of every
        // edit this method makes.
        database.PushUndo(new CadUndoCommands.EntitiesUndoAction(Localization.StringTable.bwp(), database.Entities, database.BlockDefinitions));
        database.RemoveEntity(blockReference);
        foreach (GalriNor.App.CAD.Entities.ScEntity item in explodedEntities)
        {
            // Only text on a layer in RotationResetLayers (matched ignoring case) is set to zero
            // rotation; all other entities keep their orientation.
            if (item is GalriNor.App.CAD.Entities.ScText textEntity &&
                RotationResetLayers.Contains(item.LayerName))
            {
                textEntity.SetRotationDegrees(0f);
            }

            database.AddEntityInternal(item);
        }

        // Cleanup runs after the exploded entities are added, so it also removes cleanup-named
        // references that came out of the block; the purge runs last, so definitions used only by
        // those removed references are dropped too.
        int removedCount = RemoveCleanupReferences(database);
        int purgedCount = PurgeUnusedBlockDefinitions(database);
        database.Selection.ResetSelection(database.Entities);
        database.MarkDirty();

        return new global::GalriNor.App.Services.Survey.ExplodeTravSideShotResult(
            true,
            Localization.StringTable.bwQ(),
            explodedEntities.Count,
            removedCount,
            purgedCount);
    }

    /// <summary>
    /// Non-block entities give false; block names are compared ignoring case.
    /// </summary>
    public static bool IsTravSideShot(GalriNor.App.CAD.Entities.ScEntity entity)
    {
        return entity is GalriNor.App.CAD.Entities.ScBlockReference blockReference &&
            blockReference.BlockName.Equals(Localization.StringTable.bPo(), StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsCleanupReference(GalriNor.App.CAD.Entities.ScEntity entity)
    {
        return entity is GalriNor.App.CAD.Entities.ScBlockReference blockReference &&
            CleanupBlockNames.Contains(blockReference.BlockName);
    }

    private static int RemoveCleanupReferences(global::CadImport.CadDrawing database)
    {
        // Matches are gathered with ToList before any removal, so the loop below does not
        // enumerate Entities while it changes.
        List<GalriNor.App.CAD.Entities.ScBlockReference> list = database.Entities.OfType<GalriNor.App.CAD.Entities.ScBlockReference>()
            .Where(e => CleanupBlockNames.Contains(e.BlockName))
            .ToList();

        foreach (GalriNor.App.CAD.Entities.ScBlockReference item in list)
        {
            database.RemoveEntity(item);
        }

        return list.Count;
    }

    private static int PurgeUnusedBlockDefinitions(global::CadImport.CadDrawing database)
    {
        HashSet<string> stringSet = new(StringComparer.OrdinalIgnoreCase);
        foreach (GalriNor.App.CAD.Entities.ScBlockReference item in database.Entities.OfType<GalriNor.App.CAD.Entities.ScBlockReference>())
        {
            CollectUsedBlockNames(item, stringSet);
        }

        List<GalriNor.App.CAD.Entities.ScBlockDefinition> list = database.BlockDefinitions
            .Where(definition => stringSet.Contains(definition.Name))
            .ToList();

        // Keeps definitions reached from a live reference. Example: 5 definitions, references
        // reach 3, so 2 are purged; with 0 the definition list is not replaced.
        int value = database.BlockDefinitions.Count - list.Count;
        if (value > 0)
        {
            database.SetBlockDefinitions(list);
        }

        return value;
    }

    private static void CollectUsedBlockNames(
        GalriNor.App.CAD.Entities.ScBlockReference reference,
        HashSet<string> usedBlocks)
    {
        // Add returns false for a name already seen, which stops repeat walks and ends recursion
        // on self-nesting blocks.
        if (!usedBlocks.Add(reference.BlockName))
        {
            return;
        }

        foreach (GalriNor.App.CAD.Entities.ScBlockReference childReference in reference.Definition.Entities.OfType<GalriNor.App.CAD.Entities.ScBlockReference>())
        {
            CollectUsedBlockNames(childReference, usedBlocks);
        }
    }

    /// <summary>
    /// Layer names, ignoring case, whose text is straightened after an explode.
    /// </summary>
    private static readonly HashSet<string> RotationResetLayers = new(StringComparer.OrdinalIgnoreCase)
    {
        Localization.StringTable.bPW(),
        Localization.StringTable.bbJ(),
        Localization.StringTable.bPw(),
        Localization.StringTable.BID()
    };

    /// <summary>
    /// Block names removed after an explode; it includes the name IsTravSideShot matches, so other
    /// references of that block go too.
    /// </summary>
    private static readonly HashSet<string> CleanupBlockNames = new(StringComparer.OrdinalIgnoreCase)
    {
        Localization.StringTable.bwq(),
        Localization.StringTable.bwR(),
        Localization.StringTable.bwr(),
        Localization.StringTable.bwS(),
        Localization.StringTable.bws(),
        Localization.StringTable.bwT(),
        Localization.StringTable.bPo(),
        Localization.StringTable.bwt(),
        Localization.StringTable.bwU(),
        Localization.StringTable.bwu(),
        Localization.StringTable.bwV(),
        Localization.StringTable.bwv(),
        Localization.StringTable.bwW(),
        Localization.StringTable.bww(),
        Localization.StringTable.bwX(),
        Localization.StringTable.bwx(),
        Localization.StringTable.bwY(),
        Localization.StringTable.bwy(),
        Localization.StringTable.bwZ(),
        Localization.StringTable.bwz(),
        Localization.StringTable.bXA(),
        Localization.StringTable.bXa()
    };
}
