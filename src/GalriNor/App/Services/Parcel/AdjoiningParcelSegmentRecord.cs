/*
 * Holds one boundary segment of a mother lot that borders an adjoining parcel: its own entity id
 * and handle, the corner numbers it runs from and to, its start and end points, and ids for the
 * adjoining entity, a temporary line and an adjoining line. ToJsonObject flattens the record into
 * a snake_case JSON object.
 */
using System;
using System.Text.Json.Nodes;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Parcel;

/// <summary>
/// Stores one adjacent lot segment (parcel) record.
/// </summary>
public sealed record AdjoiningParcelSegmentRecord(
    string EntityId,
    string Handle,
    string MotherLotNumber,
    string AdjoiningParcel,
    int FromCorner,
    int ToCorner,
    ScPoint Start,
    ScPoint End,
    string AdjoiningEntityId,
    string AdjoiningHandle,
    string TempLineEntityId,
    string AdjoiningLineEntityId)
{
    /// <summary>
    /// Converts the record to a readable JSON object.
    /// </summary>
    public JsonObject ToJsonObject()
    {
        // Points are written as nested x/y objects from PreciseX and PreciseY, and a fixed source
        // tag is added. updated_at is stamped with the current UTC time in round-trip "o" format
        // at each call, so two calls on the same record give different values for that field.
        return new JsonObject
        {
            ["entity_id"] = EntityId,
            ["handle"] = Handle,
            ["mother_lot_number"] = MotherLotNumber,
            ["adjoining_parcel"] = AdjoiningParcel,
            ["from_corner"] = FromCorner,
            ["to_corner"] = ToCorner,
            ["start"] = new JsonObject
            {
                ["x"] = Start.PreciseX,
                ["y"] = Start.PreciseY
            },
            ["end"] = new JsonObject
            {
                ["x"] = End.PreciseX,
                ["y"] = End.PreciseY
            },
            ["adjoining_entity_id"] = AdjoiningEntityId,
            ["adjoining_handle"] = AdjoiningHandle,
            ["temp_line_entity_id"] = TempLineEntityId,
            ["adjoining_line_entity_id"] = AdjoiningLineEntityId,
            ["source"] = "cad.adjoining_parcels.read.v1",
            ["updated_at"] = DateTimeOffset.UtcNow.ToString("o")
        };
    }
}
