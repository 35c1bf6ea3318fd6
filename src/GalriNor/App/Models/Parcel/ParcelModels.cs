/*
 * Holds parcel data and turns a parcel into a JSON object. ToJson builds one JSON array each for
 * the corners, courses and adjoining parcels, copying each entry's fields under camelCase keys,
 * then places those arrays beside the scalar fields in one object. Metadata is deep-cloned rather
 * than attached, so the record and the returned tree never share a node.
 */
using System.Text.Json.Nodes;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Models.Parcel;

public sealed record ImportFileParcelCreationResult(bool Succeeded, string Message, int ParcelCount, int LabelCount);

public sealed record ParcelCsvDialogResult(string FilePath);

public sealed class ParcelRecord
{
	/// <summary>
	/// Defaults to a new GUID in "N" format, 32 hex digits with no hyphens, so each new record gets
	/// its own id unless one is assigned.
	/// </summary>
	public string Id { get; set; } = Guid.NewGuid().ToString("N");
	public string EntityId { get; set; } = string.Empty;
	public string LotNumber { get; set; } = string.Empty;
	public string SurveyNumber { get; set; } = string.Empty;
	public string Claimant { get; set; } = string.Empty;
	public string Owner { get; set; } = string.Empty;
	public string TiePoint { get; set; } = string.Empty;
	public double Area { get; set; } = 0;
	public double ClosureError { get; set; } = 0;
	public List<ParcelCorner> Corners { get; set; } = [];
	public List<ParcelCourse> Courses { get; set; } = [];
	public List<AdjoiningParcelRecord> AdjoiningParcels { get; set; } = [];
	public JsonObject Metadata { get; set; } = [];

	public JsonObject ToJson()
	{
		// Point is flattened into separate x and y keys rather than nested as an object.
		var cornerArray = new JsonArray();
		foreach (var corner in Corners)
		{
			cornerArray.Add(new JsonObject
			{
				["number"] = corner.Number,
				["x"] = corner.Point.X,
				["y"] = corner.Point.Y,
				["monument"] = corner.Monument
			});
		}

		var courseArray = new JsonArray();
		foreach (var course in Courses)
		{
			courseArray.Add(new JsonObject
			{
				["fromCorner"] = course.FromCorner,
				["toCorner"] = course.ToCorner,
				["bearing"] = course.Bearing,
				["azimuthDegrees"] = course.AzimuthDegrees,
				["distance"] = course.Distance
			});
		}

		var adjoiningArray = new JsonArray();
		foreach (var adjoining in AdjoiningParcels)
		{
			adjoiningArray.Add(new JsonObject
			{
				["fromCorner"] = adjoining.FromCorner,
				["toCorner"] = adjoining.ToCorner,
				["parcelName"] = adjoining.ParcelName,
				["owner"] = adjoining.Owner
			});
		}

		// A JsonNode can have only one parent, so attaching Metadata itself would tie it to this
		// tree and make a second ToJson call throw; DeepClone hands over an independent copy.
		return new JsonObject
		{
			["id"] = Id,
			["entityId"] = EntityId,
			["lotNumber"] = LotNumber,
			["surveyNumber"] = SurveyNumber,
			["claimant"] = Claimant,
			["owner"] = Owner,
			["tiePoint"] = TiePoint,
			["area"] = Area,
			["closureError"] = ClosureError,
			["corners"] = cornerArray,
			["courses"] = courseArray,
			["adjoiningParcels"] = adjoiningArray,
			["metadata"] = Metadata.DeepClone()
		};
	}
}

/// <summary>
/// Monument defaults to an empty string, so a corner without one still serializes as "" rather than
/// null.
/// </summary>
public sealed record ParcelCorner(int Number, ScPoint Point, string Monument = "");

/// <summary>
/// FromCorner and ToCorner are corner numbers and are written to JSON unchanged.
/// </summary>
public sealed record ParcelCourse(int FromCorner, int ToCorner, string Bearing, double AzimuthDegrees, double Distance);
