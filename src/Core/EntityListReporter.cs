/*
 * Turns CAD entities and points into text lines using one settings object fixed at construction.
 * The constructor calls ClampPrecisions on the Clone() result rather than on the argument, and
 * each call builds a fresh report builder over those settings.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace Core;

public sealed class EntityListReporter
{
    private readonly CadDrawingUnitsSettings _settings;

    public EntityListReporter()
        : this(new CadDrawingUnitsSettings())
    {
    }

    public EntityListReporter(CadDrawingUnitsSettings settings)
    {
        _settings = settings.Clone();
        _settings.ClampPrecisions();
    }

    public IReadOnlyList<string> DescribeAll(IEnumerable<ScEntity> entities)
    {
        var describer = new EntityReportBuilder(_settings);
        var lines = new List<string>();
        var isFirst = true;

        foreach (var entity in entities)
        {
            // Puts one blank line between consecutive reports and none before the first or after
            // the last, so two entities with three and two lines give six lines, and empty input
            // gives an empty list.
            if (!isFirst)
            {
                lines.Add(string.Empty);
            }

            lines.AddRange(describer.BuildReport(entity));
            isFirst = false;
        }

        return lines;
    }

    public IReadOnlyList<string> DescribePoint(ScPoint point)
    {
        var describer = new PointReportBuilder(_settings);

        return describer.BuildCoordinates(point);
    }
}
