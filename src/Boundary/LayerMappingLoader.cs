/*
 * Renames, merges and restyles the layers of a CadDrawing according to a text mapping file.
 * ApplyMapping resolves the file path (falling back to GetDefaultMappingPath), parses it into
 * LayerLink rows, records an undo checkpoint, then walks a snapshot of the drawing's layers. Each
 * layer is matched to a row, then renamed when its target name is free, or merged into the layer
 * that already holds the target, and given the row's color and linetype. Entity layer names are
 * rewritten across model-space entities and each block definition's entities via AllEntities.
 * Counts and per-layer messages come back in a NodJsonLayerMappingResult.
 */
using System.Globalization;
using Alignment;
using CadImport;
using Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace Boundary;

public sealed class LayerMappingLoader
{
    public const string DefaultFileName = "LayerMapping.txt";

    /// <summary>
    /// Layer that MergeSourceLayerIntoTarget refuses to merge from and never reports as unused.
    /// </summary>
    private const string DefPntLayerName = "Defpoints";

    private readonly SupportFileLocator _supportFileLocator;

    /// <summary>
    /// A null locator falls back to the shared instance.
    /// </summary>
    public LayerMappingLoader(SupportFileLocator? supportFileLocator = null)
    {
        _supportFileLocator = supportFileLocator ?? SupportFileLocator.Shared;
    }

    /// <summary>
    /// Search order is the user data folder, then the private support location, then any support
    /// location. If none has the file, the user path is returned anyway, so ApplyMapping then
    /// throws FileNotFoundException for it.
    /// </summary>
    public string GetDefaultMappingPath()
    {
        var userPath = _supportFileLocator.CreateUserDataPath(DefaultFileName);
        if (File.Exists(userPath))
        {
            return userPath;
        }

        if (_supportFileLocator.TryResolveKindFile(SupportFileKind.Private, DefaultFileName, out var privatePath))
        {
            return privatePath;
        }

        if (_supportFileLocator.TryResolveAny(DefaultFileName, out var anyPath))
        {
            return anyPath;
        }

        return userPath;
    }

    public NodJsonLayerMappingResult ApplyMapping(CadDrawing drawing, string? mappingFilePath = null)
    {
        ArgumentNullException.ThrowIfNull(drawing);

        // A blank argument, not only null, selects the default path.
        var resolvedMappingPath = string.IsNullOrWhiteSpace(mappingFilePath)
            ? GetDefaultMappingPath()
            : mappingFilePath;

        if (!File.Exists(resolvedMappingPath))
        {
            throw new FileNotFoundException("Layer mapping file was not found.", resolvedMappingPath);
        }

        var mappingRows = ParseMappingRows(resolvedMappingPath);
        // An empty row list returns zero counts and a single message, without recording an undo
        // checkpoint or touching the drawing.
        if (mappingRows.Count == 0)
        {
            return new NodJsonLayerMappingResult(
                resolvedMappingPath,
                0,
                0,
                0,
                new[] { "Mapping file did not contain any valid mapping lines." });
        }

        var messages = new List<string>();
        var renamed = 0;
        var merged = 0;
        var appliedStyles = 0;

        // Recorded once, before the first layer is changed.
        drawing.RecordNamedUndoCheckpoint("NodJsonLayerMigrateEntities");
        // ToList takes a snapshot, so renames and merges made inside the loop do not alter the
        // sequence being enumerated, and each original layer is visited once.
        foreach (var originalLayer in drawing.Layers.Layers.ToList())
        {
            var currentName = originalLayer.Name;
            // A layer can match either side of a row, and targetName is always the row's target,
            // so a layer that already carries the target name keeps it.
            var row = FindMappingRow(currentName, mappingRows, out var targetName);
            if (row == null || string.IsNullOrWhiteSpace(targetName))
            {
                messages.Add($"No mapping row for source layer '{currentName}'. Leaving unchanged.");
                continue;
            }

            var existing = drawing.Layers.TryFindByName(targetName);
            var isExactSame = string.Equals(currentName, targetName, StringComparison.Ordinal);

            // The lookup returned this very layer although the names are not ordinally equal, such
            // as a target differing only in letter case. The layer is renamed in place, and
            // entities whose layer name matches the old name, ignoring case, are repointed.
            // Execution then falls through to the style block below, so such a layer can count as
            // both renamed and styled.
            if (existing != null && ReferenceEquals(existing, originalLayer) && !isExactSame)
            {
                originalLayer.Name = targetName;
                foreach (var entity in AllEntities(drawing))
                {
                    if (entity.LayerName.Equals(currentName, StringComparison.OrdinalIgnoreCase))
                    {
                        entity.SetLayerName(targetName);
                    }
                }

                renamed++;
                drawing.MarkDirty();
                messages.Add($"Renamed layer '{currentName}' to '{targetName}'.");
            }

            // Reached for an exact name match or after the in-place rename above. Only the style
            // is applied, and the loop moves on.
            if (isExactSame || (existing != null && ReferenceEquals(existing, originalLayer)))
            {
                if (ApplyRowStyle(originalLayer, row, messages))
                {
                    appliedStyles++;
                    drawing.MarkDirty();
                }

                messages.Add($"Layer '{currentName}' already matches its mapping target.");
                continue;
            }

            // No layer holds the target name yet, so the drawing renames the source layer, which
            // is then looked up under its new name to receive the row's style. A failed rename
            // only adds a message.
            if (existing == null)
            {
                if (drawing.RenameLayer(currentName, targetName))
                {
                    var renamedLayer = drawing.Layers.TryFindByName(targetName);
                    if (renamedLayer != null && ApplyRowStyle(renamedLayer, row, messages))
                    {
                        appliedStyles++;
                        drawing.MarkDirty();
                    }

                    renamed++;
                    messages.Add($"Renamed layer '{currentName}' to '{targetName}'.");
                    continue;
                }

                messages.Add($"Could not rename source layer '{currentName}' to '{targetName}'.");
                continue;
            }

            // Another layer already holds the target name. Entities move to it and the row style
            // is applied to that layer, while the source layer stays in the drawing.
            if (MergeSourceLayerIntoTarget(drawing, currentName, existing.Name, messages))
            {
                merged++;
                if (ApplyRowStyle(existing, row, messages))
                {
                    appliedStyles++;
                    drawing.MarkDirty();
                }

                messages.Add($"Merged source layer '{currentName}' into target '{existing.Name}'.");
            }
            else
            {
                messages.Add(
                    $"Unable to merge '{currentName}' into '{existing.Name}'. Leaving source layer unchanged.");
            }
        }

        return new NodJsonLayerMappingResult(
            resolvedMappingPath,
            renamed,
            merged,
            appliedStyles,
            messages);
    }

    /// <summary>
    /// Each usable line has the form 'source = target | color | linetype', where color and linetype
    /// are optional and blank pieces become null. Blank lines, lines starting with # or ;, and
    /// lines whose '=' is first or last are skipped. Example: 'OLD = NEW | red | DASHED' yields
    /// source OLD, target NEW, color red, linetype DASHED, while 'OLD = |red' is dropped because
    /// its target is empty.
    /// </summary>
    private static IReadOnlyList<LayerLink> ParseMappingRows(string mappingPath)
    {
        var rows = new List<LayerLink>();
        foreach (var rawLine in File.ReadAllLines(mappingPath))
        {
            if (string.IsNullOrWhiteSpace(rawLine))
            {
                continue;
            }

            var line = rawLine.Trim();
            if (line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith(";", StringComparison.Ordinal))
            {
                continue;
            }

            // IndexOf finds the first '=', so any later '=' stays in the payload.
            var splitIndex = line.IndexOf('=');
            if (splitIndex <= 0 || splitIndex == line.Length - 1)
            {
                continue;
            }

            var source = line[..splitIndex].Trim();
            var payload = line[(splitIndex + 1)..].Trim();
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(payload))
            {
                continue;
            }

            var pieces = payload.Split('|');
            var target = pieces.Length > 0 ? pieces[0].Trim() : string.Empty;
            var requestedColor = pieces.Length > 1 ? NormalizeOptional(pieces[1]) : null;
            var requestedLinetype = pieces.Length > 2 ? NormalizeOptional(pieces[2]) : null;

            if (string.IsNullOrWhiteSpace(target))
            {
                continue;
            }

            // The constructor takes linetype before color, the reverse of their order in the file.
            rows.Add(new LayerLink(
                source,
                target,
                requestedLinetype,
                requestedColor));
        }

        return rows;
    }

    /// <summary>
    /// Rows are scanned in file order, and the first row whose target or source equals the name,
    /// ignoring case, wins. Within a row the target is tested before the source.
    /// </summary>
    private static LayerLink? FindMappingRow(
        string layerName,
        IReadOnlyList<LayerLink> rows,
        out string? targetName)
    {
        targetName = null;
        foreach (var row in rows)
        {
            if (row.Target.Equals(layerName, StringComparison.OrdinalIgnoreCase))
            {
                targetName = row.Target;
                return row;
            }

            if (row.Source.Equals(layerName, StringComparison.OrdinalIgnoreCase))
            {
                targetName = row.Target;
                return row;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns false without changes when the source and target names are equal ignoring case, when
    /// the source is Defpoints, or when either layer is missing. Otherwise it returns true even if
    /// no entity moved. The source layer is not removed here, only reported when it is not current,
    /// not Defpoints and unused by model-space entities.
    /// </summary>
    private static bool MergeSourceLayerIntoTarget(CadDrawing drawing, string sourceName, string targetName, List<string> messages)
    {
        if (sourceName.Equals(targetName, StringComparison.OrdinalIgnoreCase)
            || sourceName.Equals(DefPntLayerName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var sourceLayer = drawing.Layers.TryFindByName(sourceName);
        var targetLayer = drawing.Layers.TryFindByName(targetName);
        if (sourceLayer == null || targetLayer == null)
        {
            return false;
        }

        var movedCount = 0;
        foreach (var entity in AllEntities(drawing))
        {
            if (entity.LayerName.Equals(sourceName, StringComparison.OrdinalIgnoreCase))
            {
                // Entities take the target layer's stored name, so its exact casing is kept.
                entity.SetLayerName(targetLayer.Name);
                movedCount++;
            }
        }

        if (movedCount > 0)
        {
            drawing.MarkDirty();
        }

        if (!sourceLayer.IsCurrent
            && !sourceLayer.Name.Equals(DefPntLayerName, StringComparison.OrdinalIgnoreCase)
            && !drawing.Entities.Any(entity => entity.LayerName.Equals(sourceLayer.Name, StringComparison.OrdinalIgnoreCase)))
        {
            messages.Add(
                $"Source layer '{sourceLayer.Name}' is no longer in use after moving {movedCount} entities.");
        }

        return true;
    }

    /// <summary>
    /// Returns true only when the linetype or color actually changed; a linetype equal ignoring
    /// case is left as it is. An unrecognized color adds a message but does not block a linetype
    /// change.
    /// </summary>
    private static bool ApplyRowStyle(CadLayer layer, LayerLink row, List<string> messages)
    {
        var colorChanged = false;
        var linetypeChanged = false;

        if (!string.IsNullOrWhiteSpace(row.Linetype) && !layer.LineTypeName.Equals(row.Linetype, StringComparison.OrdinalIgnoreCase))
        {
            layer.LineTypeName = row.Linetype;
            linetypeChanged = true;
        }

        if (!string.IsNullOrWhiteSpace(row.Color))
        {
            if (TryNormalizeColorName(row.Color, out var normalizedColor))
            {
                if (!layer.ColorName.Equals(normalizedColor, StringComparison.OrdinalIgnoreCase))
                {
                    layer.ColorName = normalizedColor;
                    colorChanged = true;
                }
            }
            else
            {
                messages.Add($"Color value '{row.Color}' was not recognized for '{layer.Name}'.");
            }
        }

        return colorChanged || linetypeChanged;
    }

    /// <summary>
    /// Accepts a color name, ignoring case, with pairs such as grey/gray and white/black sharing
    /// one index, or an integer from 0 to 255, then converts the index through
    /// LayerStandards.ColorAciToName. Examples: ' Grey ' gives index 8, '42' gives 42, and '300' or
    /// '-1' fail and leave normalized empty.
    /// </summary>
    private static bool TryNormalizeColorName(string value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalizedInput = value.Trim();
        var canonicalLower = normalizedInput.ToLowerInvariant();

        var basisIndex = canonicalLower switch
        {
            "red" => 1,
            "yellow" => 2,
            "green" => 3,
            "cyan" => 4,
            "blue" => 5,
            "magenta" => 6,
            "white" or "black" => 7,
            "gray" or "grey" => 8,
            "lightgrey" or "lightgray" or "light grey" or "light gray" => 9,
            _ => -1
        };

        // Numbers are tried only when no name matched; out-of-range numbers leave basisIndex at
        // -1.
        if (basisIndex < 0 && int.TryParse(normalizedInput, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numericIndex))
        {
            if (numericIndex is >= 0 and <= 255)
            {
                basisIndex = numericIndex;
            }
        }

        if (basisIndex < 0)
        {
            return false;
        }

        normalized = LayerStandards.ColorAciToName(basisIndex);
        return true;
    }

    private static string? NormalizeOptional(string value)
    {
        var trimmed = value.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    /// <summary>
    /// Lazy sequence that yields model-space entities first, then the entities of each block
    /// definition in turn.
    /// </summary>
    private static IEnumerable<ScEntity> AllEntities(CadDrawing drawing)
    {
        foreach (var entity in drawing.Entities)
        {
            yield return entity;
        }

        foreach (var blockDefinition in drawing.BlockDefinitions)
        {
            foreach (var entity in blockDefinition.Entities)
            {
                yield return entity;
            }
        }
    }
}
