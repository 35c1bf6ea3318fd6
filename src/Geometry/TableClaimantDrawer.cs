/*
 * Builds a grid table of lot number, claimant and area from closed polylines on selected lot
 * layers and puts it into the drawing. DrawTable and DrawTableWithOptions forward to
 * DrawTableCore, which filters polylines by layer through Matches, reads each lot's text from
 * XData through FindValue and then GetStructuredTextValue, and measures area with PolylineMath.
 * Column widths come from the longest character count in each column, scaled by a factor derived
 * from the sidecar values cs and cl. Grid lines and centred cell texts are collected in one list,
 * every entity on the annotation layer is removed with undo, and the new list is added.
 */
using CadImport;
using Subdivision;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Geometry;

/// <summary>
/// 绘制【Table-Claimant：地号-权利者-面积】表。
/// </summary>
public sealed class TableClaimantDrawer
{

  private const string TableClaimantCommand = "TableClaimant";

  private readonly LabelFactory _labelFactory = new();
  private readonly CustomDataService _customDataService = new();

  public int DrawTable(CadDrawing scDrawing, ScPoint startPoint)
  {

    // With null sidecar data the scale falls back to the defaults: 1000 * 2 / 1000 = 2.
    return DrawTableCore(scDrawing, startPoint, null, new TableClaimantOptions(true, true, true, true, true, true, true));

  }

  public int DrawTableWithOptions(CadDrawing scDrawing, ScPoint startPoint, TableClaimantOptions options)
  {

    return DrawTableCore(scDrawing, startPoint, null, options);

  }

  public int DrawTableCore(CadDrawing scDrawing, ScPoint startPoint, CadNodSidecarData? nodData, TableClaimantOptions options)
  {

    options = options.WithCoreColumns();

    // Lot number and claimant try the JSON XData key first, then the structured or positional
    // XData text, then the blank placeholder; area is made positive and formatted with two
    // decimals in invariant culture, so 123.456 becomes "123.46".
    var inputClaimantLotInfoItemList = scDrawing.Entities
      .OfType<ScPolyline>()
      .Where(polyline => polyline.IsClosed && Matches(polyline, options))
      .Select(static polyline => new LotRecord(
        LotNumber: FindValue(polyline, CadTextKeyLibrary.地號) ?? GetStructuredTextValue(polyline, TableClaimantFieldNames.LotNumber) ?? CadTextKeyLibrary.空白,
        Claimant: FindValue(polyline, CadTextKeyLibrary.權利者姓名) ?? GetStructuredTextValue(polyline, TableClaimantFieldNames.Claimant) ?? CadTextKeyLibrary.空白,
        Area: System.Math.Abs(PolylineMath.AbsoluteArea(polyline)).ToString("F2", CultureInfo.InvariantCulture)))
      .ToList();

    var columns = GetColumns(options);
    // Returning here happens before anything is removed or added, so the drawing is left
    // unchanged.
    if (columns.Count == 0)
    {

      return 0;

    }

    LabelFactory.EnsureLayer(scDrawing, CadTextKeyLibrary.圖層_註釋, CadTextKeyLibrary.TableLayerColor, false);

    var pointKmToWorldStation = GetPointKmToWorldStation(nodData);

    // Each row is two scale units tall, so with the default scale of 2 a row is 4 units high.
    var csPixel20 = 2f * pointKmToWorldStation;

    // Width is the character count with a floor of 1, times the scale; lot numbers up to 6
    // characters under a 2-character header give 6 * 2 = 12 units.
    var widths = columns.Select(column => MathF.Max(GetTextWidth(inputClaimantLotInfoItemList, column.ValueSelector, column.Header), 1f) * pointKmToWorldStation).ToList();

    var widthPixel = widths.Sum();

    var heightCount = inputClaimantLotInfoItemList.Count;

    var entities = new List<ScEntity>();

    // Draws heightCount + 2 horizontal lines: the top edge, the line under the header and the
    // bottom of each data row; three lots give five lines, the last at Y - 4 * row height.
    for (var i = 0; i <= heightCount + 1; i++)
    {

      var y = startPoint.Y - i * csPixel20;

      entities.Add(new ScLine(

        new ScPoint(startPoint.X, y, 0),

        new ScPoint(startPoint.X + widthPixel, y, 0),

        CadTextKeyLibrary.圖層_註釋,
        ColorTargets.RGB156156156,
        CadTextKeyLibrary.TableGridLineType,
        -1f
      ));

    }

    var lineX = startPoint.X;

    // Draws columns.Count + 1 vertical lines spanning header plus data rows.
    for (var i = 0; i <= columns.Count; i++)
    {

      entities.Add(new ScLine(

        new ScPoint(lineX, startPoint.Y, 0),

        new ScPoint(lineX, startPoint.Y - (heightCount + 1) * csPixel20, 0),

         CadTextKeyLibrary.圖層_註釋,
        ColorTargets.RGB156156156,
        CadTextKeyLibrary.TableGridLineType,
        -1f
      ));

      // The last vertical line is the right edge and has no width after it to add.
      if (i < widths.Count)
      {

        lineX += widths[i];

      }

    }

    var textX = startPoint.X;

    for (var i = 0; i < columns.Count; i++)
    {

      // Headers are centred horizontally in their column and vertically in the first row band.
      entities.Add(CreateCellText(scDrawing, columns[i].Header, new(textX + widths[i] / 2, startPoint.Y - csPixel20 / 2, 0), pointKmToWorldStation, CadTextKeyLibrary.圖層_標註_文字_標題));

      textX += widths[i];

    }

    for (var i = 0; i < inputClaimantLotInfoItemList.Count; i++)
    {

      var row = inputClaimantLotInfoItemList[i];

      textX = startPoint.X;

      for (var j = 0; j < columns.Count; j++)
      {

        // Data row i sits in band i + 1, below the header; a null selector result prints as empty
        // text.
        entities.Add(CreateCellText(scDrawing, columns[j].ValueSelector(row) ?? string.Empty, new(textX + widths[j] / 2, startPoint.Y - (i + 1) * csPixel20 - csPixel20 / 2, 0), pointKmToWorldStation, CadTextKeyLibrary.圖層_標註_文字_內容));

        textX += widths[j];

      }

    }

    // The removal covers every entity on the annotation layer, including a table drawn earlier by
    // this method, and runs only after the new entities are built.
    scDrawing.RemoveEntitiesWithUndo(scDrawing.Entities.Where(static entity => entity.LayerName.Equals(CadTextKeyLibrary.圖層_註釋, StringComparison.OrdinalIgnoreCase)), CadTextKeyLibrary.TableClaimantClearUndoName);

    scDrawing.AddEntitiesWithUndo(entities, CadTextKeyLibrary.圖層_標註_文字);

    // The count returned is the number of lot rows, not the number of entities added.
    return heightCount;

  }

  private ScDText CreateCellText(CadDrawing scDrawing, string content, ScPoint point, float pt, string layerName)
  {

    return _labelFactory.CreateText(scDrawing, point, content, new LabelCreationOptions(
      CadTextKeyLibrary.圖層_註釋,
      pt,
      SystemVariable.TextStyleName,
      TextAttachmentPoint.MiddleCenter,
      0f,
      layerName
    ));

  }

  /// <summary>
  /// Scale is cs * cl / 1000; cs = 500 and cl = 3 give 1.5. An overflowing product falls back to 2,
  /// and the result is never below 0.001.
  /// </summary>
  private float GetPointKmToWorldStation(CadNodSidecarData? lotData = null)
  {

    var pcs = GetTextHeight(lotData, CadTextKeyLibrary.cs, defaultValue: 1000);

    var cl = GetTextHeight(lotData, CadTextKeyLibrary.cl, defaultValue: 2);

    var pt = pcs * cl / 1000;
    if (!double.IsFinite(pt) || pt <= 0) { pt = 2; }

    return (float)Math.Max(pt, 0.001);

  }

  /// <summary>
  /// Any missing data, missing field, unparsable text, non-finite or non-positive value yields the
  /// default; thousands separators are allowed, so "1,000" reads as 1000.
  /// </summary>
  private double GetTextHeight(CadNodSidecarData? lotData, string fieldName, double defaultValue)
  {

    if (lotData is null || !_customDataService.TryFindValue(lotData, fieldName, out var raw))
    {

      return defaultValue;

    }

    return double.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) && value > 0 ? value : defaultValue;

  }

  /// <summary>
  /// A polyline is kept when its layer matches, ignoring case, any lot category enabled in the
  /// options.
  /// </summary>
  private static bool Matches(ScPolyline entity, TableClaimantOptions options)
  {

    return (options.IncludeMotherLot && entity.LayerName.Equals(CadTextKeyLibrary.圖層_母地號, StringComparison.OrdinalIgnoreCase))
      || (options.IncludeResultantLot && entity.LayerName.Equals(CadTextKeyLibrary.圖層_分割後地號, StringComparison.OrdinalIgnoreCase))
      || (options.IncludeRoadLot && entity.LayerName.Equals(CadTextKeyLibrary.圖層_道路地號, StringComparison.OrdinalIgnoreCase))
      || (options.IncludeAlley && entity.LayerName.Equals(CadTextKeyLibrary.圖層_巷道地號, StringComparison.OrdinalIgnoreCase));

  }

  /// <summary>
  /// Column order is fixed as lot number, claimant, area, each present only when enabled.
  /// </summary>
  private static List<ClaimantTableColumn> GetColumns(TableClaimantOptions options)
  {

    var columns = new List<ClaimantTableColumn>();

    if (options.IncludeLotNumber)

      columns.Add(new("地號", item => item.LotNumber));

    if (options.IncludeClaimant)

      columns.Add(new("權利者", item => item.Claimant));

    if (options.IncludeArea)

      columns.Add(new("面積", item => item.Area));

    return columns;

  }

  /// <summary>
  /// Measures characters, not rendered width; with no lots the header length alone decides.
  /// </summary>
  private static float GetTextWidth(List<LotRecord> items, Func<LotRecord, string?> valueSelector, string header)
  {

    var contentWidth = items.Select(item => valueSelector(item)?.Length ?? 0).DefaultIfEmpty(0).Max();

    return Math.Max(contentWidth, header.Length);
    
  }

  /// <summary>
  /// Only XData strings beginning with the key prefix, after leading whitespace, are parsed as JSON
  /// objects; the first one holding the key wins. A parse error or a non-string value throws, is
  /// caught, and the scan moves to the next item.
  /// </summary>
  private static string? FindValue(ScEntity entity, string key)
  {

    foreach (var value in entity.XData.Items.Select(static item => item.StringValue))
    {

      if (string.IsNullOrWhiteSpace(value) || !value.TrimStart().StartsWith(CadTextKeyLibrary.CadTextKeyPrefix, StringComparison.Ordinal))
      {

        continue;

      }

      try

      {

        if (JsonNode.Parse(value) is not JsonObject job)
        {
          continue;
        }

        if (job[key] is JsonValue v)
        {
          return v.GetValue<string>();
        }

      }

      catch

      {

      }

    }

    return null;

  }

  /// <summary>
  /// A "field：" entry with a full-width colon is tried first; if absent or blank, the non-JSON
  /// code-1000 strings other than the label marker are used by position.
  /// </summary>
  private static string? GetStructuredTextValue(ScEntity entity, string fieldName)
  {

    var prefix = fieldName + "：";

    var value = entity.XData.Items
      .Select(static item => item.StringValue)
      .FirstOrDefault(text => text?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true)?[prefix.Length..];

    if (!string.IsNullOrWhiteSpace(value))
    {

      return value;

    }

    var values = entity.XData.Items
      .Where(static item => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
      .Select(static item => item.StringValue.Trim())
      .Where(text => !text.StartsWith(CadTextKeyLibrary.CadTextKeyPrefix, StringComparison.Ordinal) && !text.Equals(CadTextKeyLibrary.標註文字, StringComparison.OrdinalIgnoreCase))
      .ToList();

    if (fieldName.Equals(TableClaimantFieldNames.LotNumber, StringComparison.OrdinalIgnoreCase))
    {
      // With remaining entries "12-3" and "X", the lot number is "12-3".
      return values.Count >= 1 ? values[0] : null;
    }

    if (fieldName.Equals(TableClaimantFieldNames.Claimant, StringComparison.OrdinalIgnoreCase))
    {
      // The claimant is the second remaining entry, "X" in that example.
      return values.Count >= 2 ? values[1] : null;
    }

    return null;

  }

  private sealed record LotRecord(string LotNumber, string Claimant, string Area);

  private sealed record ClaimantTableColumn(string Header, Func<LotRecord, string?> ValueSelector);



}
