/*
 * Groups a parcel's CAD entities, vertex items and survey points into three separate lists.
 */
using System.Collections.Generic;
using GalriNor.App.CAD.Entities;

namespace Alignment;

internal sealed class ParcelSurveyData
{
    /// <summary>
    /// Each list starts empty and is filled in place; the get-only properties cannot be reassigned.
    /// </summary>
    public List<ScEntity> ParcelObjects { get; } = [];
    public List<ParcelVertexItem> ParcelVertices { get; } = [];
    public List<SurveyPointItem> SurveyPoints { get; } = [];
}
