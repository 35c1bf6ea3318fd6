/*
 * Reads subdivision line records and parcel boundaries from AutoCAD data, turning them into
 * verification inputs and findings. SegmentLoader scans XML from qualifying AutoCAD source files
 * for XDATA elements. It normalizes each one into a lot key, line label, bearing and distance,
 * then stores it in a SourceGroup through ReportValidator.AddSegment. DrawingAnalyzer walks a
 * loaded CadDrawing: it reads lot data from boundary polyline XDATA, collects text, de-duplicates
 * parcels by handle and then runs drawing-level checks. Both classes report problems by appending
 * Finding objects to a list that the caller passes in.
 */
using System.Linq;
using System.Xml.Linq;
using CloudSync2;
using Localization;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.Core.Models;

namespace CadImport;

public sealed class SegmentLoader
{
    /// <summary>
    /// Files that fail IsSourceFile are skipped without a finding. isDarkMode goes straight to
    /// ParcelNormalizer.BuildParcelLabel, so it changes how lot keys are formed, and
    /// CompareSegments can only line up keys that are built the same way in every group.
    /// </summary>
    public SourceGroup LoadSegments(List<SourceFile> files, List<Finding> results, bool isDarkMode)
    {
        SourceGroup output = new SourceGroup { SourceName = DrawingSourceValues.AutoCad };
        foreach (SourceFile file in files.Where(IsSourceFile))
        {
            // Each file has its own try block. An unreadable or malformed file therefore adds one
            // warning, with its path and the exception text, and the loop continues; segments
            // already added from that file stay in the output. Opening with FileShare.ReadWrite |
            // FileShare.Delete lets the read succeed while another program holds the file open.
            try
            {
                using FileStream stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                XDocument document = XDocument.Load(stream);
                // This matches elements at any depth whose local name ends in XDATA, in any letter
                // case and regardless of namespace.
                foreach (XElement xdata in document.Descendants().Where(x => x.Name.LocalName.EndsWith("XDATA", StringComparison.OrdinalIgnoreCase)))
                {
                    // A missing child element casts to null and becomes an empty string, so an
                    // absent value fails the blank checks below instead of throwing.
                    string lotDigits = (string?)xdata.Element(XName.Get("Value1")) ?? string.Empty;
                    string info = (string?)xdata.Element(XName.Get("Value2")) ?? string.Empty;
                    // Every XDATA occurrence is removed from the name, so LINEXDATA gives LINE;
                    // the result feeds only ResolveBlockValue.
                    string entityType = xdata.Name.LocalName.Replace("XDATA", string.Empty, StringComparison.OrdinalIgnoreCase);
                    string groupValue = ParcelNormalizer.ResolveBlockValue(entityType, lotDigits);
                    string lotKey = ParcelNormalizer.BuildParcelLabel(isDarkMode, groupValue, lotDigits, info);
                    // Value3 and Value9 are passed without the empty-string fallback used for the
                    // other values, so either may arrive as null.
                    string lineLabel = ParcelNormalizer.JoinLotAndBlock((string?)xdata.Element(XName.Get("Value3")), (string?)xdata.Element(XName.Get("Value9")));
                    string bearing = ParcelNormalizer.ReadParcelElement(xdata);
                    string rawDistance = (string?)xdata.Element(XName.Get("Value4")) ?? string.Empty;
                    // A record is kept only when the lot key, line label and bearing are non-blank
                    // and a number can be taken from the raw distance text. Records that fail this
                    // test are dropped without a finding.
                    if (!string.IsNullOrWhiteSpace(lotKey) && !string.IsNullOrWhiteSpace(lineLabel) && !string.IsNullOrWhiteSpace(bearing) && ParcelNormalizer.TryGetLastNumber(rawDistance, out double distance))
                    {
                        // AddSegment keys by lot key and line label, so a later record for the
                        // same lot and line replaces an earlier one, even if it comes from another
                        // file.
                        ReportValidator.AddSegment(output, new CloudSync2.LineSegment { Source = DrawingSourceValues.AutoCad, SourcePath = file.Path, LotKey = lotKey, LineLabel = lineLabel, Bearing = bearing, Distance = distance, RawDistance = rawDistance });
                    }
                }
            }
            catch (Exception exception)
            {
                results.Add(new Finding { Severity = VerificationSeverityValues.Warning, Category = DrawingSourceValues.AutoCad, Message = "Could not read the AutoCAD subdivision lines.", ExpectedValue = file.Path + " : " + exception.Message + ".", ReportStatus = "Could not check the AutoCAD subdivision record data.", Recommendation = "Check that the AutoCAD file is a supported DXF/DWG file and is not locked by another program." });
            }
        }

        // This also fires when no file passed IsSourceFile or when every file failed to load.
        if (output.TotalSegments == 0)
        {
            results.Add(new Finding { Severity = VerificationSeverityValues.Warning, Category = VerificationCategoryValues.AutoCadLineCompare, Message = "No AutoCAD subdivision data was found on the bearing/distance record layer.", ReportStatus = "No AutoCAD subdivision data was available for cross-checking.", Recommendation = "Check the bearing/distance record layer and make sure the drawing has valid subdivision XDATA." });
        }

        return output;
    }

    /// <summary>
    /// A null file gives false. Otherwise three conditions must all hold, each compared
    /// case-insensitively: the status is Read, the file type is AutoCAD, and the path contains the
    /// text from GetString16864.
    /// </summary>
    public static bool IsSourceFile(SourceFile file)
    {
        return file != null && string.Equals(file.ReadStatus, ReadStatusValues.Read, StringComparison.OrdinalIgnoreCase) && string.Equals(file.FileType, FileTypeValues.Autocad, StringComparison.OrdinalIgnoreCase) && file.Path.Contains(StringTable.GetString16864(), StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class DrawingAnalyzer
{
    /// <summary>
    /// This is the XDATA application name that boundary polylines must carry. Its string items are
    /// read by position: lot number, then claimant, then block number.
    /// </summary>
    private const string SeltaNoAppName = "SeltaNoCustomData";

    /// <summary>
    /// Parcels are collected and de-duplicated before AddIssues runs, so the open, vertex-count and
    /// duplicate-lot checks see one parcel per handle.
    /// </summary>
    public DrawingModel AnalyzeDrawing(CadDrawing document, List<Finding> results)
    {
        DrawingModel result = new DrawingModel { EntityCount = document.Entities.Count };
        // Layer names come from the layer table rather than from entities, de-duplicated
        // case-insensitively. AddIssues checks the required layers against this list.
        result.LayerNames.AddRange(document.Layers.Layers.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase));

        foreach (ScEntity entity in document.Entities)
        {
            // Only polylines on a parcel layer become parcels, but every entity, including those
            // polylines, still goes through AddText.
            if (entity is ScPolyline polyline && ParcelNormalizer.ParcelLayerNames.Contains(polyline.LayerName))
            {
                DrawingParcel? boundary = ReadBoundary(polyline, results);
                if (boundary != null)
                {
                    result.Parcels.Add(boundary);
                }
            }

            AddText(result.TextItems, entity);
        }

        // This keeps the first parcel for each handle, compared case-insensitively. Parcels with a
        // null handle all fall into the empty-string group and collapse to one.
        List<DrawingParcel> uniqueParcels = result.Parcels
            .GroupBy(x => x.Handle ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        result.Parcels.Clear();
        result.Parcels.AddRange(uniqueParcels);

        AddIssues(result, document, results);
        return result;
    }

    /// <summary>
    /// A parcel is returned even when the XDATA is missing or has no lot number. Those cases only
    /// add warnings, so the boundary still takes part in the geometry checks.
    /// </summary>
    private static DrawingParcel? ReadBoundary(ScPolyline polyline, List<Finding> results)
    {
        string layer = polyline.LayerName;
        string handle = polyline.EnsureHandle();
        List<string> xdata = ReadXDataValues(polyline.XData, SeltaNoAppName);
        string lotNumber = xdata.Count > 0 ? xdata[0].Trim() : string.Empty;
        string claimant = xdata.Count > 1 ? xdata[1].Trim() : string.Empty;
        string blockNumber = xdata.Count > 2 ? xdata[2].Trim() : string.Empty;

        // When the application name differs, xdata is empty. This warning then fires, and so does
        // the blank-lot warning below, giving two findings for such a boundary.
        if (!polyline.XData.ApplicationName.Equals(SeltaNoAppName, StringComparison.OrdinalIgnoreCase) || xdata.Count == 0)
        {
            results.Add(new Finding
            {
                Severity = VerificationSeverityValues.Warning,
                Category = DrawingSourceValues.Autocad,
                Layer = layer,
                Handle = handle,
                Message = "Custom boundary XDATA was not found.",
                DrawingSource = DrawingSourceValues.Generated,
                DrawingStatus = "Custom data status",
                Recommendation = "Regenerate the marked CAD bundle or use a drawing created by this studio."
            });
        }

        if (string.IsNullOrWhiteSpace(lotNumber))
        {
            results.Add(new Finding
            {
                Severity = VerificationSeverityValues.Warning,
                Category = VerificationCategoryValues.LotCheck,
                Layer = layer,
                Handle = handle,
                Message = "Custom boundary XDATA does not include LotNo.",
                DrawingSource = DrawingSourceValues.Generated,
                DrawingStatus = "Value 1 blank",
                Recommendation = "Regenerate the marked CAD bundle so each boundary keeps LotNo, Claimant and BlockNo."
            });
        }

        // Area is null for an open polyline or one with fewer than three vertices.
        return new DrawingParcel
        {
            LotNumber = lotNumber,
            Claimant = claimant,
            BlockNumber = blockNumber,
            VertexCount = polyline.Vertices.Count,
            IsClosed = polyline.IsClosed,
            Layer = layer,
            Handle = handle,
            Area = GetClosedPolygonArea(polyline)
        };
    }

    /// <summary>
    /// Plain text and MText are recorded at their own insertion point under model space. Block
    /// references contribute their attributes and any text found by flattening the block. Each
    /// block item uses the block name as its layout and the outer reference's handle.
    /// </summary>
    private static void AddText(List<TextItem> textItems, ScEntity entity)
    {
        if (entity is ScText text)
        {
            // The MText test sits inside the ScText branch, so MText entities that reach this
            // branch keep their own source type.
            AddTextItem(textItems, ParcelNormalizer.StripAddressNoise(text.TextString), entity is ScMText ? SharedCadSourceTypeValues.MText : SharedCadSourceTypeValues.Text, entity.LayerName, entity.EnsureHandle(), SharedCadLayoutValues.ModelSpace, text.InsertionPoint.PreciseX, text.InsertionPoint.PreciseY, text.Height);
            return;
        }

        if (entity is ScBlockReference insert)
        {
            foreach (ScBlockAttributeReference attribute in insert.GetAttributes(true))
            {
                // The attribute position is added to the insertion point as an offset. For
                // example, an insert at (100, 50) with an attribute at (2, 3) is recorded at (102,
                // 53).
                AddTextItem(textItems, ParcelNormalizer.StripAddressNoise(attribute.Value), SharedCadSourceTypeValues.Attribute, entity.LayerName, entity.EnsureHandle(), insert.BlockName, insert.InsertionPoint.PreciseX + attribute.Position.PreciseX, insert.InsertionPoint.PreciseY + attribute.Position.PreciseY, attribute.Height);
            }

            // Nested text keeps the coordinates and layer reported by GetFlattenedEntities, with
            // no insertion-point offset.
            foreach (ScEntity nestedEntity in insert.GetFlattenedEntities())
            {
                if (nestedEntity is ScText nestedText)
                {
                    AddTextItem(textItems, ParcelNormalizer.StripAddressNoise(nestedText.TextString), SharedCadSourceTypeValues.BlockText, nestedEntity.LayerName, entity.EnsureHandle(), insert.BlockName, nestedText.InsertionPoint.PreciseX, nestedText.InsertionPoint.PreciseY, nestedText.Height);
                }
            }
        }
    }

    private static void AddTextItem(List<TextItem> textItems, string text, string sourceType, string layer, string handle, string layoutName, double x, double y, double height)
    {
        // Null becomes empty and surrounding whitespace is trimmed. A blank result adds no item.
        string cleanText = (text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(cleanText))
        {
            return;
        }

        textItems.Add(new TextItem { Text = cleanText, SourceType = sourceType, Layer = layer, Handle = handle, LayoutName = layoutName, X = x, Y = y, Height = height });
    }

    private static void AddIssues(DrawingModel result, CadDrawing document, List<Finding> results)
    {
        // An empty drawing gives one error and stops here, so the parcel and layer checks below
        // are skipped.
        if (document.Entities.Count == 0)
        {
            results.Add(new Finding { Severity = VerificationSeverityValues.Error, Category = VerificationCategoryValues.AutoCadLineCompare, Message = "The CAD document contains no readable entities.", DrawingSource = "Shared CAD document", DrawingStatus = "0 entities", Recommendation = "Check that the file is an AutoCAD DWG/DXF file and is not empty or corrupt." });
            return;
        }

        if (result.Parcels.Count == 0)
        {
            results.Add(new Finding { Severity = VerificationSeverityValues.Warning, Category = StringTable.GetString17895(), Message = "No parcel boundaries were found in the shared CAD document.", DrawingSource = "Shared CAD document", DrawingStatus = "0 lot boundaries", Recommendation = "Check that the generated subdivision boundaries match Boundary_* and are not locked, frozen or off." });
        }

        foreach (DrawingParcel parcel in result.Parcels)
        {
            if (!parcel.IsClosed)
            {
                results.Add(new Finding { Severity = VerificationSeverityValues.Warning, Category = StringTable.GetString17895(), Parcel = ParcelNormalizer.BuildLotAddress(parcel.Layer, parcel.LotNumber, parcel.BlockNumber), Layer = parcel.Layer, Handle = parcel.Handle, Message = "The boundary is not closed.", DrawingSource = DrawingSourceValues.Generated, DrawingStatus = SharedCadBoundaryStatus.Open, Recommendation = "Close the polyline or check whether it is a heavy-center or dashed-lot line." });
            }

            if (parcel.VertexCount < 3)
            {
                results.Add(new Finding { Severity = VerificationSeverityValues.Warning, Category = StringTable.GetString17895(), Parcel = ParcelNormalizer.BuildLotAddress(parcel.Layer, parcel.LotNumber, parcel.BlockNumber), Layer = parcel.Layer, Handle = parcel.Handle, Message = "The boundary has fewer than three vertices.", DrawingSource = DrawingSourceValues.Generated, DrawingStatus = parcel.VertexCount + " vertices", Recommendation = "Redraw the boundary as a valid polygon." });
            }
        }

        // Parcels without a lot number are left out. Grouping is by layer plus the normalized lot
        // number, case-insensitively, and every member of a group of two or more gets its own
        // warning. For example, three boundaries with lot 12 on one layer give three findings,
        // while lot 12 on two different layers gives none.
        foreach (IGrouping<string, DrawingParcel> lotGroup in result.Parcels.Where(x => !string.IsNullOrWhiteSpace(x.LotNumber)).GroupBy(x => x.Layer + "|" + ParcelNormalizer.NormalizeBlockText(x.LotNumber), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
        {
            foreach (DrawingParcel parcel in lotGroup)
            {
                results.Add(new Finding { Severity = VerificationSeverityValues.Warning, Category = VerificationCategoryValues.LotCheck, Parcel = ParcelNormalizer.BuildLotAddress(parcel.Layer, parcel.LotNumber, parcel.BlockNumber), Layer = parcel.Layer, Handle = parcel.Handle, Message = "More than one boundary uses the same lot number on the same layer.", DrawingSource = DrawingSourceValues.Autocad, DrawingStatus = parcel.LotNumber, Recommendation = "Check whether this is a new subdivision or a changed generated boundary." });
            }
        }

        // Each layer is checked on its own, so a drawing lacking both gets two findings.
        foreach (string requiredLayer in new[] { ParcelNormalizer.ChangedBoundaryLayer, ParcelNormalizer.DashedLotLayer })
        {
            if (!result.LayerNames.Contains(requiredLayer, StringComparer.OrdinalIgnoreCase))
            {
                results.Add(new Finding { Severity = VerificationSeverityValues.Warning, Category = VerificationCategoryValues.Drawing, Message = "The generated drawing layer is missing from the CAD layer table.", ExpectedValue = requiredLayer, DrawingSource = "Shared CAD layer table", DrawingStatus = StringTable.GetString17778(), Recommendation = "Regenerate the map from the app so all required layers are available." });
            }
        }
    }

    private static List<string> ReadXDataValues(CadXData xdata, string expectedApp)
    {
        // A null XDATA object, or one from another application, gives an empty list, which callers
        // treat as no data.
        if (xdata == null || !xdata.ApplicationName.Equals(expectedApp, StringComparison.OrdinalIgnoreCase))
        {
            return new List<string>();
        }

        // Only group-code 1000 (string) items are kept. Blank ones are kept as empty strings, so
        // later values stay in their positions.
        return xdata.Items.Where(x => x.Code == 1000).Select(x => (x.StringValue ?? string.Empty).Trim()).ToList();
    }

    /// <summary>
    /// This uses the shoelace formula, with the modulo index wrapping the last vertex back to the
    /// first. For example, the square (0,0), (2,0), (2,2), (0,2) sums 0 + 4 + 4 + 0 = 8, giving an
    /// area of 4. Math.Abs makes clockwise and counter-clockwise vertex orders give the same
    /// positive area.
    /// </summary>
    private static double? GetClosedPolygonArea(ScPolyline polyline)
    {
        if (!polyline.IsClosed || polyline.Vertices.Count < 3)
        {
            return null;
        }

        double areaTwice = 0d;
        for (int index = 0; index < polyline.Vertices.Count; index++)
        {
            ScPoint current = polyline.Vertices[index];
            ScPoint next = polyline.Vertices[(index + 1) % polyline.Vertices.Count];
            areaTwice += current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY;
        }

        return Math.Abs(areaTwice) / 2d;
    }
}
