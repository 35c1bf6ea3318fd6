/*
 * Takes a file path as typed text and reads its points with PointFileReader. When at least three
 * points are found, it adds a polyline built by ParcelEntityConverter on the resultant lot layer,
 * with undo. Every outcome except a missing file ends the command.
 */
using CadImport;
using Collections;
using ParcelImport;
using GalriNor.App.CAD.Entities;
using SkiaSharp;
using GalriNor.App.CAD.Tools;
using GalriNor.App.CAD.Layers;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Command that creates a parcel from a local CSV file.
/// </summary>
public sealed class ParcelCsvCommand : ICadCommand
{
    private readonly CadDrawing session;
    private readonly CommandHistory prompt;
    private readonly PointFileReader csvReader = new();
    private readonly ParcelEntityConverter parcelFactory = new();
    private bool isComplete;

    /// <summary>
    /// Initializes a new parcel CSV command.
    /// </summary>
    public ParcelCsvCommand(CadDrawing session, CommandHistory prompt)
    {
        this.session = session;
        this.prompt = prompt;
    }

    /// <inheritdoc />
    public string Name => LocalizationCatalog.ParcelCsvCommand;

    /// <inheritdoc />
    public CadToolKind Tool => CadToolKind.Text;

    /// <inheritdoc />
    public bool IsComplete
    {
        get => isComplete;
        private set => isComplete = value;
    }

    /// <inheritdoc />
    public bool AcceptsRawTextInput => true;

    /// <inheritdoc />
    public void Start()
    {
        prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.ParcelCsvEnterFilePathPrompt);
        prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.ParcelCsvExpectedSchemaHint);
    }

    /// <inheritdoc />
    public bool HandleTextInput(string value)
    {
        // Surrounding whitespace and double quotes are stripped, so a pasted "parcel.csv" in
        // quotes becomes parcel.csv.
        string path = value.Trim().Trim('"');
        // A blank path ends the command without recording a message.
        if (string.IsNullOrWhiteSpace(path))
        {
            IsComplete = true;
            return true;
        }

        // A missing file leaves the command open so that another path can be typed.
        if (!File.Exists(path))
        {
            prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.ParcelCsvFileNotFoundRetry);
            return true;
        }

        IReadOnlyList<ScPoint> vertices = csvReader.ReadPoints(path);
        // Fewer than three points cannot form a parcel, so the command ends without adding
        // anything.
        if (vertices.Count < 3)
        {
            prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.ParcelCsvNeedsThreeVertices);
            IsComplete = true;
            return true;
        }

        // The base layer setup runs before the polyline is created on
        // CadLayerCatalog.ResultantLot.
        parcelFactory.CreateBaseLayer(session);
        ScPolyline polyline = parcelFactory.CreatePolyline(vertices, CadLayerCatalog.ResultantLot, true);
        session.AddEntityWithUndo(polyline);
        prompt.Record(GlobalClass.Preferences.ActiveLanguageStrings.ParcelCsvCreated);
        IsComplete = true;
        return true;
    }

    /// <inheritdoc />
    public void HandlePointInput(ScPoint point)
    {
    }

    /// <inheritdoc />
    public void HandlePointMove(ScPoint point)
    {
    }

    /// <inheritdoc />
    public void Draw(SKCanvas canvas, ViewTransform viewport, bool darkBackground)
    {
    }

    /// <inheritdoc />
    public void Cancel()
    {
        IsComplete = true;
    }
}
