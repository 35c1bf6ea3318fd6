/*
 * Removes duplicate setout-corner circles from a drawing. Circles on the "Land Directions Text"
 * layer are keyed by a name and an integer id read from their extended data. Each later circle
 * whose key was already seen is removed, and all of them go in one undoable step. Circles with no
 * name or no positive id are never removed and are not counted as distinct. The total, distinct
 * and removed counts are returned for a summary.
 */
using CadImport;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace App.LotAdjustment;

public sealed class SetoutCornerCleaner
{
    public SetoutCornerCleanupResult Cleanup(CadDrawing document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var setoutCorners = document.Entities
            .OfType<ScCircle>()
            .Where(x => x.LayerName.Equals("Land Directions Text", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The first circle seen with a key is kept, so the entity enumeration order decides which
        // of the twins survives.
        var distinctCorners = new HashSet<(string Name, int Id)>();
        var removableEntities = new List<ScEntity>();

        foreach (var circle in setoutCorners)
        {
            var (name, id) = ExtractSetoutCornerIdentity(circle);
            if (name.Length == 0 || id <= 0)
            {
                continue;
            }

            if (!distinctCorners.Add((name, id)))
            {
                removableEntities.Add(circle);
            }
        }

        var removedTwins = 0;
        if (removableEntities.Count > 0)
        {
            // This is called only when there is something to remove, and the count reported is
            // whatever the removal returns.
            removedTwins = document.RemoveEntitiesWithUndo(removableEntities, "Cleanup Setout Corners");
        }

        return new SetoutCornerCleanupResult(setoutCorners.Count, distinctCorners.Count, removedTwins);
    }

    private static (string Name, int Id) ExtractSetoutCornerIdentity(ScCircle circle)
    {
        // The name is normalized so that " a1 " and "A1" form the same key. A circle with no 1070
        // or 1071 item gets an id of 0, so the positive-id check excludes it.
        var nameValue = circle.XData.Items
            .FirstOrDefault(x => x.Code == 1000)?
            .StringValue?
            .Trim()
            .ToUpperInvariant()
            ?? string.Empty;
        var idValue = circle.XData.Items
            .FirstOrDefault(x => x.Code is 1070 or 1071)?
            .IntegerValue ?? 0;

        return (nameValue, idValue);
    }
}
