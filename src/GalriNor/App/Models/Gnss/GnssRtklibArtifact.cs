/*
 * Records one file linked to a baseline through BaselineId, with kind, path, description and a UTC
 * creation time set at construction.
 */
namespace GalriNor.App.Models.Gnss
{
    public sealed class GnssRtklibArtifact
    {
        public string BaselineId { get; set; } = string.Empty;

        public string FileKind { get; set; } = string.Empty;

        public string FilePath { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    }
}
