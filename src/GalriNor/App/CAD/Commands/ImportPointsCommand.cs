/*
 * Takes a file path typed on the command line, reads points from it using a fixed format and
 * options, and adds the resulting labelled entities as one undoable step. An empty path ends the
 * command. A missing file logs the path and keeps the command open for another try.
 */
using App.Validation;
using CadImport;
using Collections;
using Geometry;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Terrain;
using GalriNor.App.ViewModels;

namespace GalriNor.App.CAD.Commands;

public sealed class ImportPointsCommand : TinCommandBase
{
    public ImportPointsCommand(CadDrawing engine, CommandHistory commandLine)
        : base(engine, commandLine, TinCommandLog.ImportPointsPrompt, CadToolKind.Zoom)
    {
    }

    public override CadToolMode InputMode => CadToolMode.Trim;

    public override void Start()
    {
        CommandLine.Record(TinCommandLog.ImportPointsExample);
        CommandLine.Record(TinCommandLog.ImportPointsSeedFile);
    }

    public override bool HandleTextInput(string input)
    {
        // Surrounding spaces and quotes are stripped, so a pasted "\"pts.csv\" " becomes pts.csv.
        var path = input.Trim().Trim('"');

        if (string.IsNullOrWhiteSpace(path))
        {
            CommandLine.Record(TinCommandLog.ImportPointsPathRequired);

            IsComplete = true;
            return true;
        }

        if (!System.IO.File.Exists(path))
        {
            CommandLine.Record(TinCommandLog.ClassificationFileNotFound + path);

            // The command is not marked complete here, so the next input is read as a new path.
            return true;
        }

        var importer = new PointImportService();

        var points = importer.ReadPoints(path, TinCommandLog.ImportPointsFormat, TinCommandLog.ImportPointsOptions);

        var entities = importer.BuildEntities(points, PointLabeler.CreateStyleManager(Engine.PointLabelSettings, TinCommandLog.Import));

        // No undo entry is made when nothing was built. The message below reports the number of
        // points read, not entities added.
        if (entities.Count > 0)
            Engine.AddEntitiesWithUndo(entities, TinCommandLog.ImportPointsEntityDescription);

        CommandLine.Record($"{points.Count} point(s) imported from {System.IO.Path.GetFileName(path)}.");

        IsComplete = true;

        return true;
    }
}
