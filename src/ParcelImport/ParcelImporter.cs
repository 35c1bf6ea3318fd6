/*
 * Turns imported lot records into closed boundary polylines in a CAD drawing, with an optional
 * second polyline on a parcel-type layer and text labels stacked at each lot's vertex average, and
 * records per-parcel rows and a run summary in the sidecar data. ImportParcels validates the lots,
 * prepares layers, collects every new entity in one list, then adds them all in a single undoable
 * step and logs the counts. The static color table sets layer colors and also decides which parcel
 * types are accepted. LotRecordBuilder builds one lot from raw text rows, parsing corners and
 * coordinates before it computes the area and validates the lot.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using CadImport;
using CloudSync2;
using Localization;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Parcel;

namespace ParcelImport;

public sealed class ParcelImporter
{
	/// <summary>
	/// Layer names, matched ignoring case, mapped to the color index that EnsureLayer passes to
	/// LayerStandards.ColorAciToName; NormalizeParcelType also treats these keys as the only
	/// accepted parcel types.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, int> ParcelLayerColors = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
	{
		[StringTable.LotLayerName()] = 5,
		[StringTable.LeaseLayerName()] = 3,
		[StringTable.OccupationLayerName()] = 6,
		[StringTable.ServitudeLayerName()] = 2,
		[StringTable.StreetNoServitudeLayerName()] = 1,
		[StringTable.RoadLayerName()] = 4,
		[StringTable.LotBoundaryLayerName()] = 7,
		[StringTable.ParcelTextLayerName()] = 4,
		[StringTable.ParcelNumberTextLayerName()] = 4,
		[StringTable.SurveyNumberTextLayerName()] = 6,
		[StringTable.ClaimantTextLayerName()] = 2
	};

	private readonly LotFileImporter lotFileImporter = new();
	private readonly CustomDataService customDataService = new();

	/// <summary>
	/// Returns a failed result with zero counts only when no lots are given; otherwise the result
	/// is successful and carries the lot and label counts. Every lot is validated before any layer
	/// or entity is touched.
	/// </summary>
	public ImportFileParcelCreationResult ImportParcels(CadDrawing document, CadNodSidecarData sidecar,
		IEnumerable<ImportFileLotRecord> lots, ImportFileParcelOptions options)
	{
		// Reads the sequence once into a list of cloned records, so the count check and both loops
		// see the same items.
		List<ImportFileLotRecord> lotList = lots.Select(lot => lot.Clone()).ToList();
		if (lotList.Count == 0)
		{
			return new ImportFileParcelCreationResult(false, StringTable.ParcelNoLotsToGenerate(), 0, 0);
		}

		foreach (ImportFileLotRecord lot in lotList)
		{
			lotFileImporter.Validate(lot);
		}

		// Taken before the EnsureLayer calls so the log can report how many layers this run added,
		// clamped at zero.
		int layerCountBefore = document.Layers.Layers.Count;
		EnsureLayer(document, StringTable.LotBoundaryLayerName());
		EnsureLayer(document, StringTable.ParcelTextLayerName());
		EnsureLayer(document, StringTable.ParcelNumberTextLayerName());
		EnsureLayer(document, StringTable.SurveyNumberTextLayerName());
		EnsureLayer(document, StringTable.ClaimantTextLayerName());
		if (options.DefineParcel)
		{
			EnsureLayer(document, NormalizeParcelType(options.ParcelType));
		}

		List<ScEntity> created = new();
		int totalLabels = 0;

		// Each lot always gets a boundary on the lot boundary layer. With DefineParcel, a second
		// copy goes on the parcel layer, and the metadata and labels attach to that copy instead.
		// For example, 3 lots with DefineParcel and 2 labels each give 3*2+6 = 12 created
		// entities, and that number is what is passed as the polyline count.
		foreach (ImportFileLotRecord lot in lotList)
		{
			ScPolyline boundary = BuildLotPolyline(lot, StringTable.LotBoundaryLayerName());
			AttachLotBoundaryXData(document, boundary, lot);
			created.Add(boundary);

			if (options.DefineParcel)
			{
				string parcelLayer = NormalizeParcelType(options.ParcelType);
				ScPolyline parcel = BuildLotPolyline(lot, parcelLayer);
				AttachLotBoundaryXData(document, parcel, lot);
				created.Add(parcel);
				StampParcelMetadata(sidecar, parcel, lot, parcelLayer);
				totalLabels += AddParcelLabels(created, document, sidecar, parcel, lot, options);
			}
			else
			{
				StampParcelMetadata(sidecar, boundary, lot, StringTable.LotBoundaryLayerName());
				totalLabels += AddParcelLabels(created, document, sidecar, boundary, lot, options);
			}
		}

		// All entities go in with one call and one undo label, so a single undo removes the whole
		// import.
		document.AddEntitiesWithUndo(created, StringTable.ParcelGenerationUndoLabel());
		StampGenerationSummary(sidecar, lotList, options, created.Count, totalLabels);

		// Builds the log line from the lot count, the created entity count, the label count, the
		// layers added and the chosen options.
		var parcelGenMsgBuilder = new DefaultInterpolatedStringHandler(136, 6);
		parcelGenMsgBuilder.AppendLiteral(StringTable.ParcelGeneratedFromLots());
		parcelGenMsgBuilder.AppendFormatted(lotList.Count);
		parcelGenMsgBuilder.AppendLiteral(StringTable.ParcelBoundaryPolylines());
		parcelGenMsgBuilder.AppendFormatted(created.Count);
		parcelGenMsgBuilder.AppendLiteral(StringTable.LogSeparator());
		parcelGenMsgBuilder.AppendLiteral(StringTable.ParcelLabelsCreated());
		parcelGenMsgBuilder.AppendFormatted(totalLabels);
		parcelGenMsgBuilder.AppendLiteral(StringTable.ParcelLayersAdded());
		parcelGenMsgBuilder.AppendFormatted(Math.Max(0, document.Layers.Layers.Count - layerCountBefore));
		parcelGenMsgBuilder.AppendLiteral(StringTable.LogSeparator());
		parcelGenMsgBuilder.AppendLiteral(StringTable.ParcelDefineAs());
		parcelGenMsgBuilder.AppendFormatted(options.DefineParcel);
		parcelGenMsgBuilder.AppendLiteral(StringTable.ParcelTypePrefix());
		parcelGenMsgBuilder.AppendFormatted(options.ParcelType);
		AppLogger.WriteLog(parcelGenMsgBuilder.ToStringAndClear());

		bool res = true;
		var statusMsgBuilder = new DefaultInterpolatedStringHandler(24, 1);
		statusMsgBuilder.AppendLiteral(StringTable.ParcelGeneratedLots());
		statusMsgBuilder.AppendFormatted(lotList.Count);
		statusMsgBuilder.AppendLiteral(StringTable.ParcelLabelTextSuffix());
		return new ImportFileParcelCreationResult(res, statusMsgBuilder.ToStringAndClear(), lotList.Count, totalLabels);
	}


	/// <summary>
	/// Adds one label for each enabled flag, in the order parcel number, survey plan, claimant. A
	/// null field still yields a label with empty text. The parcel number goes on the parcel text
	/// layer when DefineParcel is set, and otherwise on the parcel number text layer. Returns how
	/// many labels were appended to created, or 0 before any geometry is computed.
	/// </summary>
	private int AddParcelLabels(List<ScEntity> created, CadDrawing document, CadNodSidecarData sidecar,
		ScPolyline polyline, ImportFileLotRecord lot, ImportFileParcelOptions options)
	{
		List<(string Text, string LayerName)> labels = new();
		if (options.LabelParcelNumber)
		{
			labels.Add((StringTable.ParcelNumberLabelPrefix() + (lot.LotNumber ?? string.Empty),
				options.DefineParcel ? StringTable.ParcelTextLayerName() : StringTable.ParcelNumberTextLayerName()));
		}

		if (options.LabelSurveyNumber)
		{
			labels.Add((lot.SurveyPlan ?? string.Empty, StringTable.SurveyNumberTextLayerName()));
		}

		if (options.LabelClaimant)
		{
			labels.Add((lot.Claimant ?? string.Empty, StringTable.ClaimantTextLayerName()));
		}

		if (labels.Count == 0)
		{
			return 0;
		}

		ScPoint centroid = Centroid(polyline.Vertices);
		float textHeight = ResolveTextHeight(sidecar);
		// Worked example: height 2 and three labels give a gap of 3, total 3*2+2 = 8 and a first
		// center at cy+4-1 = cy+3, so the labels sit at cy+3, cy and cy-3.
		double lineGap = textHeight * 1.5;
		// Center the stack around the centroid, regardless of how many labels it has.
		double totalHeight = lineGap * (labels.Count - 1) + textHeight;
		double firstCenterY = centroid.PreciseY + totalHeight / 2.0 - textHeight / 2.0;

		for (int i = 0; i < labels.Count; i++)
		{
			(string text, string layerName) = labels[i];
			// Ensures each label layer again, which also resets its properties.
			EnsureLayer(document, layerName);
			ScDText label = new(new ScPoint(centroid.PreciseX, firstCenterY - i * lineGap, 0), text, textHeight,
				layerName, StringTable.DefaultColorName(),
				StringTable.ContinuousLineTypeName(), -1f);
			label.SetJustification(TextHorizontalJustification.Center, TextVerticalJustification.Middle);
			created.Add(label);
		}

		return labels.Count;
	}

	/// <summary>
	/// Orders the corners by CornerNumber, with easting as X, northing as Y and Z at zero. OrderBy
	/// is stable, so duplicate corner numbers keep their input order.
	/// </summary>
	private static ScPolyline BuildLotPolyline(ImportFileLotRecord lot, string layerName)
	{
		List<ScPoint> vertices = lot.Coordinates
			.OrderBy(coordinate => coordinate.CornerNumber)
			.Select(coordinate => new ScPoint(coordinate.Easting, coordinate.Northing, 0d))
			.ToList();

		return new ScPolyline(vertices, layerName, StringTable.DefaultColorName(),
			StringTable.ContinuousLineTypeName(), -1f, true);
	}

	/// <summary>
	/// The index is one more than the number of document entities already on the boundary's layer,
	/// e.g. 4 existing gives 5. New entities only reach the document at the end of ImportParcels,
	/// so the count covers just the entities present before that call.
	/// </summary>
	private void AttachLotBoundaryXData(CadDrawing document, ScPolyline boundary, ImportFileLotRecord lot)
	{
		int lotIndex = document.Entities.Count(entity => entity.LayerName.Equals(boundary.LayerName,
			StringComparison.OrdinalIgnoreCase)) + 1;

		boundary.SetXData(new CadXData
		{
			ApplicationName = StringTable.ParcelXDataAppName(),
			Items = new List<CadXDataItem>
			{
				CadXDataItem.FromLongInteger(LotInfoBuilder.LotSuffixToNumber(lot.LotNumber)),
				CadXDataItem.FromLongInteger(lotIndex),
				CadXDataItem.FromString(lot.LotNumber ?? string.Empty),
				CadXDataItem.FromString(lot.Claimant ?? string.Empty)
			}
		});
	}

	/// <summary>
	/// The area is taken as an absolute value, so clockwise and counter-clockwise vertex orders
	/// give the same positive result. The same entry dictionary is stored in both the wide and the
	/// metadata collections. It is keyed by polyline id, so stamping a polyline again replaces its
	/// row instead of adding one.
	/// </summary>
	private void StampParcelMetadata(CadNodSidecarData sidecar, ScPolyline polyline, ImportFileLotRecord lot,
		string definedAs)
	{
		double areaSquareMetres = Math.Abs(LotFileImporter.ComputeArea(polyline.Vertices));

		Dictionary<string, object> entry = new(StringComparer.OrdinalIgnoreCase)
		{
			[StringTable.PolylineColumn()] = polyline.Id.ToString(),
			[StringTable.HandleColumn()] = polyline.EnsureHandle(),
			[StringTable.LayerColumn()] = polyline.LayerName,
			[StringTable.DefinedAsColumn()] = definedAs,
			[StringTable.ParcelNumberTextLayerName()] = lot.LotNumber ?? string.Empty,
			[StringTable.LotNumberColumn()] = lot.LotNumber ?? string.Empty,
			[StringTable.SurveyPlanColumn()] = lot.SurveyPlan ?? string.Empty,
			[StringTable.ClaimantTextLayerName()] = lot.Claimant ?? string.Empty,
			[StringTable.AreaColumn()] = areaSquareMetres,
			[StringTable.SourceColumn()] = StringTable.ParcelXDataAppName(),
			[StringTable.DecisionColumn()] = StringTable.ParcelGenerationSheet(),
			[StringTable.GeneratedUtcColumn()] = DateTimeOffset.UtcNow.ToString()
		};

		// A stored value of any other shape is replaced by an empty list, and matching rows are
		// copied into fresh case-insensitive dictionaries before the list is written back.
		List<Dictionary<string, object>> rows = AsParcelRows(
			sidecar.SeltaNoData.TryGetValue(StringTable.ParcelsWide(), out object? existing)
				? existing
				: null);
		ReplaceRow(rows, entry);
		sidecar.SeltaNoData[StringTable.ParcelsWide()] = rows;

		List<Dictionary<string, object>> lotRows = AsParcelRows(
			sidecar.SeltaNoData.TryGetValue(StringTable.ParcelsWithMetadata(), out object? existingLots)
				? existingLots
				: null);
		ReplaceRow(lotRows, entry);
		sidecar.SeltaNoData[StringTable.ParcelsWithMetadata()] = lotRows;
	}

	/// <summary>
	/// Writes every value as an invariant-culture string under the generation sheet name, then sets
	/// the schema key to a one-element array holding the XData application name.
	/// </summary>
	private static void StampGenerationSummary(CadNodSidecarData sidecar, IReadOnlyList<ImportFileLotRecord> lots,
		ImportFileParcelOptions options, int polylineCount, int labelCount)
	{
		Dictionary<string, string> data = new(StringComparer.OrdinalIgnoreCase)
		{
			[StringTable.SchemaVersionColumn()] = StringTable.ParcelGenerationSheet(),
			[StringTable.GenerationModeColumn()] = StringTable.ImportFileMode(),
			[StringTable.LotCountColumn()] = lots.Count.ToString(CultureInfo.InvariantCulture),
			[StringTable.CreatedPolylinesColumn()] = polylineCount.ToString(CultureInfo.InvariantCulture),
			[StringTable.CreatedLabelsColumn()] = labelCount.ToString(CultureInfo.InvariantCulture),
			[StringTable.DefineParcelColumn()] = options.DefineParcel.ToString(CultureInfo.InvariantCulture),
			[StringTable.ParcelTypeColumn()] = options.ParcelType ?? string.Empty,
			[StringTable.LabelParcelNumberColumn()] = options.LabelParcelNumber.ToString(CultureInfo.InvariantCulture),
			[StringTable.LabelSurveyNumberColumn()] = options.LabelSurveyNumber.ToString(CultureInfo.InvariantCulture),
			[StringTable.LabelClaimantColumn()] = options.LabelClaimant.ToString(CultureInfo.InvariantCulture),
			[StringTable.SavedUtcColumn()] = DateTimeOffset.UtcNow.ToString()
		};

		SidecarStore.StoreValueSet(sidecar, StringTable.ParcelGenerationSheet(), data, true);

		sidecar.KeyValueData[StringTable.ParcelGenerationSchema()] = new[]
			{StringTable.ParcelXDataAppName()};
	}

	/// <summary>
	/// Defaults to scale 1000 and factor 2, giving a height of 1000*2/1000 = 2. A sidecar scale of
	/// 500 and factor 2.5 give 1.25. A missing or unparseable value keeps its default. The 0.001
	/// floor keeps zero or negative settings from producing a non-positive height.
	/// </summary>
	private float ResolveTextHeight(CadNodSidecarData sidecar)
	{
		double scale = 1000d;
		double factor = 2d;

		if (customDataService.TryFindValue(sidecar, StringTable.SurveyScaleDenominatorKey(),
				out string? scaleText) && double.TryParse(scaleText, NumberStyles.Float, CultureInfo.InvariantCulture,
				out double parsedScale))
		{
			scale = parsedScale;
		}

		if (customDataService.TryFindValue(sidecar, StringTable.TextHeightFactorKey(),
				out string? factorText) && double.TryParse(factorText, NumberStyles.Float,
				CultureInfo.InvariantCulture, out double parsedFactor))
		{
			factor = parsedFactor;
		}

		return (float)Math.Max(scale * factor / 1000.0, 0.001);
	}

	/// <summary>
	/// Plain average of the vertex coordinates, not an area-weighted centroid; an empty list yields
	/// the origin.
	/// </summary>
	private static ScPoint Centroid(IReadOnlyList<ScPoint> vertices)
	{
		double sumX = 0;
		double sumY = 0;
		foreach (ScPoint v in vertices)
		{
			sumX += v.PreciseX;
			sumY += v.PreciseY;
		}

		return vertices.Count == 0
			? new ScPoint(0, 0, 0)
			: new ScPoint(sumX / vertices.Count, sumY / vertices.Count, 0);
	}

	/// <summary>
	/// A blank type, or a trimmed type that matches no key in the color table, falls back to the
	/// lot layer. A match is returned with the caller's casing, not the table's.
	/// </summary>
	private static string NormalizeParcelType(string? parcelType)
	{
		string value = string.IsNullOrWhiteSpace(parcelType)
			? StringTable.LotLayerName()
			: parcelType.Trim();

		return ParcelLayerColors.ContainsKey(value) ? value : StringTable.LotLayerName();
	}

	/// <summary>
	/// Names missing from the color table get color 7. An existing layer is reset to that color, a
	/// continuous line type and the default weight, then switched on and unfrozen. The document is
	/// marked dirty in both branches.
	/// </summary>
	private static void EnsureLayer(CadDrawing document, string name)
	{
		int colorIndex = ParcelLayerColors.TryGetValue(name, out int color) ? color : 7;
		CadLayer? existing = document.Layers.FindLayer(name);
		if (existing is null)
		{
			document.Layers.ImportLayer(new CadLayer(name, LayerStandards.ColorAciToName(colorIndex), StringTable.ContinuousLineTypeName(), -1f));
			document.MarkDirty();
		}
		else
		{
			existing.ColorName = LayerStandards.ColorAciToName(colorIndex);
			existing.LineTypeName = StringTable.ContinuousLineTypeName();
			existing.LineWeight = -1f;
			existing.IsOn = true;
			existing.IsFrozen = false;
			document.MarkDirty();
		}
	}

	private static List<Dictionary<string, object>> AsParcelRows(object? value)
	{
		if (value is not IEnumerable<Dictionary<string, object>> rows)
		{
			return new List<Dictionary<string, object>>();
		}

		return rows.Select(row => new Dictionary<string, object>(row, StringComparer.OrdinalIgnoreCase)).ToList();
	}

	/// <summary>
	/// Compares the polyline column as an invariant string, ignoring case, and replaces the first
	/// match or appends. A row without that key converts to an empty string, so it matches only an
	/// empty id.
	/// </summary>
	private static void ReplaceRow(List<Dictionary<string, object>> rows, Dictionary<string, object> row)
	{
		string polylineId = Convert.ToString(row[StringTable.PolylineColumn()],
			                     CultureInfo.InvariantCulture) ??
		                    string.Empty;
		int index = rows.FindIndex(existing => string.Equals(
			Convert.ToString(existing.GetValueOrDefault(StringTable.PolylineColumn()),
				CultureInfo.InvariantCulture), polylineId, StringComparison.OrdinalIgnoreCase));
		if (index >= 0)
		{
			rows[index] = row;
		}
		else
		{
			rows.Add(row);
		}
	}

}

/// <summary>
/// Rebuilds one lot from loose text fields and coordinate rows, reusing the other fields of an
/// existing record.
/// </summary>
public sealed class LotRecordBuilder
{
	private readonly LotFileImporter lotFileImporter = new();

	/// <summary>
	/// Fully blank rows are skipped. Any other row must have a positive whole-number corner and
	/// parseable northing and easting, or an InvalidOperationException naming the corner is thrown.
	/// Text fields are trimmed, and null becomes empty.
	/// </summary>
	public ImportFileLotRecord BuildLotRecord(ImportFileLotRecord original, string? lotNumber, string? survey, string? claimant,
		IEnumerable<(string? Corner, string? Northing, string? Easting)> rows)
	{
		ImportFileLotRecord lot = original.Clone();
		lot.LotNumber = lotNumber?.Trim() ?? string.Empty;
		lot.SurveyPlan = survey?.Trim() ?? string.Empty;
		lot.Claimant = claimant?.Trim() ?? string.Empty;
		lot.Coordinates.Clear();

		foreach ((string? cornerText, string? northingText, string? eastingText) in rows)
		{
			if (string.IsNullOrWhiteSpace(cornerText) && string.IsNullOrWhiteSpace(northingText) &&
			    string.IsNullOrWhiteSpace(eastingText))
			{
				continue;
			}

			// Rejects corner text such as "0", "-2" or "3.5", as well as text that is not a
			// number.
			if (!int.TryParse(cornerText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int corner) ||
			    corner <= 0)
			{
				throw new InvalidOperationException(StringTable.InvalidCornerPrefix() +
				                                    cornerText +
				                                    StringTable.CornerMustBePositiveWholeNumber());
			}

			if (!TryParseMeasurement(northingText, out double northing))
			{
				throw new InvalidOperationException(
					$"{StringTable.InvalidNorthingPrefix()}{corner}{StringTable.InvalidValueSuffix()}");
			}

			if (!TryParseMeasurement(eastingText, out double easting))
			{
				throw new InvalidOperationException(
					$"{StringTable.InvalidEastingPrefix()}{corner}{StringTable.InvalidValueSuffix()}");
			}

			lot.Coordinates.Add(new ImportFileCoordinateRow
			{
				CornerNumber = corner,
				Northing = northing,
				Easting = easting
			});
		}

		// Sorted before the area is computed so the area walks the corners in number order.
		lot.Coordinates = lot.Coordinates.OrderBy(row => row.CornerNumber).ToList();
		lot.Area = Math.Abs(LotFileImporter.ComputeArea(lot.Coordinates));
		lotFileImporter.Validate(lot);
		return lot;
	}

	/// <summary>
	/// Null or blank text becomes an empty string, which fails all three attempts and returns
	/// false.
	/// </summary>
	private static bool TryParseMeasurement(string? text, out double value)
	{
		// The local thousands separator is removed first, then parsing tries the invariant culture
		// and falls back to the current culture, so a comma decimal mark can still be read, and last
		// to the invariant culture with digit grouping.
		string normalized = (text ?? string.Empty).Trim().Replace(StringTable.LocalThousandsSeparator(),
			string.Empty);
		return double.TryParse(normalized,
				NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
		       double.TryParse(normalized,
			       NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value) ||
		       double.TryParse(normalized,
			       NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
	}
}
