using System;
using System.Linq;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;

namespace Boundary;

/// <summary>
/// The point role an attribute definition of a support drawing is bound to, read from its tag the
/// way the survey point blocks name their attributes. "Uses" is the tag the exported point blocks
/// write; "Candidate" is an older or shorter tag that means the same value. Tags are compared
/// ignoring case.
/// </summary>
internal static class PointAttributeRoles
{
    /// <summary>Tag of the running point number, as the point creation reads it back.</summary>
    public const string SequenceIndexTag = "NUM";

    /// <summary>Tag of the number of points in the sequence.</summary>
    public const string SequenceCountTag = "COUNT";

    extension(ScBlockAttributeDefinition attribute)
    {
        public bool UsesPointName => HasTag(attribute, SurveyPointExportService.PointNumberAttributeTag, SurveyPointExportService.ExplicitIdAttributeTag, SurveyPointExportService.ExportPointIdAttributeTag, SurveyPointExportService.ExportPointNumberAttributeTag);

        public bool IsPointNameCandidate => HasTag(attribute, SurveyPointExportService.LegacyNameAttributeTag, SurveyPointExportService.LegacyIdAttributeTag, SurveyXDataService.PointId);

        public bool UsesPointElevation => HasTag(attribute, SurveyPointExportService.ElevationAttributeTag, SurveyPointExportService.ExportElevationAttributeTag);

        public bool IsPointElevationCandidate => HasTag(attribute, SurveyPointExportService.LegacyElevationAttributeTag, SurveyXDataService.PointZ);

        public bool UsesPointCode => HasTag(attribute, SurveyPointExportService.CodeAttributeTag, SurveyPointExportService.DescriptionAttributeTag);

        public bool IsPointCodeCandidate => HasTag(attribute, SurveyPointExportService.ExportDescriptionAttributeTag);

        public bool UsesPointSequenceIndex => HasTag(attribute, SequenceIndexTag);

        public bool UsesPointSequenceCount => HasTag(attribute, SequenceCountTag);
    }

    private static bool HasTag(ScBlockAttributeDefinition attribute, params string[] tags)
        => tags.Any(tag => string.Equals(attribute.Tag?.Trim(), tag, StringComparison.OrdinalIgnoreCase));
}
