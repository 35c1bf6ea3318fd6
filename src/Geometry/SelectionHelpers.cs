/*
 * Helpers shared by the selection commands. One applies filtered candidate entities to a caller's
 * working list and to the editor's selection, either removing or adding them. The other assembles
 * the status message shown after a selection.
 */
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Geometry;

public static class SelectionHelpers
{
    public static IReadOnlyList<ScEntity> SelectEntities(CadDrawing editor, List<ScEntity> updated, IEnumerable<ScEntity> candidateEntities, bool isSelectMode, Func<ScEntity, bool> filter = null)
    {
        // Keeps visible entities, then those passing the optional filter (a null filter keeps
        // all), then removes duplicates, so each entity is handled once.
        List<ScEntity> list = candidateEntities.Where((ScEntity o) => editor.IsEntityVisible(o)).Where((ScEntity entity) => filter?.Invoke(entity) ?? true)
            .Distinct().ToList();
        // When isSelectMode is true, the entities are removed from both the working list and the
        // editor selection. Otherwise they are added to both.
        if (isSelectMode)
        {
            // The set gives RemoveAll a hashed lookup instead of scanning the candidate list for
            // each element of updated.
            HashSet<ScEntity> toRemove = new HashSet<ScEntity>(list);
            updated.RemoveAll(toRemove.Contains);
            editor.Selection.RemoveFromSelection(editor.Entities, list);
            return list;
        }
        foreach (ScEntity item in list)
        {
            // Adding only missing entities keeps updated free of duplicates and preserves its
            // existing order.
            if (!updated.Contains(item))
            {
                updated.Add(item);
            }
        }
        editor.Selection.AddToSelection(editor.Entities, list);
        return list;
    }

    public static string BuildSelectionMessage(CadSelectionResultKind kind, int selectedCount, int candidateCount, bool isFence)
    {
        // isFence chooses which of two table strings appears before the candidate count.
        string text = (isFence ? StringTable.dfw() : StringTable.dfW());
        string message = kind switch
        {
            CadSelectionResultKind.Picked => StringTable.chh(), 
            CadSelectionResultKind.Window => StringTable.dfX(), 
            CadSelectionResultKind.Crossing => StringTable.BZV(), 
            CadSelectionResultKind.Fence => StringTable.dAN(), 
            CadSelectionResultKind.WindowPolygon => StringTable.dAn(), 
            CadSelectionResultKind.CrossingPolygon => StringTable.Xe(), 
            CadSelectionResultKind.All => StringTable.dfx(), 
            CadSelectionResultKind.Cancelled => StringTable.Wt(), 
            _ => StringTable.Vv(), 
        };
        // The message is built from the kind text, the selected count, the chosen string and the
        // candidate count, joined by table strings.
        return $"{message}{StringTable.dAO()}{selectedCount}{StringTable.dfY()}{text}{StringTable.iR()}{candidateCount}{StringTable.dfy()}";
    }
}
