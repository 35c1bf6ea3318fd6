/*
 * Post-processes a converted drawing in place. It moves entities from fixed source layers onto
 * target layers, rewrites polyline XData into a fixed four-item layout and forces listed layers to
 * target colours. When block conversion is requested, it also turns station blocks and a
 * pipe-separated companion file beside the source drawing into station circles, labels and a
 * traverse polyline. MigrateDrawing runs these passes in that order, folds each pass's
 * MigrationStats into one total, then copies title-block attribute values into the sidecar data
 * and builds a summary message. Layers are created or corrected through EnsureLayer before
 * entities are moved onto them, and a station already present by number or position is not added
 * again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CadImport;
using Localization;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;

namespace Boundary {
  /// <summary>Post-processing for NMAX drawings converted into SeltaNo NOD.</summary>
  public sealed class NMaxMigrator {
    private const string CustomDataAppName = "SeltaNoCustomData";
    private const string TraverseLineName = "TraverseLine";
    private const string TraverseLineTag = "Traverse_Line";
    private const string TraverseStationName = "TraverseSta";
    private const string NMaxTraverseStationLayer = "NMax_Trav_Sta";
    private const string NMaxTraverseStationName = "NMax Traverse Station";
    private const string TraverseStationTag = "TRV-STA";
    private const string BacksightName = "Backsight";
    private const string SetoutCornerName = "SetoutCorner";
    /// <summary>
    /// Largest distance, in drawing units, at which two points count as the same; used for station
    /// positions and for every vertex pair compared in AreSamePath.
    /// </summary>
    private const float MatchTolerance = 0.05f;

    /// <summary>
    /// Maps layer name to required colour name; keys ignore case, so entity layer names match
    /// whatever their case. NormalizeLayerColors uses it both to correct the layer table and to
    /// choose which entities get their colour reset.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LayerColorTargets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
      [StringTable.hT()] = StringTable.bHV(),
      [StringTable.Wz()] = StringTable.bhG(),
      [StringTable.bbI()] = StringTable.bhF(),
      [StringTable.bnZ()] = StringTable.bHV(),
      [StringTable.jF()] = LayerStandards.ConstructionLayer.ColorName,
      [StringTable.jG()] = LayerStandards.ParcelBoundaryLayer.ColorName,
      [StringTable.jq()] = LayerStandards.TieLineLayer.ColorName,
      [StringTable.jI()] = StringTable.bHV(),
      [StringTable.jJ()] = StringTable.bhG(),
      [StringTable.jH()] = StringTable.bhH(),
      [StringTable.CKV()] = StringTable.bhe(),
      [StringTable.CgJ()] = StringTable.bhe(),
      [StringTable.CgK()] = StringTable.bhe(),
      [StringTable.Cgj()] = StringTable.bhF(),
      [StringTable.CKv()] = StringTable.bHV(),
      [StringTable.CKW()] = StringTable.bHV(),
      [StringTable.CKw()] = StringTable.bHV(),
      [StringTable.bbJ()] = StringTable.bhe(),
      [StringTable.bPw()] = StringTable.bhe(),
      [StringTable.BID()] = StringTable.bhg(),
      [StringTable.bxj()] = StringTable.bhe()
    };

    /// <summary>Runs every available NMAX proxy normalization pass.</summary>
    public NMaxMigrationResult MigrateDrawing(CadDrawing drawing, CadNodSidecarData sidecarData, NMaxConversionType conversionType, bool convertBlocksToNod, string? sourceDrawingPath) {
      // A None conversion type fails before anything in the drawing or sidecar is changed.
      if (conversionType == NMaxConversionType.None) return NMaxMigrationResult.Failure(StringTable.CJv());

      // Consolidation-subdivision drawings use the three-way polyline mapping, which includes the
      // tie line layer. Every other type uses the proxy mapping, which also moves text and lines.
      var stats = conversionType switch {
        NMaxConversionType.ConsolidationSubdivision
          => NormalizePolylineLayers(drawing),
        _ => NormalizeProxyConventions(drawing)
      };
      // Colours are normalised after the layer passes, so entities just moved onto a listed layer
      // also have their colour reset.
      stats.Merge(NormalizeLayerColors(drawing));
      // Station blocks are converted before the companion import. Both skip a station whose number
      // or position already has a circle, so a station found in both sources is drawn once.
      if (convertBlocksToNod) stats.Merge(ConvertStationBlocksToNod(drawing, sidecarData));

      // This returns a successful empty result when block conversion is off. That way only a real
      // failure (no directory, no file or no stations) adds a message below.
      var companionResult = ImportCompanionFiles(drawing, sidecarData, sourceDrawingPath, convertBlocksToNod);
      stats.Merge(companionResult.Stats);

      var titleBlockResult = ConvertTitleBlockToNod(drawing, sidecarData);
      // Assigned rather than merged, because this is the only pass here that saves title-block
      // values.
      stats.TitleBlockValuesSaved = titleBlockResult.SavedCount;
      stats.Messages.Add(titleBlockResult.Message);
      if (!companionResult.Success && !string.IsNullOrWhiteSpace(companionResult.Message)) {
        stats.Messages.Add(companionResult.Message);
      }

      // The summary reports converted entities, XData updates, stations created, traverse lines
      // converted and title-block values saved, in that order; the layer and entity colour counts
      // stay in stats but are not shown.
      var message = StringTable.CJW() +
                    $"{StringTable.CJw()}{stats.ConvertedEntities}{StringTable.CJX()}{stats.XDataUpdated}{StringTable.iR()}" +
                    $"{StringTable.CJx()}{stats.TraverseStationsCreated}{StringTable.CJY()}{stats.TraverseLinesConverted}{StringTable.iR()}" +
                    $"{StringTable.CJy()}{stats.TitleBlockValuesSaved}{StringTable.aRH()}";

      return new NMaxMigrationResult(true, message, stats);
    }

    /// <summary>Normalizes legacy proxy layer names to the SeltaNo framework layer names.</summary>
    public MigrationStats ApplyLayerStyles(CadDrawing drawing) {
      var stats = new MigrationStats();
      // Both target layers are created or corrected before any entity is moved onto them.
      EnsureLayer(drawing, StringTable.bbI(), StringTable.bhF(), StringTable.bHv());
      EnsureLayer(drawing, StringTable.bnZ(), StringTable.bHV(), StringTable.bhJ());

      // Only entities on one fixed source layer are moved: text goes to the text target layer,
      // lines and polylines to the line target layer with its line type. Other entity types on
      // that layer stay where they are, and polyline XData is not touched in this method.
      foreach (var entity in drawing.Entities) {
        if (entity.LayerName.Equals(StringTable.CJZ(), StringComparison.OrdinalIgnoreCase)) {
          switch (entity) {
            case ScText:
              entity.SetProperties(StringTable.bbI(), StringTable.bHx(), entity.LineTypeName, entity.LineWeight);
              stats.ConvertedEntities++;
              break;
            case ScLine or ScPolyline:
              entity.SetProperties(StringTable.bnZ(), StringTable.bHx(), StringTable.bhJ(), entity.LineWeight);
              stats.ConvertedEntities++;
              break;
          }
        }
      }

      stats.Merge(NormalizeLayerColors(drawing));

      return stats;
    }

    /// <summary>
    /// Proxy pass used for every conversion type except consolidation subdivision. It renames
    /// polylines from two source layers, rewrites XData on every polyline, and moves text and line
    /// work from two further source layers.
    /// </summary>
    private static MigrationStats NormalizeProxyConventions(CadDrawing drawing) {
      var stats = new MigrationStats();
      EnsureLayer(drawing, StringTable.jF(), LayerStandards.ConstructionLayer.ColorName, StringTable.bHv());
      EnsureLayer(drawing, StringTable.jG(), LayerStandards.ParcelBoundaryLayer.ColorName, StringTable.bHv());
      EnsureLayer(drawing, StringTable.bbI(), StringTable.bhF(), StringTable.bHv());
      EnsureLayer(drawing, StringTable.bnZ(), StringTable.bHV(), StringTable.bhJ());

      foreach (var entity in drawing.Entities) {
        if (entity is ScPolyline polyline) {
          var layerName = polyline.LayerName.Equals(StringTable.CJz(), StringComparison.OrdinalIgnoreCase) ? StringTable.jF()
            : polyline.LayerName.Equals(StringTable.Cjb(), StringComparison.OrdinalIgnoreCase) ? StringTable.jG()
            : polyline.LayerName;
          // Only a polyline whose layer actually changed is counted as converted; its colour is
          // reset to the shared entity colour value at the same time.
          if (!layerName.Equals(polyline.LayerName, StringComparison.OrdinalIgnoreCase)) {
            polyline.SetProperties(layerName, StringTable.bHx(), polyline.LineTypeName, polyline.LineWeight);
            stats.ConvertedEntities++;
          }

          // XData is rewritten for every polyline, renamed or not, so XDataUpdated ends up equal
          // to the number of polylines.
          RewritePolylineXData(polyline);
          stats.XDataUpdated++;
        }

        if (entity is ScText && entity.LayerName.Equals(StringTable.Cja(), StringComparison.OrdinalIgnoreCase)) {
          entity.SetProperties(StringTable.bbI(), StringTable.bHx(), entity.LineTypeName, entity.LineWeight);
          stats.ConvertedEntities++;
        }

        // This test sees the layer after any rename above, so a polyline already moved onto a
        // target layer is not moved a second time.
        if (entity is ScLine or ScPolyline && entity.LayerName.Equals(StringTable.CjB(), StringComparison.OrdinalIgnoreCase)) {
          entity.SetProperties(StringTable.bnZ(), StringTable.bHx(), StringTable.bhJ(), entity.LineWeight);
          stats.ConvertedEntities++;
        }
      }

      return stats;
    }

    /// <summary>
    /// Consolidation-subdivision pass: the same polyline handling as the proxy pass, plus a third
    /// source layer mapped to the tie line layer. Text and lines are left alone.
    /// </summary>
    private static MigrationStats NormalizePolylineLayers(CadDrawing drawing) {
      var stats = new MigrationStats();
      EnsureLayer(drawing, StringTable.jF(), LayerStandards.ConstructionLayer.ColorName, StringTable.bHv());
      EnsureLayer(drawing, StringTable.jG(), LayerStandards.ParcelBoundaryLayer.ColorName, StringTable.bHv());
      EnsureLayer(drawing, StringTable.jq(), LayerStandards.TieLineLayer.ColorName, StringTable.bHv());

      foreach (var polyline in drawing.Entities.OfType<ScPolyline>()) {
        var layerName = polyline.LayerName.Equals(StringTable.CJz(), StringComparison.OrdinalIgnoreCase) ? StringTable.jF()
          : polyline.LayerName.Equals(StringTable.Cjb(), StringComparison.OrdinalIgnoreCase) ? StringTable.jG()
          : polyline.LayerName.Equals(StringTable.CjA(), StringComparison.OrdinalIgnoreCase) ? StringTable.jq()
          : polyline.LayerName;
        if (!layerName.Equals(polyline.LayerName, StringComparison.OrdinalIgnoreCase)) {
          polyline.SetProperties(layerName, StringTable.bHx(), polyline.LineTypeName, polyline.LineWeight);
          stats.ConvertedEntities++;
        }

        RewritePolylineXData(polyline);
        stats.XDataUpdated++;
      }

      return stats;
    }

    /// <summary>
    /// Replaces the polyline's XData with four items: the field index taken from the text's last
    /// character, a constant 1, the field text and the station text. Example: values read as
    /// ("12B", "7") give [2, 1, "12B", "7"].
    /// </summary>
    private static void RewritePolylineXData(ScPolyline polyline) {
      var (fieldText, traverseStation) = ReadLegacyFieldValues(polyline.XData);
      polyline.SetXData(new CadXData {
        ApplicationName = StringTable.bLc(),
        Items = [CadXDataItem.FromLongInteger(GetFieldIndex(fieldText)), CadXDataItem.FromLongInteger(1), CadXDataItem.FromString(fieldText), CadXDataItem.FromString(traverseStation)]
      });
    }

    /// <summary>
    /// Reads only non-blank string items (group code 1000), trimmed. The first value that splits on
    /// '*' into exactly two parts wins, e.g. "12B * 7" gives ("12B", "7"), while "1*2*3" is passed
    /// over. Otherwise the first two values are used, or the first alone with an empty station, or
    /// two empty strings. A fixed marker string is removed from the text part, ignoring case, but
    /// never from the station part.
    /// </summary>
    private static (string text, string TraverseStation) ReadLegacyFieldValues(CadXData xData) {
      var values = xData.Items.Where(item => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
        .Select(item => item.StringValue!.Trim()).ToList();

      foreach (var text in values) {
        var split = text.Split('*');
        if (split.Length == 2)
          return (split[0].Replace(StringTable.bSQ(), string.Empty, StringComparison.OrdinalIgnoreCase).Trim(),
            split[1].Trim());
      }

      return values.Count >= 2
        ? (values[0].Replace(StringTable.bSQ(), string.Empty, StringComparison.OrdinalIgnoreCase).Trim(), values[1])
        : (values.Count == 1
          ? values[0].Replace(StringTable.bSQ(), string.Empty, StringComparison.OrdinalIgnoreCase).Trim()
          : string.Empty, string.Empty);
    }

    /// <summary>
    /// Works in two passes. First, each listed layer present in the drawing gets its target colour
    /// if it differs, keeping line type and weight. Second, every entity on a listed layer whose
    /// colour isn't already the shared entity colour value is reset to it. Both counts include only
    /// actual changes.
    /// </summary>
    private static MigrationStats NormalizeLayerColors(CadDrawing drawing) {
      var stats = new MigrationStats();
      foreach (var target in LayerColorTargets) {
        var layer = drawing.Layers.A(target.Key);
        if (layer != null && !layer.ColorName.Equals(target.Value, StringComparison.OrdinalIgnoreCase)) {
          drawing.UpdateLayerProperties(layer, target.Value, layer.LineTypeName, layer.LineWeight);
          stats.LayersNormalized++;
        }
      }

      foreach (var entity in drawing.Entities) {
        if (!LayerColorTargets.ContainsKey(entity.LayerName) ||
            entity.ColorName.Equals(StringTable.bHx(), StringComparison.OrdinalIgnoreCase)) continue;
        entity.SetProperties(entity.LayerName, StringTable.bHx(), entity.LineTypeName, entity.LineWeight);
        stats.EntitiesNormalized++;
      }

      return stats;
    }

    /// <summary>
    /// Turns station blocks into station circles and labels, then moves polylines from one fixed
    /// source layer onto the traverse line layer. Both target layers are ensured first, so moved
    /// and new entities land on existing layers.
    /// </summary>
    private static MigrationStats ConvertStationBlocksToNod(CadDrawing drawing, CadNodSidecarData sidecarData) {
      var stats = new MigrationStats();
      EnsureLayer(drawing, StringTable.bbJ(), StringTable.bhe(), StringTable.bHv());
      EnsureLayer(drawing, StringTable.bPw(), StringTable.bhe(), StringTable.bhJ());

      // Iterating a snapshot lets station graphics be added to the drawing without enumerating the
      // collection that is being changed.
      foreach (var block in drawing.Entities.OfType<ScBlockReference>().ToList()) {
        if (!IsStationBlockName(block.BlockName)) continue;
        var traverseStationNumber = GetBlockStationNumber(block);
        // A block whose number can't be read (0), or that duplicates an existing station by number
        // or position, is skipped.
        if (traverseStationNumber <= 0 || HasTraverseStationAt(drawing, block.InsertionPoint, traverseStationNumber)) continue;
        AddTraverseStationGraphics(drawing, block.InsertionPoint, traverseStationNumber, GetStationCircleRadius(sidecarData, StringTable.bTj(), 2f));
        stats.TraverseStationsCreated++;
      }

      // Taken after the loop above, so stations just created are counted; with no positive station
      // number it is 1.
      var lowestStation = GetLowestStationNumber(drawing);
      foreach (var polyline in drawing.Entities.OfType<ScPolyline>().Where(candidate => candidate.LayerName.Equals(StringTable.ccr(), StringComparison.OrdinalIgnoreCase)).ToList()) {
        // Skipped when a traverse polyline with the same vertices in the same order already
        // exists.
        if (HasTraverseLine(drawing, polyline)) continue;
        polyline.SetProperties(StringTable.bPw(), StringTable.bHx(), StringTable.bhJ(), polyline.LineWeight);
        // The XData is [1, lowest station number], the same layout that ImportCompanionFiles
        // writes.
        polyline.SetXData(new CadXData {
          ApplicationName = StringTable.bLc(),
          Items = [
            CadXDataItem.FromLongInteger(1),
            CadXDataItem.FromLongInteger(lowestStation <= 0 ? 1 : lowestStation)
          ]
        });
        stats.TraverseLinesConverted++;
      }

      return stats;
    }

    /// <summary>
    /// Looks for a companion station file next to the source drawing and adds its stations, plus
    /// one traverse polyline through them.
    /// </summary>
    private static NMaxCompanionImportResult ImportCompanionFiles(CadDrawing drawing, CadNodSidecarData sidecarData,
      string? sourceDrawingPath, bool convertBlocksToNod) {
      if (!convertBlocksToNod) return new NMaxCompanionImportResult(true, string.Empty, new MigrationStats());

      var directory = TryGetDirectory(sourceDrawingPath);
      if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        return new NMaxCompanionImportResult(false, StringTable.CjC(), new MigrationStats());

      var sourceName = string.IsNullOrWhiteSpace(sourceDrawingPath)
        ? string.Empty
        : Path.GetFileNameWithoutExtension(sourceDrawingPath);
      // Preferred names are the source file name plus two fixed suffixes, tried in order. When the
      // source has no name, only the wildcard patterns are searched.
      var filePath = FindCompanionFile(directory, string.IsNullOrWhiteSpace(sourceName) ? [] : [
        sourceName + StringTable.Cjc(), sourceName + StringTable.CjD()
      ], [StringTable.Cjd(), StringTable.CjE()]);
      if (string.IsNullOrWhiteSpace(filePath)) return new NMaxCompanionImportResult(false, StringTable.Cje(), new MigrationStats());

      var stations = ReadCompanionStations(filePath);
      if (stations.Count == 0) return new NMaxCompanionImportResult(false, StringTable.CjF(), new MigrationStats());

      var stats = new MigrationStats();
      // Stations are drawn in ascending number order, but the polyline below takes its vertices in
      // the file's line order.
      foreach (var station in stations.OrderBy(candidate => candidate.TraverseNumber)) {
        if (HasTraverseStationAt(drawing, station.Position, station.TraverseNumber)) continue;
        AddTraverseStationGraphics(drawing, station.Position, station.TraverseNumber, GetStationCircleRadius(sidecarData, StringTable.bTj(), 2f));
        stats.TraverseStationsCreated++;
      }

      // A single station makes no line. With two or more, the polyline is built unless one with
      // the same vertices already exists.
      if (stations.Count > 1 && !HasTraverseLine(drawing, stations.Select(station => station.Position).ToList())) {
        EnsureLayer(drawing, StringTable.bPw(), StringTable.bhe(), StringTable.bhJ());
        var traverseLine = new ScPolyline(stations.Select(station => station.Position), StringTable.bPw(), StringTable.bHx(),
          StringTable.bhJ(), 0f, false, 0f, null, null);
        // The second XData item is the smallest station number in the file, e.g. stations 4, 2 and
        // 7 give [1, 2].
        traverseLine.SetXData(new CadXData {
          ApplicationName = StringTable.bLc(),
          Items = [CadXDataItem.FromLongInteger(1), CadXDataItem.FromLongInteger(stations.Min(station => station.TraverseNumber))]
        });
        drawing.AddEntityInternal(traverseLine);
        stats.TraverseLinesConverted++;
      }

      // The success message names only the file, not its directory.
      return new NMaxCompanionImportResult(true,
        StringTable.Cjf() + Path.GetFileName(filePath) + StringTable.aRH(),
        stats);
    }

    /// <summary>
    /// Adds a circle whose only XData item is the station number, plus a label. Both go on the
    /// station layer, which is ensured here so this method works on its own.
    /// </summary>
    private static void AddTraverseStationGraphics(CadDrawing drawing, ScPoint position, int stationNumber, float radius) {
      EnsureLayer(drawing, StringTable.bbJ(), StringTable.bhe(), StringTable.bHv());
      // The radius is floored at 0.001, so a zero or negative setting still yields a drawable
      // circle.
      var circle = new ScCircle(position, MathF.Max(radius, 0.001f), StringTable.bbJ(), StringTable.bHx(), StringTable.bHv(), 0f);
      circle.SetXData(new CadXData {
        ApplicationName = StringTable.bLc(), Items = [CadXDataItem.FromLongInteger(stationNumber)]
      });
      drawing.AddEntityInternal(circle);

      // Text height is the circle diameter, and the label sits that far up and to the right of the
      // centre. Radius 1 gives height 2 and a label at (x+2, y+2).
      var textHeight = MathF.Max(radius * 2f, 0.001f);
      var label = new ScDText(new ScPoint(position.X + textHeight, position.Y + textHeight, 0f), $"{StringTable.Cct()}{stationNumber}", textHeight, StringTable.bbJ(),
        StringTable.bHx(), StringTable.bHv(), 0f, null);
      drawing.AddEntityInternal(label);
    }

    /// <summary>
    /// True when any circle on the station layer has the same number (its first integer XData item)
    /// or lies within MatchTolerance of the position; either match is enough.
    /// </summary>
    private static bool HasTraverseStationAt(CadDrawing drawing, ScPoint position, int stationNumber) => drawing.Entities.OfType<ScCircle>().Where(circle => circle.LayerName.Equals(StringTable.bbJ(), StringComparison.OrdinalIgnoreCase)).Any(circle => GetStationNumber(circle) == stationNumber || ScPoint.Distance(circle.Center, position) <= MatchTolerance);

    private static bool HasTraverseLine(CadDrawing drawing, ScPolyline polyline) => HasTraverseLine(drawing, polyline.Vertices);

    /// <summary>
    /// Compares only against polylines already on the traverse line layer.
    /// </summary>
    private static bool HasTraverseLine(CadDrawing drawing, IReadOnlyList<ScPoint> vertices) => drawing.Entities.OfType<ScPolyline>().Where(polyline => polyline.LayerName.Equals(StringTable.bPw(), StringComparison.OrdinalIgnoreCase)).Any(polyline => AreSamePath(polyline.Vertices, vertices));

    /// <summary>
    /// Paths match only when they have equal vertex counts and every vertex is within tolerance at
    /// the same index, so a reversed path counts as different.
    /// </summary>
    private static bool AreSamePath(IReadOnlyList<ScPoint> first, IReadOnlyList<ScPoint> second) {
      if (first.Count != second.Count) return false;
      for (var i = 0; i < first.Count; i++)
        if (ScPoint.Distance(first[i], second[i]) > MatchTolerance)
          return false;

      return true;
    }

    /// <summary>
    /// Considers only positive numbers on station-layer circles and uses int.MaxValue as a
    /// not-found marker. Circles numbered 3 and 5 give 3; no numbered circles give 1.
    /// </summary>
    private static int GetLowestStationNumber(CadDrawing drawing) {
      var lowest = int.MaxValue;
      foreach (var circle in drawing.Entities.OfType<ScCircle>().Where(candidate => candidate.LayerName.Equals(StringTable.bbJ(), StringComparison.OrdinalIgnoreCase))) {
        var stationNumber = GetStationNumber(circle);
        if (stationNumber > 0 && stationNumber < lowest) lowest = stationNumber;
      }

      return lowest == int.MaxValue ? 1 : lowest;
    }

    /// <summary>
    /// Returns the first XData item that has an integer value, or 0 when none does; for station
    /// circles made here, that item is the station number.
    /// </summary>
    private static int GetStationNumber(ScEntity entity) {
      foreach (var item in entity.XData.Items) {
        var integerValue = item.IntegerValue;
        if (!integerValue.HasValue) continue;
        return integerValue.GetValueOrDefault();
      }

      return 0;
    }

    /// <summary>
    /// Matches any of three fixed block names, ignoring case.
    /// </summary>
    private static bool IsStationBlockName(string blockName) => blockName.Equals(StringTable.CjG(), StringComparison.OrdinalIgnoreCase) || blockName.Equals(StringTable.Cjg(), StringComparison.OrdinalIgnoreCase) ||
                                                                blockName.Equals(StringTable.CjH(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the value of the attribute with one fixed tag, or empty text when it is absent. The
    /// regex's first group is tried first. Failing that, the label prefix used on station labels is
    /// removed, and the whole remainder must parse as an invariant integer. 0 means no number,
    /// which callers skip.
    /// </summary>
    private static int GetBlockStationNumber(ScBlockReference block) {
      var text = block.Attributes.FirstOrDefault(attribute => attribute.Tag.Equals(StringTable.LookupString24143(), StringComparison.OrdinalIgnoreCase))?.Value ?? string.Empty;
      var match = Regex.Match(text, StringTable.Cjh(), RegexOptions.IgnoreCase);
      if (match.Success &&
          int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture,
            out var num)) return num;

      if (!int.TryParse(
            text.Replace(StringTable.Cct(), string.Empty, StringComparison.OrdinalIgnoreCase).Trim(),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var num2)) return 0;
      return num2;
    }

    /// <summary>
    /// Picks the title block instance with the most non-blank attribute values; OrderByDescending
    /// is stable, so a tie goes to the first instance in entity order.
    /// </summary>
    private static NMaxBlockToNodResult ConvertTitleBlockToNod(CadDrawing drawing, CadNodSidecarData sidecarData) {
      var titleBlock = drawing.Entities.OfType<ScBlockReference>()
        .Where(block => block.BlockName.Equals(StringTable.LookupString24144(), StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(block => block.Attributes.Count(attribute => !string.IsNullOrWhiteSpace(attribute.Value)))
        .FirstOrDefault();
      if (titleBlock == null)
        return new NMaxBlockToNodResult(false, 0, StringTable.CjI());

      // Tags are trimmed and compared ignoring case. When two attributes have trimmed tags that
      // differ only in case, the first one's value is kept.
      var fields = BuildTitleBlockFields(
        titleBlock.Attributes.Where(attribute => !string.IsNullOrWhiteSpace(attribute.Tag))
          .GroupBy(attribute => attribute.Tag.Trim(), StringComparer.OrdinalIgnoreCase)
          .ToDictionary(group => group.Key, group => group.First().Value?.Trim() ?? string.Empty, StringComparer.OrdinalIgnoreCase));

      // The sidecar dictionary is created on first use. Non-blank values overwrite existing keys,
      // and blank fields leave existing entries untouched.
      var titleValues = GetDictionary(sidecarData, StringTable.boq());
      var captured = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
      // Counts each non-blank field written, so a key that appears in two fields is counted twice.
      var savedCount = 0;
      foreach (var field in fields) {
        if (string.IsNullOrWhiteSpace(field.Value)) continue;
        titleValues[field.Key] = field.Value;
        captured[field.Key] = field.Value;
        savedCount++;
      }

      // The record under a fixed SeltaNoData key is replaced on each run. It holds the block name,
      // the handle, a UTC timestamp in invariant format, the saved count and the captured values.
      sidecarData.ApplicationName = StringTable.ZU();
      sidecarData.SeltaNoData[StringTable.Cji()] = new Dictionary<string, object?> {
        [StringTable.CjJ()] = titleBlock.BlockName,
        [StringTable.Cjj()] = titleBlock.Handle,
        [StringTable.CjK()] = DateTimeOffset.UtcNow.ToString(CultureInfo.InvariantCulture),
        [StringTable.Cjk()] = savedCount,
        [StringTable.bSx()] = captured
      };

      return new NMaxBlockToNodResult(true, savedCount, $"{StringTable.bZc()}{savedCount}{StringTable.CjL()}");
    }

    /// <summary>
    /// Maps trimmed attribute values to output keys. Some keys fall back across several tags
    /// through FirstNonEmpty, and one value can be written under several keys, such as the address
    /// twice and the reference four times. Blank values are still added here and are dropped by
    /// ConvertTitleBlockToNod. The last AddField argument records the source tag.
    /// </summary>
    private static List<MigrationField> BuildTitleBlockFields(Dictionary<string, string> values) {
      var fields = new List<MigrationField>();

      var address = CombineAddress(values);
      var companyName = GetValue(values, StringTable.Cjl());
      var projectName = FirstNonEmpty(GetValue(values, StringTable.CjM()), GetValue(values, StringTable.Cjm()));
      var siteAddress = FirstNonEmpty(GetValue(values, StringTable.CjN()), address);
      var reference = FirstNonEmpty(GetValue(values, StringTable.Cjn()), GetValue(values, StringTable.CjO()), GetValue(values, StringTable.Cjo()), GetValue(values, StringTable.CjP()));
      var first = GetValue(values, StringTable.bXr());
      var second = GetValue(values, StringTable.Cjp());
      var third = GetValue(values, StringTable.bXS());
      var fourth = GetValue(values, StringTable.bXy());
      // Set only when its tag has a value, and then given a fixed prefix, so a blank tag never
      // yields a bare prefix.
      var prefixed = string.IsNullOrWhiteSpace(GetValue(values, StringTable.CjQ()))
        ? string.Empty
        : StringTable.Cjq() + GetValue(values, StringTable.CjQ());
      AddField(fields, StringTable.vt(), companyName, StringTable.Cjl());
      AddField(fields, StringTable.vu(), address, StringTable.CjR());
      AddField(fields, StringTable.Cjr(), address, StringTable.CjR());
      AddField(fields, StringTable.CjS(), projectName, StringTable.Cjs());
      // Uses its own tag first; otherwise it uses the company name, prefixed and joined with the
      // combined address.
      AddField(fields, StringTable.bph(),
        FirstNonEmpty(GetValue(values, StringTable.CjT()), CombineWithPrefix(companyName, address)),
        StringTable.CjT());
      // Same fallback as the previous key, but the project name is tried before it.
      AddField(fields, StringTable.buj(),
        FirstNonEmpty(projectName, GetValue(values, StringTable.CjT()), CombineWithPrefix(companyName, address)),
        StringTable.Cjt());
      AddField(fields, StringTable.bTC(), reference, StringTable.CjU());
      AddField(fields, StringTable.vv(), reference, StringTable.CjU());
      AddField(fields, StringTable.bTb(), reference, StringTable.CjU());
      AddField(fields, StringTable.Cju(), reference, StringTable.CjU());
      AddField(fields, StringTable.BXg(), GetValue(values, StringTable.CjV()), StringTable.CjV());
      AddField(fields, StringTable.BXH(), FirstNonEmpty(GetValue(values, StringTable.Cjv()), GetValue(values, StringTable.CjW())), StringTable.Cjw());
      AddField(fields, StringTable.vp(), GetValue(values, StringTable.CjX()), StringTable.CjX());
      AddField(fields, StringTable.BfK(), GetValue(values, StringTable.Cjx()), StringTable.Cjx());
      AddField(fields, StringTable.BfL(), GetValue(values, StringTable.CjY()), StringTable.CjY());
      AddField(fields, StringTable.BxD(), GetValue(values, StringTable.Cjy()), StringTable.Cjy());
      AddField(fields, StringTable.Bxd(), GetValue(values, StringTable.CjZ()), StringTable.CjZ());
      AddField(fields, StringTable.BxE(), GetValue(values, StringTable.Cjz()), StringTable.Cjz());
      AddField(fields, StringTable.Brp(), GetValue(values, StringTable.CKA()), StringTable.CKA());
      AddField(fields, StringTable.BfI(), GetValue(values, StringTable.CKa()), StringTable.CKa());
      AddField(fields, StringTable.BfJ(), GetValue(values, StringTable.CjO()), StringTable.CjO());
      AddField(fields, StringTable.BXS(), GetValue(values, StringTable.CKB()), StringTable.CKB());
      AddField(fields, StringTable.BXs(), GetValue(values, StringTable.CKb()), StringTable.CKb());
      AddField(fields, StringTable.BXT(), GetValue(values, StringTable.Cjo()), StringTable.Cjo());
      AddField(fields, StringTable.BXM(), GetValue(values, StringTable.BDs()), StringTable.BDs());
      AddField(fields, StringTable.bxB(), GetValue(values, StringTable.CKC()), StringTable.CKC());
      AddField(fields, StringTable.WA(), first, StringTable.bXr());
      AddField(fields, StringTable.WB(), second, StringTable.Cjp());
      AddField(fields, StringTable.WC(), third, StringTable.bXS());
      AddField(fields, StringTable.WD(), fourth, StringTable.bXy());
      AddField(fields, StringTable.vw(), GetValue(values, StringTable.avC()), StringTable.avC());
      AddField(fields, StringTable.BXL(), prefixed, StringTable.CjQ());
      AddField(fields, StringTable.Brs(), GetValue(values, StringTable.CKc()), StringTable.CKc());
      AddField(fields, StringTable.cp(), GetValue(values, StringTable.auX()), StringTable.auX());
      AddField(fields, StringTable.bpG(), GetValue(values, StringTable.CKD()), StringTable.CKD());
      AddField(fields, StringTable.buo(), GetValue(values, StringTable.bup()), StringTable.bup());
      AddField(fields, StringTable.CIl(), GetValue(values, StringTable.CKd()), StringTable.CKd());
      AddField(fields, StringTable.bxd(), GetValue(values, StringTable.CKE()), StringTable.CKE());
      AddField(fields, StringTable.bxD(), GetValue(values, StringTable.CKe()), StringTable.CKe());
      AddField(fields, StringTable.CKF(), GetValue(values, StringTable.aUH()), StringTable.aUH());
      AddField(fields, StringTable.FH(), GetValue(values, StringTable.CKf()), StringTable.CKf());
      AddField(fields, StringTable.FF(), GetValue(values, StringTable.CKG()), StringTable.CKG());
      AddField(fields, StringTable.bos(), GetValue(values, StringTable.CKg()), StringTable.CKg());
      AddField(fields, StringTable.FI(), GetValue(values, StringTable.CKH()), StringTable.CKH());
      AddField(fields, StringTable.boT(), GetValue(values, StringTable.CKh()), StringTable.CKh());
      AddField(fields, StringTable.FK(), GetValue(values, StringTable.CKI()), StringTable.CKI());
      AddField(fields, StringTable.Fk(), JoinLines(GetValue(values, StringTable.CKi()), GetValue(values, StringTable.CKJ())), StringTable.CKj());
      AddField(fields, StringTable.CKK(), GetValue(values, StringTable.CKk()), StringTable.CKk());
      AddField(fields, StringTable.CKL(), GetValue(values, StringTable.CKl()), StringTable.CKl());
      AddField(fields, StringTable.CKM(), GetValue(values, StringTable.CKm()), StringTable.CKm());
      // Stores the text after the first colon of the same tag used by the previous key, e.g.
      // "Scale: 1:500" gives "1:500".
      AddField(fields, StringTable.Bct(), TextAfterColon(GetValue(values, StringTable.CKm())), StringTable.CKm());
      AddField(fields, StringTable.BXk(), TextAfterColon(GetValue(values, StringTable.CKN())), StringTable.CKN());
      AddField(fields, StringTable.Bxb(), siteAddress, StringTable.CKn());
      AddField(fields, StringTable.BxC(), GetValue(values, StringTable.CjV()), StringTable.CjV());
      AddField(fields, StringTable.Bxc(), GetValue(values, StringTable.Cjv()), StringTable.Cjv());
      AddField(fields, StringTable.bUN(), GetValue(values, StringTable.CKO()), StringTable.CKO());
      // Elevation and combined fields are appended after all plain tag copies.
      AddElevationFields(fields, values);
      AddCombinedFields(fields, first, second, third, fourth);
      return fields;
    }

    /// <summary>
    /// Writes the min and max elevations as invariant-culture numbers, plus one precision field
    /// from the larger decimal count of the two. No precision field is written when neither value
    /// has decimals. Example: "RL=12.350" and "15.5" give 12.35, 15.5 and precision 3.
    /// </summary>
    private static void AddElevationFields(List<MigrationField> fields, Dictionary<string, string> values) {
      var minText = GetValue(values, StringTable.bLF());
      var maxText = GetValue(values, StringTable.bLe());
      var minPrecision = 0;
      if (TryParseElevation(minText, out var minValue, out minPrecision)) AddField(fields, StringTable.CKo(), minValue.ToString(CultureInfo.InvariantCulture), StringTable.bLF());
      var maxPrecision = 0;
      if (TryParseElevation(maxText, out var maxValue, out maxPrecision)) {
        AddField(fields, StringTable.CKP(), maxValue.ToString(CultureInfo.InvariantCulture), StringTable.bLe());
      }

      var precision = Math.Max(minPrecision, maxPrecision);
      if (precision > 0) AddField(fields, StringTable.BNz(), precision.ToString(CultureInfo.InvariantCulture), StringTable.CKp());
    }

    /// <summary>
    /// Each combined field needs all of its parts non-blank. With only first and second present,
    /// only the two-part fields are written; the separators between parts are fixed strings.
    /// </summary>
    private static void AddCombinedFields(List<MigrationField> fields, string first, string second, string third, string fourth) {
      if (!string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(second) && !string.IsNullOrWhiteSpace(third) && !string.IsNullOrWhiteSpace(fourth)) {
        AddField(fields, StringTable.aAN(), StringTable.buh() + first + StringTable.buI() + second + StringTable.bui() + third + StringTable.buJ() + fourth, StringTable.CKQ());
      }

      if (!string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(second)) {
        AddField(fields, StringTable.CKq(), StringTable.buh() + first + StringTable.buI() + second, StringTable.CKR());
        AddField(fields, StringTable.CIR(), StringTable.CKr() + first + StringTable.CKS() + second, StringTable.CKR());
      }

      if (!string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(second) && !string.IsNullOrWhiteSpace(third)) {
        AddField(fields, StringTable.CKs(), StringTable.CKr() + first + StringTable.iR() + second + StringTable.iR() + third, StringTable.CKT());
      }

      // Third and fourth are joined once, and the same text is stored under two keys.
      if (!string.IsNullOrWhiteSpace(third) && !string.IsNullOrWhiteSpace(fourth)) {
        var combined = StringTable.CJe() + third + StringTable.buJ() + fourth;
        AddField(fields, StringTable.CIr(), combined, StringTable.CKt());
        AddField(fields, StringTable.CIS(), combined, StringTable.CKt());
      }
    }

    /// <summary>
    /// Parses a pipe-separated file. Blank lines and lines starting with a fixed marker are
    /// skipped, and lines with fewer than four fields are ignored. Field 0 is the label, field 2
    /// the Y coordinate and field 3 the X coordinate; field 1 is not read. A line is kept only with
    /// a positive station number and both coordinates parsed, so a bad line is dropped without
    /// failing the import.
    /// </summary>
    private static List<TraverseStation> ReadCompanionStations(string filePath) {
      var stations = new List<TraverseStation>();
      foreach (var rawLine in File.ReadLines(filePath)) {
        // Trimming first lets indented marker lines and whitespace-only lines be skipped as well.
        var line = (rawLine ?? string.Empty).Trim();
        if (line.Length == 0 || line.StartsWith(StringTable.BbF(), StringComparison.Ordinal)) continue;

        var parts = line.Split('|');
        if (parts.Length < 4) continue;

        var label = NormalizeLabel(parts[0]);
        var stationNumber = ParseStationNumber(label);
        if (stationNumber > 0 && TryParseCoordinate(parts[2], out var y) && TryParseCoordinate(parts[3], out var x)) {
          // The coordinates are kept as doubles, so large coordinates keep their precision.
          stations.Add(new TraverseStation(label, stationNumber, new ScPoint(x, y, 0d)));
        }
      }

      return stations;
    }

    /// <summary>
    /// Any exception from Path.GetDirectoryName becomes null, which the caller treats as having no
    /// directory.
    /// </summary>
    private static string? TryGetDirectory(string? path) {
      if (string.IsNullOrWhiteSpace(path)) return null;

      try {
        return Path.GetDirectoryName(path);
      } catch {
        return null;
      }
    }

    /// <summary>
    /// Exact preferred names win, in their given order. Otherwise each pattern is tried in order
    /// against the top directory only, and the first match in case-insensitive name order is
    /// returned. An empty string means nothing was found.
    /// </summary>
    private static string FindCompanionFile(string directory, string[] preferredNames, string[] patterns) {
      foreach (var name in preferredNames) {
        var candidate = Path.Combine(directory, name);
        if (File.Exists(candidate)) return candidate;
      }

      foreach (var pattern in patterns) {
        var matches = Directory.GetFiles(directory, pattern);
        if (matches.Length != 0) return matches.OrderBy(match => match, StringComparer.OrdinalIgnoreCase).First();
      }

      return string.Empty;
    }

    /// <summary>
    /// The layer returned for the new definition may differ in colour or line type; in that case
    /// both are updated while its line weight is kept.
    /// </summary>
    private static void EnsureLayer(CadDrawing drawing, string layerName, string colorName, string lineTypeName = "Continuous") {
      var layer = drawing.Layers.A(new CadLayer(layerName, colorName, lineTypeName, 0f));
      if (!layer.ColorName.Equals(colorName, StringComparison.OrdinalIgnoreCase) ||
          !layer.LineTypeName.Equals(lineTypeName, StringComparison.OrdinalIgnoreCase))
        drawing.UpdateLayerProperties(layer, colorName, lineTypeName, layer.LineWeight);
    }

    /// <summary>
    /// Diameter is scale × size / 1000 from the settings, with scale defaulting to 1000 and size to
    /// the fallback. Scale 500 and size 2 give diameter 1 and radius 0.5, and the defaults give
    /// radius 1. A non-positive or NaN diameter gives radius 1.
    /// </summary>
    private static float GetStationCircleRadius(CadNodSidecarData sidecarData, string key, float fallback) {
      var settings = SidecarStore.CollectStringValues(sidecarData, StringTable.pl());
      var scale = GetFloat(settings, StringTable.cp(), 1000f);
      var size = GetFloat(settings, key, fallback);
      var diameter = scale * size / 1000f;
      return !(diameter > 0f) ? 1f : diameter / 2f;
    }

    /// <summary>
    /// A missing key or a value that doesn't parse as an invariant float both give the fallback.
    /// </summary>
    private static float GetFloat(IReadOnlyDictionary<string, string> values, string key, float fallback)
    {
        float result;
        if (!values.TryGetValue(key, out string? value) || !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
        {
            return fallback;
        }
        return result;
    }

    /// <summary>
    /// Derives an index from the last non-space character: digits 1–9 give themselves, '0' gives 10
    /// and letters give their alphabet position, so "12B" gives 2. Any other character, or blank
    /// text, gives 0.
    /// </summary>
    private static int GetFieldIndex(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }
        var trimmed = text.Trim();
        var last = trimmed[trimmed.Length - 1];
        if (char.IsDigit(last))
        {
            if (last != '0')
            {
                return last - '0';
            }
            return 10;
        }
        else
        {
            if (!char.IsLetter(last))
            {
                return 0;
            }
            return char.ToUpperInvariant(last) - 'A' + 1;
        }
    }

    /// <summary>
    /// Labels are stored trimmed and upper-cased in invariant culture.
    /// </summary>
    private static string NormalizeLabel(string text)
    {
        return (text ?? string.Empty).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Unlike GetBlockStationNumber, there is no fallback: the text must match the regex, and its
    /// first group must parse as an integer, or the result is 0.
    /// </summary>
    private static int ParseStationNumber(string text)
    {
        var match = Regex
          .Match(text ?? string.Empty, StringTable.Cjh(), RegexOptions.IgnoreCase);
        if (!match.Success || !int.TryParse(match.Groups[1].Value,
              NumberStyles.Integer,
              CultureInfo.InvariantCulture,
              out var num)) return 0;
        return num;
    }

    /// <summary>
    /// Removes every occurrence of a fixed substring, then parses as a double in invariant culture.
    /// </summary>
    private static bool TryParseCoordinate(string text, out double value)
    {
        var trimmed = (text ?? string.Empty).Trim().Replace(StringTable.BBj(), string.Empty, StringComparison.Ordinal);
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Creates and stores a case-insensitive dictionary when the key is missing, so writes through
    /// the returned instance reach the sidecar.
    /// </summary>
    private static Dictionary<string, object?> GetDictionary(CadNodSidecarData sidecarData, string key)
    {
        {
            if (!sidecarData.Dictionaries.TryGetValue(key, out var value))
            {
                value = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                sidecarData.Dictionaries[key] = value;
            }
            return value;
        }
    }

    /// <summary>
    /// Values are trimmed, and null becomes empty.
    /// </summary>
    private static void AddField(List<MigrationField> fields, string key, string value, string source)
    {
        fields.Add(new MigrationField(key, (value ?? string.Empty).Trim(), source));
    }

    /// <summary>
    /// A missing tag and a blank value both give an empty string.
    /// </summary>
    private static string GetValue(Dictionary<string, string> values, string key)
    {
        string result;
        if (!values.TryGetValue(key, out var value))
        {
            result = string.Empty;
        }
        else
        {
            result = (value ?? string.Empty).Trim();
        }
        return result;
    }

    /// <summary>
    /// Returns the first argument that is non-blank after trimming, in trimmed form, or empty if
    /// none is.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            var candidate = (values[i] ?? string.Empty).Trim();
            if (candidate.Length > 0)
            {
                return candidate;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Joins two address tags with a fixed separator, unless the first already ends with it. If
    /// either is blank, the other is returned alone.
    /// </summary>
    private static string CombineAddress(Dictionary<string, string> values)
    {
        var text = GetValue(values, StringTable.CKU());
        var text2 = GetValue(values, StringTable.CKu());
        string result;
        if (string.IsNullOrWhiteSpace(text))
        {
            result = text2;
        }
        else if (string.IsNullOrWhiteSpace(text2))
        {
            result = text;
        }
        else
        {
            var trimmed = text.Trim();
            result = (!trimmed.EndsWith(StringTable.BBk(), StringComparison.Ordinal)) ? trimmed + StringTable.BBk() + text2.Trim() : (trimmed + text2.Trim());
        }
        return result;
    }

    /// <summary>
    /// A blank first value returns the second unprefixed. Otherwise the result is a fixed prefix
    /// plus first, followed by a separator and second when second is non-blank.
    /// </summary>
    private static string CombineWithPrefix(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first))
        {
            return second;
        }
        return (!string.IsNullOrWhiteSpace(second)) ? StringTable.bSQ() + first + StringTable.iR() + second : StringTable.bSQ() + first;
    }

    /// <summary>
    /// Joins two trimmed values with the platform newline; if either is empty, the other is
    /// returned alone.
    /// </summary>
    private static string JoinLines(string first, string second)
    {
        var text = (first ?? string.Empty).Trim();
        var text2 = (second ?? string.Empty).Trim();
        string result;
        if (text.Length == 0)
        {
            result = text2;
        }
        else
        {
            result = ((text2.Length != 0) ? (text + Environment.NewLine + text2) : text);
        }
        return result;
    }

    /// <summary>
    /// Returns the trimmed text after the first colon, e.g. "Scale: 1:500" gives "1:500"; text
    /// without a colon is returned trimmed.
    /// </summary>
    private static string TextAfterColon(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var num = text.IndexOf(':', StringComparison.Ordinal);
        if (num >= 0) return text[(num + 1)..].Trim();

        return text.Trim();
    }

    /// <summary>
    /// Takes the text after the first '=' unless '=' is the last character, removes a fixed
    /// substring, and counts the digits after the first '.' as precision; a trailing '.' gives
    /// precision 0. Example: "RL=10.25" gives 10.25 with precision 2.
    /// </summary>
    private static bool TryParseElevation(string text, out double value, out int precision)
    {
        value = 0.0;
        precision = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var str = text.Trim();
        var num = str.IndexOf('=', StringComparison.Ordinal);
        if (num >= 0 && num < str.Length - 1) str = str[(num + 1)..];
        str = str.Replace(StringTable.BBj(), string.Empty, StringComparison.Ordinal).Trim();
        var num2 = str.IndexOf('.', StringComparison.Ordinal);
        if (num2 >= 0 && num2 < str.Length - 1) precision = str.Length - num2 - 1;
        return double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// One parsed companion-file station: normalised label, positive number and position.
    /// </summary>
    private sealed record TraverseStation(string StationLabel, int TraverseNumber, ScPoint Position);

    /// <summary>
    /// One output value for the sidecar, with the tag it came from.
    /// </summary>
    private sealed record MigrationField(string Key, string Value, string Source);

    /// <summary>
    /// Title-block outcome; SavedCount is the number of non-blank fields written.
    /// </summary>
    private sealed record NMaxBlockToNodResult(bool Success, int SavedCount, string Message);

    /// <summary>
    /// Companion-import outcome; the message is reported only when Success is false.
    /// </summary>
    private sealed record NMaxCompanionImportResult(bool Success, string Message, MigrationStats Stats);
  }
}
