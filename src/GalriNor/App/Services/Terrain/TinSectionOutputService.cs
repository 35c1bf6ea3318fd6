/*
 * Removes, as one undoable step, drawing entities whose extended data marks them as unsupported
 * TIN section objects.
 */
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Terrain;

public sealed class TinSectionOutputService
{
    public int RemoveTinSectionEntities(CadDrawing drawing)
    {
        var polylines = drawing.Entities
            .Where(IsTinSectionEntity)
            .ToList();
        return drawing.RemoveEntitiesWithUndo(polylines, StringTable.bmm());
    }

    public static bool IsTinSectionEntity(ScEntity entity)
    {
        var application = entity.XData.ApplicationName;
        // Entities registered under any other application name are rejected before their items are
        // scanned; case is ignored.
        if (!application.Equals(StringTable.bmN(), StringComparison.OrdinalIgnoreCase)
            && !application.Equals(StringTable.bmn(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Any item whose string contains either marker matches, ignoring case; items with no
        // string value never match.
        return entity.XData.Items.Any(item => (item.StringValue?.Contains("断面未対応", StringComparison.OrdinalIgnoreCase) ?? false)
            || (item.StringValue?.Contains("UNSUPPORTED_SECTION_OBJECT", StringComparison.OrdinalIgnoreCase) ?? false));
    }
}
