/*
 * Turns a GNSS demo run result into CAD geometry. The rover's ECEF position is converted to a
 * local east-north-up offset from the base. A layer is then added, and a base-to-rover line, two
 * point markers and two text labels go into the drawing as one undoable step.
 */
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Gnss;
using System.Collections.Generic;

namespace BaselineProcessing
{
    public sealed class DemoDrawingBuilder
    {
        public const string DemoSource = "GNSS_DEMO";

        public int BuildDemoDrawing(CadDrawing doc, GnssDemoRunResult runResult)
        {
            // Without a parsed rover position nothing is drawn, not even the layer, and zero is
            // returned.
            if (runResult.ParsedPosition == null) return 0;

            // The result is the rover's offset from the base, so the base becomes the local origin
            // (0,0,0).
            var (localX, localY, localZ) = CoordinateConverter.EcefDeltaToEnu(
                runResult.ParsedPosition.EcefX, runResult.ParsedPosition.EcefY, runResult.ParsedPosition.EcefZ,
                runResult.BaseEcefX, runResult.BaseEcefY, runResult.BaseEcefZ);

            doc.Layers.Add(new CadLayer(StringTable.cvU(), StringTable.bhG(), StringTable.bHv(), 0f));

            var origin = new ScPoint(0, 0, 0);
            var roverLocal = new ScPoint(localX, localY, localZ);

            var entities = new List<ScEntity>
            {
                new ScLine(origin, roverLocal, StringTable.cvU(), StringTable.bHx(), StringTable.bHv(), -1f),
                new ScPointEntity(origin, StringTable.cvU(), StringTable.bHx(), StringTable.bHv(), -1f, new CadPointDisplaySettings { StyleName = StringTable.Vx(), Size = 8.0f, IsScreenRelative = true }, 0),
                new ScPointEntity(roverLocal, StringTable.cvU(), StringTable.bHx(), StringTable.bHv(), -1f, new CadPointDisplaySettings { StyleName = StringTable.Vx(), Size = 8.0f, IsScreenRelative = true }, localZ),
                new ScDText(origin.Translate(1.5, 1.5), StringTable.cvu() + runResult.Expected.BaseStationName, 2.5f, StringTable.cvU(), StringTable.bHx(), StringTable.bHv(), -1f, null),
                new ScDText(roverLocal.Translate(1.5, 1.5), $"{StringTable.cvV()}{runResult.Expected.RoverStationName}{StringTable.bDQ()}{runResult.SolutionStatus}{StringTable.bOI()}{runResult.Latitude.ToString()}{StringTable.iR()}{runResult.Longitude.ToString()}", 2.5f, StringTable.cvU(), StringTable.bHx(), StringTable.bHv(), -1f, null)
            };

            doc.AddEntitiesWithUndo(entities, StringTable.cvW());
            // Returns the number of entities added, five here; the layer is not counted.
            return entities.Count;
        }
    }
}
