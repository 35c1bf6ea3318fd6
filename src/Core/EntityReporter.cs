/*
 * Wraps a single EntityReportBuilder created at construction and forwards each entity to it, null
 * included. Unlike EntityListReporter, it hands the settings to the builder as given, without
 * cloning or clamping them.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace Core;

public sealed class EntityReporter
{
    private readonly EntityReportBuilder _builder;

    public EntityReporter()
        : this(new CadDrawingUnitsSettings())
    {
    }

    public EntityReporter(CadDrawingUnitsSettings settings)
    {
        _builder = new EntityReportBuilder(settings);
    }

    public IReadOnlyList<string> Describe(ScEntity? entity)
    {
        return _builder.BuildReport(entity);
    }
}
