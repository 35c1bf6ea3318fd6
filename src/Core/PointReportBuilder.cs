/*
 * Produces three coordinate lines for a point, each a label followed by a length formatted with
 * the drawing's units. X and Y come from the point's precise values, and the third line always
 * formats 0.0.
 */
using System.Collections.Generic;
using CadImport;
using Collections;
using Localization;
using GalriNor.App.CAD.Entities;

namespace Core;

public sealed class PointReportBuilder
{
    /// <summary>
    /// Built once per builder from the units settings passed to the constructor.
    /// </summary>
    private readonly LengthFormatter _lengthFormatter;

    public PointReportBuilder()
        : this(new GalriNor.App.CAD.Models.CadDrawingUnitsSettings())
    {
    }

    public PointReportBuilder(GalriNor.App.CAD.Models.CadDrawingUnitsSettings unitsSettings)
    {
        _lengthFormatter = new LengthFormatter(unitsSettings);
    }

    public IReadOnlyList<string> BuildCoordinates(ScPoint point)
    {
        return new ArrayReadOnlyList<string>(new[]
        {
            StringTable.bkK() + _lengthFormatter.FormatLength(point.PreciseX),
            StringTable.crQ() + _lengthFormatter.FormatLength(point.PreciseY),
            StringTable.crq() + _lengthFormatter.FormatLength(0.0)
        });
    }
}
