using System.Collections.Generic;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;

namespace Alignment;

/// <summary>
/// A survey mark collected for the parcel-to-monument alignment: the marking entity, the labels
/// found next to it, and the number, description and error read from them.
/// </summary>
public sealed class SurveyPointItem
{
    public SurveyPointItem(
        ScEntity objectEntity,
        IReadOnlyList<ScEntity> relatedEntities,
        string pointNumber,
        string description,
        PrecisePoint2d point2d,
        double error,
        string objectType)
    {
        ObjectEntity = objectEntity;
        RelatedEntities = relatedEntities;
        PointNumber = pointNumber;
        Description = description;
        Point2d = point2d;
        Error = error;
        ObjectType = objectType;
    }

    public ScEntity ObjectEntity { get; }

    public IReadOnlyList<ScEntity> RelatedEntities { get; }

    public string PointNumber { get; }

    public string Description { get; }

    /// <summary>
    /// The mark position as collected; an applied alignment does not move it.
    /// </summary>
    public PrecisePoint2d Point2d { get; private set; }

    public double Error { get; }

    public string ObjectType { get; }

    public string DisplayName => string.IsNullOrWhiteSpace(Description) ? PointNumber : PointNumber + " " + Description;

    public void UpdatePoint(PrecisePoint2d point) => Point2d = point;

    public override string ToString() => DisplayName;
}
